/*
 * Holds the message, exception type, exception message and stack trace of an error returned by a
 * REST service, as plain settable properties.
 */
namespace BioAssemblyBot.Core.MotorController
{
    public sealed class RestServiceError
    {
        public string ExceptionMessage { get; set; }

        public string ExceptionType { get; set; }

        public string Message { get; set; }

        public string StackTrace { get; set; }
    }
}
