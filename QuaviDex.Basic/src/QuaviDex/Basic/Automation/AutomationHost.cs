using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Description;

using BioAssemblyBot.Printing;
using BioAssemblyBot.Core;
using System.Linq;
using QuaviDex.Basic;

namespace QuaviDex.Basic.Automation
{
	/// <summary>
	/// Defines service-layer logic for an Automation system. This implementation is
	/// a WCF service, enabling other software to communicate with it across app
	/// boundaries.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
	public class AutomationHost : IAutomation, IDisposable
	{
		/// <summary>
		/// Core logic to connect a view management interface and the hardware implementation. This
		/// class effectively acts as a glorified wrapper around the QuaviDex to manage access to the
		/// underlying BioAssemblyBot instance.
		/// </summary>
		private readonly IQuaviDexBasic _quaviDexBasic;

		/// <summary>
		/// Indicates whether <see cref="Initialize"/> has been called yet.
		/// </summary>
		private bool _serviceInitialized;

		/// <summary>
		/// Callback to the client for relevant updates from the <see cref="AutomationHost"/>.
		/// </summary>
		private IAutomationClient _client;

		/// <summary>
		/// Self-hosted WCF service instance.
		/// </summary>
		private ServiceHost _serviceHost;

		/// <summary>
		/// Event invoked when this instance receives a request to open/create a new ZensaZa project file.
		/// </summary>
		public event OpenZensazaProjectFileHandler OpenZensazaProjectFileRequested;

		/// <summary>
		/// Event invoked when this instance receives a request to start a print.
		/// </summary>
		public event StartPrintHandler StartPrintRequested;

		/// <summary>
		/// Requires a non-null quaviDexBasic. The host subscribes to its message and status events
		/// before opening the WCF endpoint, so events can arrive before any client has called
		/// Initialize.
		/// </summary>
		public AutomationHost(IQuaviDexBasic quaviDexBasic)
		{
			_quaviDexBasic = quaviDexBasic;
			if (_quaviDexBasic == null)
			{
				throw new ArgumentNullException(nameof(quaviDexBasic));
			}
			_quaviDexBasic.NewMessageEvent += Printer_NewMessage;

			_quaviDexBasic.StatusChanged += Printer_StatusChanged;

			// A failure to build or open the service host is only traced, so the object is still
			// constructed but may accept no calls.
			try
			{
				// Create the service WCF host. Following practice, this is setup in its
				// own method.
				_serviceHost = new ServiceHost(this, new Uri(Constants.AutomationHostUri));

				// Named pipes keep the endpoint local to this machine. The relative address is
				// resolved against the base URI given to the host.
				_serviceHost.AddServiceEndpoint(typeof(IAutomation), new System.ServiceModel.NetNamedPipeBinding(), Constants.AutomationHostName);

				// The metadata behavior and the mex endpoint let clients generate proxies from the
				// running service.
				var behavior = new ServiceMetadataBehavior();
				_serviceHost.Description.Behaviors.Add(behavior);
				_serviceHost.AddServiceEndpoint(typeof(IMetadataExchange), MetadataExchangeBindings.CreateMexNamedPipeBinding(), Constants.AutomationHostMex);

				_serviceHost.Open();
			}
			catch (Exception e)
			{
				Trace.WriteLine(string.Format("AutomationHost - Failed to initialize WCF. {0}", e));
			}
		}

		private void Printer_StatusChanged(QuaviDexBasicOperation operation, int progress, string message)
		{
			// Events that arrive before any client has registered a callback are dropped rather
			// than queued.
			if (_client == null)
			{
				return;
			}
			// Typically, watch for error-level messages - but either way,
			// ensure their visibility by raising them again here in the
			// presentation layer
			if (!_serviceInitialized)
			{
				Trace.TraceError("A status is reported before the presentation context is ready.");
			}

			AutomationStatus presenterStatus = new AutomationStatus { CreatedDateTime = DateTime.Now, Message = message, Progress = progress };
			// Operations with no case here leave State at the enum's default value.
			switch (operation)
			{
#pragma warning disable CS0618 // Type or member is obsolete
				// CalibrationRequired is obsolete, but it is still mapped to Error, so a client
				// continues to see it as a failure.
				case QuaviDexBasicOperation.CalibrationRequired:
					presenterStatus.State = AutomationState.Error;
					break;
#pragma warning restore CS0618 // Type or member is obsolete
				case QuaviDexBasicOperation.Canceled:
					presenterStatus.State = AutomationState.Idle;
					break;
				case QuaviDexBasicOperation.Error:
					presenterStatus.State = AutomationState.Error;
					break;
				case QuaviDexBasicOperation.Running:
					presenterStatus.State = AutomationState.InProgress;
					break;
				case QuaviDexBasicOperation.Unavailable:
					presenterStatus.State = AutomationState.Error;
					break;
				case QuaviDexBasicOperation.Waiting:
					presenterStatus.State = AutomationState.Idle;
					break;
			}

			// This call goes out over the callback channel, so a faulted or closed client channel
			// raises an exception, which is traced here instead of reaching the printer's event thread.
			try
			{
				_client.ReceiveStatus(presenterStatus);
			}
			catch (Exception e)
			{
				Trace.WriteLine(string.Format("AutomationHost - Failed to send status to client. {0}", e));
			}
		}

		private void Printer_NewMessage(string message)
		{
			if (_client == null)
			{
				return;
			}
			// Typically, watch for error-level messages - but either way,
			// ensure their visibility by raising them again here in the
			// presentation layer
			if (!_serviceInitialized)
			{
				Trace.TraceError("A message is receieved before the presentation context is ready.");
			}

			try
			{
				_client.ReceiveMessage(message);
			}
			catch (Exception e)
			{
				Trace.WriteLine(string.Format("AutomationHost - Failed to send message to client. {0}", e));
			}
		}


		public void Initialize()
		{
			// Only the most recent caller receives callbacks. A second client calling Initialize
			// replaces the first one's channel.
			_client = OperationContext.Current.GetCallbackChannel<IAutomationClient>();
			_serviceInitialized = true;
		}

		/// <summary>
		/// Every command below throws until Initialize has stored a callback channel.
		/// </summary>
		public void CancelPrint()
		{
			if (!_serviceInitialized)
			{
				throw new InvalidOperationException("Context not initialized.");
			}

			_quaviDexBasic.Cancel();
		}

		public void Home()
		{
			if (!_serviceInitialized)
			{
				throw new InvalidOperationException("Context not initialized.");
			}

			_quaviDexBasic.Home();
		}

		public void Move(double x, double y, double z)
		{
			if (!_serviceInitialized)
			{
				throw new InvalidOperationException("Context not initialized.");
			}

			_quaviDexBasic.MoveAbsolute(x, y, z);
		}

		public void OpenZensazaProject(string projectFileName)
		{
			if (!_serviceInitialized)
			{
				throw new InvalidOperationException("Context not initialized.");
			}

			// Copying the event to a local avoids a race if the last handler unsubscribes between
			// the null check and the call.
			var openZensazaProjectFileRequested = OpenZensazaProjectFileRequested;
			// With no subscriber the request is silently ignored.
			openZensazaProjectFileRequested?.Invoke(projectFileName);
		}

		public void Print()
		{
			if (!_serviceInitialized)
			{
				throw new InvalidOperationException("Context not initialized.");
			}

			var startPrintRequested = StartPrintRequested;
			startPrintRequested?.Invoke();
		}

		public void Reset()
		{
			if (!_serviceInitialized)
			{
				throw new InvalidOperationException("Context not initialized.");
			}

			_quaviDexBasic.Reset();
		}

		public Point3d GetPosition()
		{
			if (!_serviceInitialized)
			{
				throw new InvalidOperationException("Context not initialized.");
			}

			_quaviDexBasic.GetCurrentPosition(out double x, out double y, out double z);
			return new Point3d(x, y, z);
		}

		private bool _disposed; // To detect redundant calls

		/// <summary>
		/// Closing the host can throw if the channel has faulted. That exception is traced so
		/// Dispose never throws.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			// Protect from being called multiple times.
			if (_disposed)
			{
				return;
			}

			if (disposing)
			{
				try
				{
					// The null-conditional operator is not used here, so a host that failed during
					// construction may still be null.
					_serviceHost.Close();
				}
				catch (Exception e)
				{
					Trace.WriteLine(string.Format("AutomationHost - Failed to dispose WCF. {0}", e));
				}
			}

			_disposed = true;
		}

		// This code added to correctly implement the disposable pattern.
		public void Dispose()
		{
			// Do not change this code. Clean up in Dispose(bool disposing) above.
			Dispose(true);
		}
	}
}
