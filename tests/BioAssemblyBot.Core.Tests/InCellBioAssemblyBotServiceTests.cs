/*
 * Checks the InCellServiceClient SOAP client against an InCellServiceStandIn rooted in a fresh
 * temporary folder that holds Plate1 with two small files. The service is given loopback as its
 * only address, so a ping for loopback succeeds and any other address fails. Dispose removes the
 * folder.
 */
using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using BioAssemblyBot.Core.InCellBioAssemblyBotService;
using ServiceStandIns;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>InCell ping, file list and download through the generated SOAP client and the InCell service stand-in.</summary>
    public sealed class InCellBioAssemblyBotServiceTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "incell-" + Guid.NewGuid().ToString("N"));
        private readonly InCellServiceStandIn _service;

        public InCellBioAssemblyBotServiceTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "Plate1"));
            File.WriteAllText(Path.Combine(_root, "Plate1", "A01.tif"), "image A01");
            File.WriteAllText(Path.Combine(_root, "Plate1", "A02.tif"), "image A02");
            _service = new InCellServiceStandIn(0, _root, new[] { IPAddress.Loopback });
        }

        public void Dispose()
        {
            _service.Dispose();
            Directory.Delete(_root, true);
        }

        [Fact]
        public void PingListAndDownload()
        {
            // 1 << 20 raises the receive limit to 1,048,576 bytes for downloads.
            var client = new InCellServiceClient(new BasicHttpBinding { MaxReceivedMessageSize = 1 << 20 }, new EndpointAddress(_service.Address));
            Assert.True(client.Ping(IPAddress.Parse("127.0.0.1")));
            Assert.False(client.Ping(IPAddress.Parse("10.1.2.3")));
            var files = client.GetDirectoryFiles(@"Plate1");
            Assert.Equal(2, files.Length);
            // The check relies on the service listing A02 second.
            using (var reader = new StreamReader(client.DownloadFile(files[1])))
                Assert.Equal("image A02", reader.ReadToEnd());
            // A path that climbs out of the root is refused with a SOAP fault.
            Assert.Throws<FaultException>(() => client.GetDirectoryFiles(@"..\elsewhere"));
        }
    }
}
