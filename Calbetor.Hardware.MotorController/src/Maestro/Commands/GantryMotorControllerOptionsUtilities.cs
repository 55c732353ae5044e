/*
 * Extension methods that read GantryMotorControllerOptionsAttribute from the enum field named by a
 * value's ToString. They return the attribute's Manufacturer or Model, or fall back to the
 * ToString text when the field has no such attribute.
 */
namespace Calbetor.Hardware.MotorController.Devices.Maestro.Commands
{
    public static class GantryMotorControllerOptionsUtilities
    {
        private static GantryMotorControllerOptionsAttribute[] Attributes<T>(this T source)
        {
            // Reflection finds the field by name. A value whose ToString is not a field name of
            // its type, such as a combined flags value, makes GetField return null, and the
            // chained call then throws.
            return (GantryMotorControllerOptionsAttribute[])source.GetType().GetField(source.ToString()).GetCustomAttributes(
                typeof(GantryMotorControllerOptionsAttribute), false);
        }

        public static string Manufacturer<T>(this T source)
        {
            var attrs = Attributes(source);
            // Only the first attribute is used, and inherited attributes are not searched.
            return attrs.Length == 0 ? source.ToString() : attrs[0].Manufacturer;
        }

        public static string Model<T>(this T source)
        {
            var attrs = Attributes(source);
            return attrs.Length == 0 ? source.ToString() : attrs[0].Model;
        }
    }
}
