/*
 * Defines a duplex WCF contract: clients call automation operations on IAutomation, and the
 * service pushes status and messages back over the IAutomationClient callback channel.
 */
namespace QuaviDex.Basic.Automation
{
    using System.ServiceModel;

    /// <summary>
    /// It is the WCF interface: specifies the methods that will be called remotely.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IAutomationClient))]
    public interface IAutomation
    {
        [OperationContract]
        void Initialize();

        [OperationContract]
        void Reset();

        [OperationContract]
        void Home();

        [OperationContract]
        void Move(double x, double y, double z);

        [OperationContract]
        void OpenZensazaProject(string projectFileName);

        /// <summary>
        /// One-way, so the caller returns once the request is sent and receives no result or fault
        /// from printing.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Print();

        [OperationContract]
        void CancelPrint();

        [OperationContract]
        Point3d GetPosition();
    }

    [ServiceContract]
    public interface IAutomationClient
    {
        /// <summary>
        /// Both callbacks are one-way, so the service does not wait for the client to handle them.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ReceiveStatus(AutomationStatus status);
        [OperationContract(IsOneWay = true)]
        void ReceiveMessage(string message);
    }
}
