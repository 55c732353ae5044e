using GraphQL;

namespace BioAssemblyBot.Core.Gpio
{
    /// <summary>
    /// Outcome of one GPIO service request: whether the command succeeded, a message for the user
    /// (empty on success), and the service's reply, whose Data holds what a read returned.
    /// </summary>
    public class GpioResult
    {
        public GpioResult()
            : this(false, string.Empty)
        {
        }

        public GpioResult(bool passed, string reason)
            : this(passed, reason, new GraphQLResponse<dynamic>())
        {
        }

        public GpioResult(bool passed, string reason, GraphQLResponse<dynamic> graphQlResponse)
        {
            CommandSuccess = passed;
            HumanReadableResponse = reason;
            GraphQlResponse = graphQlResponse;
        }

        public bool CommandSuccess { get; }

        public string HumanReadableResponse { get; }

        public GraphQLResponse<dynamic> GraphQlResponse { get; }
    }
}
