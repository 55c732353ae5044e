/*
 * Writes a camera image and a workflow log into a per-test temporary folder, then reads them back
 * through ReportsResourceProvider, with the folders supplied by a faked single-cell provider. The
 * reads run inside an OperationContextScope over a channel from the WCF ChannelFactory. That scope
 * gives WebOperationContext.Current a value, so the test can read the response content type the
 * provider sets. No request is sent through the channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading.Tasks;
using BioAssemblyBot.Core.ReportsResource;
using BioAssemblyBot.Core.SingleCell;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>Report streams as the reports web resource hands them out (inside a web operation context).</summary>
    public sealed class ReportsResourceTests : IDisposable
    {
        /// <summary>
        /// Exists only so ChannelFactory has a web contract to build a channel from.
        /// </summary>
        [ServiceContract]
        public interface IReportsWeb
        {
            [OperationContract, WebGet]
            Stream Get();
        }

        /// <summary>
        /// A fresh GUID per test instance keeps each test's files in its own folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "reports-" + Guid.NewGuid().ToString("N"));
        private readonly ChannelFactory<IReportsWeb> _factory = new ChannelFactory<IReportsWeb>(new WebHttpBinding(), "http://127.0.0.1:9/");

        public ReportsResourceTests() => Directory.CreateDirectory(_folder);

        public void Dispose()
        {
            // Abort closes the factory without a graceful close. The folder and everything under
            // it are then removed.
            _factory.Abort();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Reads the whole stream as text; disposing the reader also closes the stream the provider
        /// returned.
        /// </summary>
        private static string Read(Stream stream)
        {
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        [Fact]
        public async Task SimulatedCameraImageAndWorkflowLogAreStreamedAndMissingFilesAreEmpty()
        {
            // The provider joins folder and file with '\' (its own convention), so the files are named so here
            // (with MONO_IOMAP=all the '\' is a folder separator, hence the real folder too).
            Directory.CreateDirectory(Path.Combine(_folder, "wf-1"));
            File.WriteAllText(_folder + @"\stage.bmp", "BM-image");
            File.WriteAllText(_folder + @"\wf-1\run.log", "dispense 1");
            var singleCell = new Fake<ISingleCellProvider>(new Dictionary<string, object>
            {
                ["GetSingleCellStageCameraImagePath"] = _folder,
                ["GetHardwareSimulated"] = true,
                ["GetLogPath"] = _folder + @"\wf-1",
            }).Object;
            var reports = new ReportsResourceProvider();

            // WebOperationContext.Current is only available inside this scope; outside it there is
            // no outgoing response to set a content type on.
            using (new OperationContextScope((IContextChannel)_factory.CreateChannel()))
            {
                Assert.Equal("BM-image", Read(await reports.GetSingleCellStageCameraImageAsync(singleCell, "stage.bmp")));
                Assert.Equal("image/bmp", WebOperationContext.Current.OutgoingResponse.ContentType);
                Assert.Equal("dispense 1", Read(await reports.GetSingleCellLogAsync(singleCell, "wf-1", "run.log")));
                // A missing log is expected to come back as an empty stream, not as an exception.
                Assert.Equal(string.Empty, Read(await reports.GetSingleCellLogAsync(singleCell, "wf-1", "missing.log")));
            }
            // Checked after every returned stream has been read and closed.
            Assert.False(reports.IsActive());
        }
    }
}
