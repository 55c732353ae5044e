using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Vending
{
    /// <summary>
    /// Member names are the serialized values, so renaming one breaks the other side of the
    /// contract.
    /// </summary>
    [DataContract]
    public enum VendingSessionState
    {
        [EnumMember]
        //Something is wrong or the device is idle. Session Manager closes the raffle in this case.
        Inactive,

        //Normal state for the Device
        [EnumMember]
        Active,

        //There State is to inform the device to keep it able to handle pending queued requests
        [EnumMember]
        WaitingForBab,

        //Session is not kept alive. SessionManager will close stale sessions.
        [EnumMember]
        NotKeptAlive
    }

    /// <summary>
    /// NoError is zero, so an unset error field reads as no error.
    /// </summary>
    [DataContract]
    public enum VendingSessionError
    {
        [EnumMember]
        NoError,

        [EnumMember]
        SessionAlreadyActive,

        [EnumMember]
        SessionIdNotFound,

        [EnumMember]
        BadReturnValue,

        [EnumMember]
        InvalidInput,
        
        [EnumMember]
        UnknownError
    }

    /// <summary>
    /// NotAvailable is zero, so an unset state means no extension is offered.
    /// </summary>
    [DataContract]
    public enum VendingSessionExtensionState
    {
        [EnumMember]
        NotAvailable,

        [EnumMember]
        Available
    }

    /// <summary>
    /// NoResponse is zero, so an unset response reads as no response.
    /// </summary>
    [DataContract]
    public enum VendingSessionExtensionResponse
    {
        [EnumMember]
        NoResponse,

        [EnumMember]
        ResponseWindowClosed,

        [EnumMember]
        ExtendSession,

        [EnumMember]
        DoNotExtendSession
    }
}
