/*
 * Data-contract types for vending sessions: a response carrying a data string and an error, and a
 * session snapshot with id, state, expiration warning flag, remaining time and extension status.
 */
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Vending
{
    [DataContract]
    public class VendingSessionResponse
    {
        public VendingSessionResponse()
        {
        }

        [DataMember] public string Data { get; set; }

        [DataMember] public VendingSessionError Error { get; set; }
    }

    /// <summary>
    /// As a struct, a VendingSessionInfo is copied on assignment, so changing a copy leaves the
    /// original unchanged.
    /// </summary>
    [DataContract]
    public struct VendingSessionInfo
    {
        [DataMember] public string SessionId { get; set; }

        [DataMember] public VendingSessionState SessionState { get; set; }

        [DataMember] public bool IsExpirationWarningVisible { get; set; }

        [DataMember] public long TimeRemaining { get; set; }

        [DataMember] public VendingSessionExtensionState ExtensionState { get; set; }

        [DataMember] public VendingSessionExtensionResponse ExtensionResponse { get; set; }
    }
}
