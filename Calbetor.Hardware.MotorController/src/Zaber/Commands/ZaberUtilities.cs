using System;
using System.Linq;

namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    public static class ZaberUtilities
    {
        /// <summary>
        /// Reads the attributes on the enum field whose name is source.ToString(). For a value with
        /// no named field, such as combined flags, GetField returns null and this throws.
        /// </summary>
        private static ZaberWarningFlagAttribute[] Attributes<T>(this T source)
        {
            return (ZaberWarningFlagAttribute[])
                source.GetType()
                    .GetField(source.ToString())
                    .GetCustomAttributes(typeof(ZaberWarningFlagAttribute), false);
        }

        /// <summary>
        /// Pull error code from an attribute header if it exists
        /// </summary>
        /// <param name="source">owner enum</param>
        /// <returns></returns>
        public static string WarningFlagAttr<T>(this T source)
        {
            // When the value has no attribute, its enum name is returned in place of a code.
            ZaberWarningFlagAttribute[] attributes = source.Attributes<T>();

            if (attributes.Length == 0)
                return source.ToString();
            return attributes[0].ErrorCode;
        }

        /// <summary>
        /// Pull specific error details from an attribute header if it exists
        /// </summary>
        /// <param name="source">owner enum</param>
        /// <returns></returns>
        public static string SpecificErrorDetailsAttr<T>(this T source)
        {
            ZaberWarningFlagAttribute[] attributes = source.Attributes<T>();

            if (attributes.Length == 0)
                return source.ToString();
            return attributes[0].SpecificErrorDetails;
        }

        /// <summary>
        /// Pull human readable error details from an attribute header if it exists
        /// </summary>
        /// <param name="source">owner enum</param>
        /// <returns></returns>
        public static string HumanReadableErrorDetails<T>(this T source)
        {
            ZaberWarningFlagAttribute[] attributes = source.Attributes<T>();

            if (attributes.Length == 0)
                return source.ToString();
            return attributes[0].HumanReadableErrorDetails;
        }

        /// <summary>
        /// Get the enum corresponding to Zaber's warning codes
        /// Zaber's warning codes are always 2 characters
        /// If warning code can be identified, that error flag is returned
        /// otherwise, unknown is returned
        /// </summary>
        /// <param name="warningCode">Warning code from zaber response</param>
        /// <returns></returns>
        public static ZaberWarningFlagEnum GetEnumFromWarningCode(this string warningCode)
        {
            // Anything that is not exactly two characters is reported as Unknown without
            // searching.
            if (string.IsNullOrEmpty(warningCode) || warningCode.Length != 2)
                return ZaberWarningFlagEnum.Unknown;

            // Linear search that returns the first enum value whose ErrorCode matches. Values
            // without the attribute compare by their enum name.
            foreach (ZaberWarningFlagEnum enumVal in Enum.GetValues(typeof(ZaberWarningFlagEnum)))
            {
                if (enumVal.WarningFlagAttr() == warningCode)
                    return enumVal;
            }
            return ZaberWarningFlagEnum.Unknown;
        }

        /// <summary>
        /// Get the enum corresponding to Zaber's command reply rejected error codes
        /// If rejected code can be identified, that error flag is returned
        /// otherwise, unknown is returned
        /// </summary>
        /// <param name="rejectedCommandCode">Warning code from zaber response</param>
        /// <returns></returns>
        public static ZaberCommandReplyRejectedEnum GetEnumFromReplyRejectedCode(this string rejectedCommandCode)
        {
            // Null or empty input maps to Unknown.
            if (string.IsNullOrEmpty(rejectedCommandCode))
                return ZaberCommandReplyRejectedEnum.Unknown;

            foreach (ZaberCommandReplyRejectedEnum enumVal in Enum.GetValues(
                typeof(ZaberCommandReplyRejectedEnum)))
            {
                // Matching ignores case against the enum member name: the device sends "BADDATA".
                if (string.Equals(Enum.GetName(typeof(ZaberCommandReplyRejectedEnum), enumVal), rejectedCommandCode, StringComparison.OrdinalIgnoreCase))
                    return enumVal;
            }
            return ZaberCommandReplyRejectedEnum.Unknown;
        }
    }

    /// <summary>
    /// Holds the protocol code and the descriptions attached to warning enum values. The properties
    /// are null when the attribute does not set them.
    /// </summary>
    public class ZaberWarningFlagAttribute : Attribute
    {
        public string ErrorCode { get; set; }
        public string SpecificErrorDetails { get; set; }
        public string HumanReadableErrorDetails { get; set; }
    }
}
