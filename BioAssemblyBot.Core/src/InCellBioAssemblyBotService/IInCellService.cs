using System.Net;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.InCellBioAssemblyBotService
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName = "InCellBioAssemblyBotService.IInCellService")]
    public interface IInCellService
    {

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IInCellService/Ping", ReplyAction = "http://tempuri.org/IInCellService/PingResponse")]
        bool Ping(System.Net.IPAddress ipAddress);

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IInCellService/Ping", ReplyAction = "http://tempuri.org/IInCellService/PingResponse")]
        System.Threading.Tasks.Task<bool> PingAsync(System.Net.IPAddress ipAddress);

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IInCellService/GetDirectoryFiles", ReplyAction = "http://tempuri.org/IInCellService/GetDirectoryFilesResponse")]
        string[] GetDirectoryFiles(string filePath);

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IInCellService/GetDirectoryFiles", ReplyAction = "http://tempuri.org/IInCellService/GetDirectoryFilesResponse")]
        System.Threading.Tasks.Task<string[]> GetDirectoryFilesAsync(string filePath);

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IInCellService/DownloadFile", ReplyAction = "http://tempuri.org/IInCellService/DownloadFileResponse")]
        System.IO.Stream DownloadFile(string filePathAndFileName);

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IInCellService/DownloadFile", ReplyAction = "http://tempuri.org/IInCellService/DownloadFileResponse")]
        System.Threading.Tasks.Task<System.IO.Stream> DownloadFileAsync(string filePathAndFileName);
    }
}
