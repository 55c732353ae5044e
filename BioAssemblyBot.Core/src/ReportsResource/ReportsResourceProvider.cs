/*
 * Serves single-cell report files (stage camera images and run, impedance and pump-pressure logs)
 * as streams, and takes part in resource-consumption coordination while it does so. Each of the
 * four fetch methods first marks the provider active and raises ResourceConsumptionChangedEvent.
 * It then waits while isConsumptionMet is false, opens the file or camera response, and in its
 * finally block clears the flag and raises the event again. PauseResourceConsumption and
 * ResumeResourceConsumption are called from outside and set isConsumptionMet, which gates those
 * waits. IsActive lets other code poll whether a fetch is in progress.
 */
using BioAssemblyBot.Core.ResourceConsumption;
using BioAssemblyBot.Core.SingleCell;
using log4net;
using System;
using System.IO;
using System.Net;
using System.ServiceModel.Web;
using System.Threading;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.ReportsResource
{
    public sealed class ReportsResourceProvider : IReportsResourceProvider, IResourceConsumer
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ReportsResourceProvider));
        
        /// <summary>
        /// Set true at the start of each fetch and false in that fetch's finally block.
        /// </summary>
        private bool isActive;
        /// <summary>
        /// Gate for every fetch: while false, a fetch polls once a second before touching any file.
        /// It starts true, so fetches run until a pause sets it otherwise.
        /// </summary>
        private bool isConsumptionMet = true;
        private EventHandler<ResourceConsumerEventArgs> consumptionChangedHandler;
        /// <summary>
        /// activeLock pairs each isActive change with its event; resourceLock guards writes to
        /// isConsumptionMet.
        /// </summary>
        private readonly object activeLock = new object();
        private readonly object resourceLock = new object();
        
        /// <summary>
        /// Custom accessors combine subscribers into consumptionChangedHandler, the field the fetch
        /// methods pass directly to Utilities.HandleBeginInvoke.
        /// </summary>
        public event EventHandler<ResourceConsumerEventArgs> ResourceConsumptionChangedEvent
        {
            add
            {
                var handler = consumptionChangedHandler;
                EventHandler<ResourceConsumerEventArgs> initalValue;
                // The combined delegate is built from the value just read and stored only if the
                // field still holds that value. If another thread changed the field in between,
                // CompareExchange returns the newer value and the loop retries from it.
                do
                {
                    initalValue = handler;
                    var newValue = (EventHandler<ResourceConsumerEventArgs>)Delegate.Combine(initalValue, value);
                    handler = Interlocked.CompareExchange(ref consumptionChangedHandler, newValue, initalValue);
                } while (handler != initalValue);
            }
            remove
            {
                var handler = consumptionChangedHandler;
                EventHandler<ResourceConsumerEventArgs> initalValue;
                // Same retry loop as add, removing the handler instead; removing a handler that
                // was never added leaves the delegate unchanged.
                do
                {
                    initalValue = handler;
                    var newValue = (EventHandler<ResourceConsumerEventArgs>)Delegate.Remove(initalValue, value);
                    handler = Interlocked.CompareExchange(ref consumptionChangedHandler, newValue, initalValue);
                } while (handler != initalValue);
            }
        }

        public bool IsActive()
        {
            return isActive;
        }

        /// <summary>
        /// Decides from the current headroom whether fetches may proceed, rather than always
        /// pausing. Both more than 20 percent CPU available and more than 250 MB free memory are
        /// needed. For example, 35 and 400 keep fetches running, while 15 and 400, or 35 and 200,
        /// make them wait until ResumeResourceConsumption.
        /// </summary>
        public void PauseResourceConsumption(float cpuAvailablePercent, float memoryAvailableMb)
        {
            lock (resourceLock)
            {
                isConsumptionMet = cpuAvailablePercent > 20 && memoryAvailableMb > 250;
            }
        }

        /// <summary>
        /// Clears the wait unconditionally; the figures passed in are not used.
        /// </summary>
        public void ResumeResourceConsumption(float cpuAvailablePercent, float memoryAvailableMb)
        {
            lock (resourceLock)
            {
                isConsumptionMet = true;
            }
        }

        /// <summary>
        /// Joins path and filename with a backslash, the same way the caller builds the path it
        /// opens; a null or empty part yields false without touching the disk.
        /// </summary>
        private static bool FileExists(string path, string filename)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            if (string.IsNullOrEmpty(filename))
            {
                return false;
            }
            return File.Exists(path + @"\" + filename);
        }

        #region IReportsResourceProvider Methods

        /// <inheritdoc />
        public async Task<Stream> GetSingleCellStageCameraImageAsync(ISingleCellProvider singleCellProvider, string filename)
        {
            // Marking active and raising the event happen under one lock, so concurrent starts and
            // finishes don't interleave these pairs.
            lock (activeLock)
            {
                isActive = true;
                Utilities.HandleBeginInvoke(consumptionChangedHandler, new ResourceConsumerEventArgs(true));
            }
            // The wait sits inside try, so the finally still clears the flag if the wait or the
            // fetch throws.
            try
            {
                while (!isConsumptionMet) await Task.Delay(1000);
                var path = singleCellProvider.GetSingleCellStageCameraImagePath();
                // With simulated hardware the image is a local bitmap file; otherwise path is used
                // as a URL prefix.
                if (singleCellProvider.GetHardwareSimulated())
                {
                    if (!FileExists(path, filename))
                    {
                        // A missing file yields an empty stream with no content type set, not an
                        // error.
                        return new MemoryStream();
                    }
                    var fileStream = File.OpenRead(path + @"\" + filename);
                    WebOperationContext.Current.OutgoingResponse.ContentType = "image/bmp";
                    return fileStream;
                }

                // No separator is added, so path must already end where filename should start, for
                // example with a slash.
                var cameraUrl = path + filename;
                var cameraRequest = WebRequest.Create(cameraUrl);

                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)cameraRequest.GetResponse();
                }
                catch (WebException exception)
                {
                    Log.Error($@"Camera URL could not be retrieved: {cameraUrl} {exception.Message} {exception.Source} {exception.InnerException}");

                    // An HTTP error status still carries a response, and its body is passed back
                    // as the image stream. Failures without a response are rethrown after logging.
                    if (exception.Response != null)
                    {
                        return exception.Response.GetResponseStream();
                    }

                    throw exception;
                }

                return response.GetResponseStream();
            }
            finally
            {
                // Runs when the method returns the stream, before the caller reads it, so the
                // provider counts as inactive while data may still be streaming.
                lock (activeLock)
                {
                    isActive = false;
                    Utilities.HandleBeginInvoke(consumptionChangedHandler, new ResourceConsumerEventArgs(false));
                }
            }
        }

        /// <inheritdoc />
        public async Task<Stream> GetSingleCellLogAsync(ISingleCellProvider singleCellProvider, string singleCellWorkflowId, string filename)
        {
            lock (activeLock)
            {
                isActive = true;
                Utilities.HandleBeginInvoke(consumptionChangedHandler, new ResourceConsumerEventArgs(true));
            }
            try
            {
                while (!isConsumptionMet) await Task.Delay(1000);
                // The log fetches always read local files; a null or empty path or filename, or a
                // missing file, gives an empty stream.
                var path = singleCellProvider.GetLogPath(singleCellWorkflowId);
                if (string.IsNullOrEmpty(path)
                    || string.IsNullOrEmpty(filename)
                    || !File.Exists(path + @"\" + filename))
                {
                    return new MemoryStream();
                }
                var fileStream = File.OpenRead(path + @"\" + filename);
                // Log files are served as plain text.
                WebOperationContext.Current.OutgoingResponse.ContentType = "text/plain";
                return fileStream;
            }
            finally
            {
                lock (activeLock)
                {
                    isActive = false;
                    Utilities.HandleBeginInvoke(consumptionChangedHandler, new ResourceConsumerEventArgs(false));
                }
            }
        }

        /// <inheritdoc />
        public async Task<Stream> GetSingleCellImpedanceLogAsync(ISingleCellProvider singleCellProvider, string singleCellWorkflowId, string filename)
        {
            lock (activeLock)
            {
                isActive = true;
                Utilities.HandleBeginInvoke(consumptionChangedHandler, new ResourceConsumerEventArgs(true));
            }
            try
            {
                while (!isConsumptionMet) await Task.Delay(1000); var path = singleCellProvider.GetImpedancePath(singleCellWorkflowId);
                // Same checks as GetSingleCellLogAsync, against the impedance folder for the
                // workflow.
                if (string.IsNullOrEmpty(path)
                    || string.IsNullOrEmpty(filename)
                    || !File.Exists(path + @"\" + filename))
                {
                    return new MemoryStream();
                }
                var fileStream = File.OpenRead(path + @"\" + filename);
                WebOperationContext.Current.OutgoingResponse.ContentType = "text/plain";
                return fileStream;
            }
            finally
            {
                lock (activeLock)
                {
                    isActive = false;
                    Utilities.HandleBeginInvoke(consumptionChangedHandler, new ResourceConsumerEventArgs(false));
                }
            }
        }

        /// <inheritdoc />
        public async Task<Stream> GetSingleCellPumpPressureLogAsync(ISingleCellProvider singleCellProvider, string singleCellWorkflowId, string filename)
        {
            lock (activeLock)
            {
                isActive = true;
                Utilities.HandleBeginInvoke(consumptionChangedHandler, new ResourceConsumerEventArgs(true));
            }
            try
            {
                while (!isConsumptionMet) await Task.Delay(1000); var path = singleCellProvider.GetPumpPressurePath(singleCellWorkflowId);
                // Same checks again, against the pump-pressure folder for the workflow.
                if (string.IsNullOrEmpty(path)
                    || string.IsNullOrEmpty(filename)
                    || !File.Exists(path + @"\" + filename))
                {
                    return new MemoryStream();
                }
                var fileStream = File.OpenRead(path + @"\" + filename);
                WebOperationContext.Current.OutgoingResponse.ContentType = "text/plain";
                return fileStream;
            }
            finally
            {
                lock (activeLock)
                {
                    isActive = false;
                    Utilities.HandleBeginInvoke(consumptionChangedHandler, new ResourceConsumerEventArgs(false));
                }
            }
        }

        #endregion
    }
}
