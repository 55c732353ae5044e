// Stand-in for the InCell file service (InCellServiceClient, part 011): a SOAP (basicHttp) service at
// http://127.0.0.1:<port>/InCellService with the client's contract (http://tempuri.org/IInCellService/...).
// Ping answers whether the given address is one of the instruments it knows; GetDirectoryFiles lists the files
// of a folder and DownloadFile streams one file, both only inside its root folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;

namespace ServiceStandIns
{
    [ServiceContract(Namespace = "http://tempuri.org/", Name = "IInCellService")]
    public interface IInCellService
    {
        [OperationContract(Action = "http://tempuri.org/IInCellService/Ping", ReplyAction = "http://tempuri.org/IInCellService/PingResponse")]
        bool Ping(IPAddress ipAddress);

        [OperationContract(Action = "http://tempuri.org/IInCellService/GetDirectoryFiles", ReplyAction = "http://tempuri.org/IInCellService/GetDirectoryFilesResponse")]
        string[] GetDirectoryFiles(string filePath);

        [OperationContract(Action = "http://tempuri.org/IInCellService/DownloadFile", ReplyAction = "http://tempuri.org/IInCellService/DownloadFileResponse")]
        Stream DownloadFile(string filePathAndFileName);
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public sealed class InCellServiceStandIn : IInCellService, IDisposable
    {
        private readonly string _root;
        private readonly HashSet<IPAddress> _instruments;
        private readonly ServiceHost _host;

        public InCellServiceStandIn(int port, string root, IEnumerable<IPAddress> instruments)
        {
            _root = Path.GetFullPath(root);
            _instruments = new HashSet<IPAddress>(instruments);
            Port = port != 0 ? port : HttpStandIn.FreePort();
            Address = $"http://127.0.0.1:{Port}/InCellService";
            _host = new ServiceHost(this);
            _host.AddServiceEndpoint(typeof(IInCellService), new BasicHttpBinding { MaxReceivedMessageSize = 64 << 20 }, Address);
            _host.Open();
        }

        public int Port { get; }

        public string Address { get; }

        public bool Ping(IPAddress ipAddress) => ipAddress != null && _instruments.Contains(ipAddress);

        public string[] GetDirectoryFiles(string filePath)
        {
            var folder = Inside(filePath);
            if (!Directory.Exists(folder))
                throw new FaultException("no such folder: " + filePath);
            return Directory.GetFiles(folder).Select(f => f.Substring(_root.Length).TrimStart(Path.DirectorySeparatorChar)).OrderBy(f => f).ToArray();
        }

        public Stream DownloadFile(string filePathAndFileName)
        {
            var file = Inside(filePathAndFileName);
            if (!File.Exists(file))
                throw new FaultException("no such file: " + filePathAndFileName);
            return new MemoryStream(File.ReadAllBytes(file));
        }

        // Paths are relative to the root; '\' and '/' both separate folders.
        private string Inside(string path)
        {
            var full = Path.GetFullPath(Path.Combine(_root, (path ?? string.Empty).Replace('\\', '/').TrimStart('/')));
            if (full != _root && !full.StartsWith(_root + Path.DirectorySeparatorChar))
                throw new FaultException("outside the shared folder: " + path);
            return full;
        }

        public void Dispose() => _host.Close();
    }
}
