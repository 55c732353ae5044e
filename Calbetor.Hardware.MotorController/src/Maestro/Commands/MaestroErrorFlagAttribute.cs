using System;
using System.Linq;
using System.Reflection;
using Calbetor.Hardware.Devices;

namespace Calbetor.Hardware.MotorController.Devices.Maestro.Commands
{
    /// <summary>Contains information about each bit of the error byte returned from a get_error_status command.</summary>
    public class MaestroErrorFlagAttribute : Attribute
    {
        /// <summary> This is the detailed error flag identifier.  Make this as
        ///     detailed as necessary for future troubleshooting. </summary>
        public string SpecificErrorDetails { get; set; }

        /// <summary> This is a more user-friendly error flag. </summary>
        public string HumanReadableErrorDetails { get; set; }
    }

    public static class MaestroUtilities
    {
        /// <summary>
        /// Reads the error attribute from the enum field named by the value.
        /// </summary>
        private static MaestroErrorFlagAttribute[] Attributes<T>(this T source)
        {
            return (MaestroErrorFlagAttribute[])source.GetType().GetField(source.ToString()).GetCustomAttributes(
                typeof(MaestroErrorFlagAttribute), false);
        }

        public static string SpecificErrorDetails<T>(this T source)
        {
            var attrs = Attributes(source);
            // With no attribute the value's own name is returned, so every flag gives some text.
            return attrs.Length == 0 ? source.ToString() : attrs[0].SpecificErrorDetails;
        }

        public static string HumanReadableErrorDetails<T>(this T source)
        {
            var attrs = Attributes(source);
            // Falls back to the value's name when the field has no attribute.
            return attrs.Length == 0 ? source.ToString() : attrs[0].HumanReadableErrorDetails;
        }
    }
}
