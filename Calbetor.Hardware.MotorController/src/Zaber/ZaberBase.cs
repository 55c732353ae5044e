using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Calbetor.Hardware.Ethernet;
using Calbetor.Hardware.MotorController.Caps;
using Calbetor.Hardware.MotorController.Devices.Zaber.Commands;
using Calbetor.Hardware.Serial;
using log4net;

namespace Calbetor.Hardware.MotorController.Devices.Zaber
{
	public abstract class ZaberBase : MotorControllerBase, IMotorControllerDevice
	{
		private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		//  Ok, what is this magical race/unit conversion number?
		//  ASKTIX-485 and ASKTIX-1142 state that you must convert using: 
		//  1 device unit = 14.1.
		//  See also: https://www.zaber.com/wiki/Manuals/Binary_Protocol_Manual?TL=5.32&MC=X-MCB1:#Motion_conversion
		private const double _deviceUnitsRunCurrentScalar = 14.1;

		// Alerts are issued by the Zaber controller on each change of busy/idle state
		// since we are polling for busy/idle we need to catch these alerts before
		// the responses for commands come in so the results are accurate.
		// Rather than poll the port, which might happen before the devices reports
		// state changes, just check for alerts at least this often
		private const int _checkForAlertsEveryMs = 100;

		// log busy<->idle messages at most every 5 seconds, otherwise we fill the
		// logs with lots and lots of xfer messages
		private const int _minimumTimeBetweenDuplicateLogMessageMs = 5000;

		private ZaberWarningFlagEnum _lastWarningFlag;

		// ReSharper disable InconsistentNaming

		private readonly byte _replyMessageTypeMarker = Encoding.ASCII.GetBytes("@")[0];
		private readonly byte _alertMessageTypeMarker = Encoding.ASCII.GetBytes("!")[0];
		private readonly byte _messageTerminator = Encoding.ASCII.GetBytes("\n")[0];

		// ReSharper restore InconsistentNaming

		private readonly object _sendCommandLock = new object();
		private readonly object _logAlertLock = new object();
		private string _lastAlertMsg = string.Empty;
		private DateTime _lastAlertMsgTime = DateTime.MinValue;
		private DateTime _lastWarningLogtime = DateTime.MinValue;
		public IList<MotorControllerAxis> Axes { get; } = new List<MotorControllerAxis>();

		bool _isShutDown;
		private SerialPortItem _serialClient;

		private readonly object _ethernetClientLock = new object();
		private TcpClient _ethernetClient;
		private readonly byte[] _ethernetReadBuffer = new byte[1024];
		private bool _ethernetCommandWritten;
		const int _maximumEthernetReceiveTimeout = 5000;
		const int _maximumEthernetSendTimeout = 5000;
		const int _maximumEthernetConnectTimeout = 2000;
		private IPEndPoint _ipEndPoint;

		int _zaberDeviceId;

		public abstract int MaximumRunCurrent { get; }
		public abstract bool GetVelocityBounds(int axis, out int? minVelocity, out int? maxVelocity);
		public abstract bool GetAccelerationBounds(int axis, out int? minAcceleration, out int? maxAcceleration);

		public abstract string CommunicationRequested { get; }

		/// <summary>
		/// Communication verified is the communication method that worked to connect to the device.
		/// </summary>
		/// <remarks>Previously, CommunicationVerified would get populated runtime... this has
		/// always been a bit off as it's not actual a candidate with which to inform a configuration.
		/// </remarks>
		public abstract string CommunicationVerified { get; set; }

		public abstract string Model { get; }
		public string Manufacturer => "Zaber";

		/// <summary>
		/// VendorId denotes a USB communication address, but this should be moved/abstracted as other
		/// vendors may be ethernet-only or rs-232 serial or whatnot!
		/// </summary>
		public string VendorIdentifier => "0403";
		public override string VendorIdentifierAddress => "1";

		public MotorControllerDeviceConfiguration DeviceConfiguration { get; }

		protected ZaberBase(MotorControllerDeviceConfiguration configuration, byte uniqueIdentifier)
			: base(uniqueIdentifier.ToString())
		{
			DeviceConfiguration = configuration;
			_zaberDeviceId = uniqueIdentifier;
		}

		public virtual void Initialize()
		{
			if (_isShutDown)
				throw new InvalidOperationException("This instance of ZaberBase is shut down.");

			// Any ":" means an IP:port string and it is checked first, so a value containing both
			// ":" and "COM" is treated as Ethernet.
			if (CultureInfo.InvariantCulture.CompareInfo.IndexOf(CommunicationRequested, ":", CompareOptions.IgnoreCase) >= 0)
			{
				// This is an ip address.
				ConnectEthernetDevice(CommunicationRequested);
			}
			else if (CultureInfo.InvariantCulture.CompareInfo.IndexOf(CommunicationRequested, "COM", CompareOptions.IgnoreCase) >= 0)
			{
				ConnectUsbDevice(CommunicationRequested);
			}
			else
			{
				throw new NotSupportedException($"Device {Manufacturer} {Model} missing serial over usb id; device using an unsupported communication type ({CommunicationRequested})?");
			}

			// turns alert messages on which let us detect events happening on the device
			// such as the device becomming non busy
			var alertsCommand = new ZaberCommandSetCommAlert(this, alertOn: true);
			if (!SendCommand(alertsCommand))
				throw new Exception($"Unable to turn alerts on for Zaber {Manufacturer} {Model} device ({Id})");
		}

		public virtual void Shutdown()
		{
			_isShutDown = true;

			// If no connection was ever verified there is nothing to close. After this, every send
			// throws because _isShutDown is set.
			if (CommunicationVerified == null)
				return;

			DisconnectEthernetDevice();
			// Both transports are closed regardless of which one was used; each closer returns
			// when its client is absent.
			DisconnectUsbDevice(CommunicationVerified);
		}

		public bool SetRunCurrent(int axis, double current)
		{
		    // Milliamps are divided by the 14.1 scalar and then truncated. For example, 1410 mA
		    // becomes 100 device units, and 14.0 mA becomes 0.
		    int deviceCurrent = (int) (current / _deviceUnitsRunCurrentScalar);
		    double maxCurrentInMa = MaximumRunCurrent * _deviceUnitsRunCurrentScalar;

			// The limit is checked in device units after truncation, so up to about 14.1 mA above
			// maxCurrentInMa can still pass.
			if (deviceCurrent > MaximumRunCurrent)
		        throw new ArgumentOutOfRangeException("current", $"Run current '{current:0.0} mA' is greater than maximum '{maxCurrentInMa:0.0} mA'.");
		    // Zero and negative currents are rejected only after the maximum check has run.
		    if (current <= 0)
		        throw new ArgumentOutOfRangeException("current", $"Run current '{current:0.0} mA' must be greater than zero.");

            ZaberCommandSetRunCurrent commandRunCurrent = new ZaberCommandSetRunCurrent(this, deviceCurrent);
			return SendCommand(commandRunCurrent);
		}

		protected bool SendCommand(ZaberCommand command)
		{
			if (_isShutDown)
				throw new InvalidOperationException("This instance of ZaberBase is shut down.");

			// Locking is required from here down since this communication layer is a single 
			// serial port/TCP connection shared between all the Zaber Axes of a logical bank
			// of devices. Therefore, the devices are all the same type: use one semaphore.
			lock (_sendCommandLock)
			{
				if (_ipEndPoint != null)
				{
					// Once an IP endpoint has been set it takes priority over serial. A null
					// CommunicationVerified means no connection ever succeeded, so the call
					// returns false without sending anything.
					return CommunicationVerified != null && SendEthernetCommandRetryOnSocketException(command);
				}

				if (_serialClient != null)
				{
					return CommunicationVerified != null && SendSerialCommand(command);
				}
			}

			// This is reached only when neither transport has ever been set up.
			throw new InvalidOperationException("Cannot send command without a device connection.");
		}

		private bool SendEthernetCommandRetryOnSocketException(ZaberCommand command)
		{
			try
			{
				return SendEthernetCommand(command);
			}
			catch (System.Net.Sockets.SocketException socketException)
			{
				_log.Error($"Failed to send command: {socketException.Message}", socketException);
				if (_ethernetCommandWritten)
					return false;
			}

			//Retry once when there is a socket exception before the command was written
			return SendEthernetCommand(command);
		}

		// This protected method is intended for very limited testing and is not 
		// intended as external access to send raw commands for this reason we
		// do NOT use the object lock.
		protected bool SendEthernetCommand(ZaberCommand command)
		{
			lock (_ethernetClientLock)
			{
				if (_ethernetClient == null || !_ethernetClient.Connected)
				{
					_log.Info($"Noticed socket to {_ipEndPoint} is null/disconnected during call...attempting to reconnect");
					// Initialize reconnects and also resends the alert-enable command through
					// SendCommand. This works only because both locks are already held by this
					// thread and Monitor locks are re-entrant.
					try
					{
						Initialize();
					}
					catch (Exception e)
					{
						_log.Error($"Reconnection attempt to {_ipEndPoint} raised: {e.Message}", e);
					}
					if (_ethernetClient == null || !_ethernetClient.Connected)
					{
						_log.Info($"Reconnection attempt to {_ipEndPoint} failed");
						return false;
					}

					_log.Info($"Reconnection attempt to {_ipEndPoint} succeeded");
				}

				_log.Debug($"{Model} writing: {command.CommandString}");
				byte[] writeBytes = Encoding.Default.GetBytes(command.CommandString + "\n");
				_ethernetCommandWritten = false;
				_ethernetClient.GetStream().Write(writeBytes, 0, writeBytes.Length);
				_ethernetCommandWritten = true;

				_log.Debug($"{Model} reading for: {command.CommandString}");
				byte[] readBuffer = new byte[1024];
				var bytesRead = 0;
                DateTime start_time = DateTime.Now;

			    do
			    {
                    // The timeout is checked before each Receive, so the total wait can run past
                    // 5000 ms by up to one socket ReceiveTimeout of 5000 ms.
                    if (DateTime.Now.Subtract(start_time).TotalMilliseconds > _maximumEthernetReceiveTimeout)
                        throw new TimeoutException($"{Model} timed out waiting for complete reply to: {command.CommandString}");
                    // Data is appended at offset bytesRead. A reply longer than the 1024-byte
                    // buffer leaves a zero-length window for the next Receive.
                    int count = _ethernetClient.Client.Receive(readBuffer, bytesRead, readBuffer.Length - bytesRead, System.Net.Sockets.SocketFlags.None);

                    bytesRead += count;

			        if (bytesRead > 0)
                        _log.Debug($"{Model} read {count} byte(s)");
                } 
                // Keep reading while the socket still has bytes queued, or while the buffer does
                // not yet end in the terminator, or while no reply marker has arrived yet. A
                // buffer ending in "\n" that holds only an alert line therefore does not end the
                // loop. The check covers the whole 1024-byte array, not just the bytes read so
                // far.
                while (_ethernetClient.Available > 0 || bytesRead > 0 && (readBuffer[bytesRead - 1] != _messageTerminator ||
                       readBuffer.All(c => c != this._replyMessageTypeMarker)));
                //Only stop reading if I've received the message terminator and find a reply message type
                //- if I only find the terminator continue processing (common with an Alert typemarker b4 the reply marker

                string response = Encoding.ASCII.GetString(readBuffer, 0, bytesRead);
				_log.Debug($"{Model} read: {response}");

				// if we get more than one message, then parse both.
				// For Zaber GRB firmware update need to wait for multiple
				// like "@01 0 RJ PARAMETER -- fea4\r\n!01 0 IDLE --\r\n"
				var lines = response.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

				// Only the first "@" reply line in a read is parsed; any later reply lines are
				// only logged at debug level.
				var replyLineParsed = true;
				foreach (var line in lines)
				{
					if (line.StartsWith("!", StringComparison.Ordinal))
					{
						// this is an alert
						ZaberAlert alert = null;
						lock (_logAlertLock)
						{
							// An identical alert line is logged again only after 5000 ms. A
							// different line is logged at once and restarts the window.
							if (line != _lastAlertMsg || DateTime.Now.Subtract(_lastAlertMsgTime).TotalMilliseconds > _minimumTimeBetweenDuplicateLogMessageMs)
							{
								_lastAlertMsgTime = DateTime.Now;
								_lastAlertMsg = line;
								_log.Info($"{Model} received alert: {line}");
							}
						}

						if (TryParseAlert(line, out alert))
						{
							// Alert axis numbers are 1-based while Axes addresses are 0-based,
							// hence the +1. Reply scope 0 matches no axis.
							var axis = Axes.FirstOrDefault(a => a.Address + 1 == alert.AxisNumber);
							if (axis != null && axis.IsBusy != alert.IsBusy)
							{
								_log.Info($"{Model} axis {axis.Address} is busy: {alert.IsBusy}");
								axis.IsBusy = alert.IsBusy;
							}
						}
					}
					else if (line.StartsWith("@", StringComparison.Ordinal))
					{
						// this is a reply
						_log.Debug($"{Model} received response to '{command.CommandString}': {line}");

						if (replyLineParsed)
						{
							replyLineParsed = false;
							if (!this.ParseResponse(command, line, out int axis, out bool isBusy))
								return false;

							// Replies are matched on Address with no +1, unlike alerts, so scope 0
							// maps to the axis at address 0.
							var axisObject = Axes.FirstOrDefault(a => a.Address == axis);
							if (axisObject != null && axisObject.IsBusy != isBusy)
							{
								_log.Info($"{Model} axis {axis} is busy: {isBusy}");
								axisObject.IsBusy = isBusy;
							}
						}
					}
					else if (!string.IsNullOrWhiteSpace(line))
					{
						_log.Error($"{Model} unexpected line input: {line}");
					}
				}
			}

			return true;
		}

		protected bool SendSerialCommand(ZaberCommand command)
		{
			lock (_serialClient.PortLock)
			{
				// PortLock has already been dereferenced above, so _serialClient must be non-null
				// when this method is entered.
				if (_serialClient?.Port == null || _serialClient.Port.IsOpen == false)
					throw new Exception($"Unable to send serial command: {command.CommandString}; serial port to {Manufacturer} {Model} {Id} was not ready for transmitting data.");

				if (_serialClient.Port?.IsOpen == true)
				{
					_log.Debug($"{Model}:writing({command.CommandString})");
					_serialClient.Port.Write(command.CommandString + "\n");

					_log.Debug($"Reading for ({command.CommandString})");
					string response;
					try
					{
						// Only the first line is kept. Any further buffered lines, such as alerts,
						// are read and thrown away, so the serial path never updates IsBusy.
						response = _serialClient.Port.ReadLine();
						_log.Debug($"{Model}:read({response})");
				        while (_serialClient.Port.BytesToRead > 0)
				        {
				            _serialClient.Port.ReadLine();
				        }
				    }
				    catch (Exception ex)
					{
						_log.Error($"Unable to read response from command {command.CommandString}; " +
								   $"exception was {ex.Message}, prob. timed out after {this.DeviceConfiguration.CommandTimeout} ms.");
						return false;
					}

					// For commands that need no response, the reply line is read but never parsed,
					// so rejections and warnings on that path are not seen.
					if (command.RequiresResponse)
					{
						if (!ParseResponse(command, response, out int axisNumber, out bool isBusy))
						{
							return false;
						}
					}
				}
				else
				{
					_log.Debug($"Unable to write command ({command.CommandString}); port was null or closed");
					return false;
				}
			}
			return true;
		}

		public bool GetStatus(int axis)
		{
			ZaberCommandGetStatus commandGetPos = new ZaberCommandGetStatus(this);
			if (!SendCommand(commandGetPos))
			{
				return false;
			}

			return true;
		}

		public bool SetAbsolutePosition(int axis, int positionAbsolute)
		{
			ZaberCommandMoveAbs commandMover = new ZaberCommandMoveAbs(this, axis, positionAbsolute);
			return SendCommand(commandMover);
		}

		public bool PositionRelative(int axis, int positionRelative)
		{
			ZaberCommandMoveRel commandMoveRel = new ZaberCommandMoveRel(this, axis, positionRelative);
			return SendCommand(commandMoveRel);
		}

		public bool PositionStored(int axis, int positionStore)
		{
			ZaberCommandMoveStored commandMoveStored = new ZaberCommandMoveStored(this, axis, positionStore);
			return SendCommand(commandMoveStored);
		}

		public bool GetAbsolutePosition(int axis, out int? position)
		{
			position = null;

			ZaberCommandGetPos commandGetPos = new ZaberCommandGetPos(this, axis);
			if (!SendCommand(commandGetPos) || commandGetPos.Setting == null)
				return false;

			// Setting is filled only by HandleResponse during a successful parse; a null value
			// means no value was returned.
			position = (int)commandGetPos.Setting;
			return true;
		}

		public bool GetPositionAbsoluteBounds(int axis, out int? minPosition, out int? maxPosition)
		{
			minPosition = null;
			maxPosition = null;

			ZaberCommandGetLimitMin commandGetLimitMin = new ZaberCommandGetLimitMin(this, axis);
			if (!SendCommand(commandGetLimitMin))
				return false;

			ZaberCommandGetLimitMax commandGetLimitMax = new ZaberCommandGetLimitMax(this, axis);
			if (!SendCommand(commandGetLimitMax))
				return false;

			// The two limit reads are separate commands. If both sends succeed but either value is
			// missing, this throws instead of returning false.
			if (commandGetLimitMax.Setting == null || commandGetLimitMin.Setting == null)
				throw new Exception("Could not read min/max bounds.");

			maxPosition = (int)commandGetLimitMax.Setting;
			minPosition = (int)commandGetLimitMin.Setting;
			return true;
		}

		public bool SetStoredPosition(int axis, int positionStore)
		{
			ZaberCommandToolsStorePos commandStorePosition = new ZaberCommandToolsStorePos(this, axis, positionStore);
			return SendCommand(commandStorePosition);
		}

		public bool Stop(int axis)
		{
			ZaberCommandStop commandStop = new ZaberCommandStop(this, axis);
			return SendCommand(commandStop);
		}

		public bool EStop(int axis)
		{
			ZaberCommandEStop commandEStop = new ZaberCommandEStop(this, axis);
			return SendCommand(commandEStop);
		}

		public bool Home(int axis)
		{
			ZaberCommandHome commandHome = new ZaberCommandHome(this, axis);
			return SendCommand(commandHome);
		}

		public bool Park(bool powerOn)
		{
			ZaberCommandToolsParking commandPark = new ZaberCommandToolsParking(this, powerOn);
			return SendCommand(commandPark);
		}

		/* this function reads from a shared variable updated by
         * whatever thread is talking to the Zaber stage, so
         * it allows the caller to check if the stage is moving
         * without needing to check for error responses in the
         * contextually correct place (e.g. within the polling
         * methods in this class). */
		public bool GetIsBusy(int axis, out bool? isBusy)
		{
			// This command is sent only so the reply and any queued alerts get read; reading them
			// updates Axes[].IsBusy before it is checked below. The send result is ignored.
			ZaberCommandWarnings commandWarnings = new ZaberCommandWarnings(this); // throw away command
			this.SendCommand(commandWarnings);

			isBusy = null;

			// The axis index is compared against the list position, while IsMoving looks axes up
			// by Address instead.
			if (axis >= this.Axes.Count)
				return false;

			isBusy = this.Axes[axis].IsBusy;
			return true;
		}

		public bool Velocity(int axis, int velocity)
		{
			// The axis argument is not passed to the command, so the speed is set for the device
			// as a whole; the acceleration below works the same way.
			ZaberCommandSetMaxSpeed commandSetMaxSpeed = new ZaberCommandSetMaxSpeed(this, velocity);
			return SendCommand(commandSetMaxSpeed);
		}

		public bool Acceleration(int axis, int acceleration)
		{
			ZaberCommandAccel commandAccelerate = new ZaberCommandAccel(this, acceleration);
			return SendCommand(commandAccelerate);
		}

		public MotorControllerDeviceCaps GetDeviceCaps()
		{
			var l = new List<AxisCaps<int>>();
			// Only axis 0's bounds are reported. If the read fails, the axis list comes back
			// empty.
			if (GetPositionAbsoluteBounds(0, out int? min, out int? max))
			{
				if (min.HasValue && max.HasValue)
				{
					l.Add(new AxisCaps<int>(min.Value, max.Value));
				}
			}

			// Prefer Id, as it may be a more precise 64bit static hardware identifier
			return Id != string.Empty
				? new MotorControllerDeviceCaps(Id, l) // Id = The device serial number
				: new MotorControllerDeviceCaps(BaseUniqueIdentifier + ProductIdentifierAddress.PadLeft(4, '0'), l); // Possibility of VID conflicts in the past; pad 4 zeroes to separate.
		}

		public override int? DeviceId => _zaberDeviceId;

		public string GetDeviceIdentifier(string communicationMethod, bool disconnect = false)
		{
			if (_isShutDown)
				throw new InvalidOperationException("This instance of ZaberBase is shut down.");

			if (CultureInfo.InvariantCulture.CompareInfo.IndexOf(communicationMethod, ":", CompareOptions.IgnoreCase) >= 0)
			{
				// This is an ip address, use a new string since handy to have == CommunicationRequested === CommunicationVerified here.
				string ipAddress = communicationMethod;
				ConnectEthernetDevice(ipAddress);

				string deviceId = Id;
				if (disconnect)
					DisconnectEthernetDevice();
				return deviceId;
			}

			if (CultureInfo.InvariantCulture.CompareInfo.IndexOf(communicationMethod, "COM", CompareOptions.IgnoreCase) < 0)
				throw new NotSupportedException($"Don't recognize communication method.");

			// This is a comm port
			string comPort = communicationMethod;
			this.ConnectUsbDevice(comPort);

			// Id is read after connecting and is returned even when disconnect closes the port
			// straight afterwards.
			string deviceIdFromEthernet = Id;
			if (disconnect)
				DisconnectUsbDevice(comPort);

			// Just return the deviceId from the singleton instance.
			return deviceIdFromEthernet;
		}

		protected void ConnectEthernetDevice(string ipAddressPortNum)
		{
			lock (_ethernetClientLock)
			{
				// An existing, connected client is reused, so a different address passed in here
				// is ignored.
				if (_ethernetClient != null && _ethernetClient.Connected)
					return;

				_ipEndPoint = IPHelper.ParseIpEndPoint(ipAddressPortNum);
				_ethernetClient = new TcpClient
				{
					ReceiveTimeout = _maximumEthernetReceiveTimeout,
					SendTimeout = _maximumEthernetSendTimeout
				};

				_log.Info($"{Manufacturer} {Model} connecting to: {_ipEndPoint}");

				// Won't wait over specified timeout for the async task.
				_ethernetClient.ConnectAsync(_ipEndPoint.Address, _ipEndPoint.Port).Wait(_maximumEthernetConnectTimeout);

				// If we connected, set the communication verified.
				if (_ethernetClient != null && _ethernetClient.Connected)
				{
					// Success records CommunicationRequested, not the argument passed in.
					// GetDeviceIdentifier depends on the two being the same string.
					CommunicationVerified = CommunicationRequested;
				}
				else
				{
					_ethernetClient = null;
					throw new Exception($"Cannot connect to {Manufacturer} {Model} {Id} at {_ipEndPoint?.Address} port {_ipEndPoint?.Port}");
				}
			}
		}

		protected void DisconnectEthernetDevice()
		{
			if (_ipEndPoint != null)
				_log.Info($"{Manufacturer} {Model} disconnecting from: {_ipEndPoint}");
			else
				_log.Info($"{Manufacturer} {Model} disconnecting");

			lock (_ethernetClientLock)
			{
				if (_ethernetClient == null)
					return;

				_ethernetClient?.Close();
				_ethernetClient = null;
			}
		}

		public void ConnectUsbDevice(string portName)
		{
				// Another decent guard against opening multiple ports... but isn't quite enough
				if (_serialClient == null)
				{
					// When no port item exists yet, it is created here and the method returns
					// early. If opening fails, _serialClient still holds the new item, whose Port
					// may be closed.
					if (!this.OpenSerialPort(portName, out _serialClient))
					{
						string s = $"Unable to open serial port on {portName} for {Manufacturer} {Model}; fatal error for this port.  Continuing on all other devices, if any...";
						_log.Error(s);
					}
					else
						CommunicationVerified = CommunicationRequested;

					return;
				}

				// remember this stage type has Axes distributed over the connection and that the one lock covers them all
				lock (_serialClient.PortLock)
				{
					if (_serialClient?.Port != null && _serialClient.Port.IsOpen)
					{
						return;
					}

					// The existing _serialClient is replaced while its old PortLock is still held,
					// so later callers lock the new item's lock instead.
					if (!this.OpenSerialPort(portName, out _serialClient))
					{
						string s = $"Unable to open serial port on {portName} for {Manufacturer} {Model}; fatal error for this port.  Continuing on all other devices, if any...";
						_log.Error(s);
					}
					else
						CommunicationVerified = CommunicationRequested;
				}
		}

		public void DisconnectUsbDevice(string portName)
		{
			CloseSerialPort(_serialClient);
		}

		private bool OpenSerialPort(string portName, out SerialPortItem item)
		{
			item = new SerialPortItem();

			lock (item.PortLock)
			{
				// These are fixed serial settings: 115200 baud, 8 data bits, no parity, one stop
				// bit and no handshake. Replies end in "\n", which matches NewLine for ReadLine.
				item.Port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One)
				{
					Handshake = Handshake.None
				};

				if (item.Port == null)
				{
					_log.Error($"Could not instantiate port {portName} on this machine.");
					return false;
				}

				item.Port.ErrorReceived += PortOnErrorReceived;

				item.Port.NewLine = "\n";

				item.Port.WriteTimeout = this.DeviceConfiguration.CommandTimeout; // This should be immense, respond quickly and write needs to fail if stage hasn't responded!
				item.Port.ReadTimeout = this.DeviceConfiguration.CommandTimeout;

				// A SerialPort object that was just constructed is never open, so this close
				// branch does not run in this method.
				if (item.Port.IsOpen)
				{
					item.Port.Close();
					item.LastClosed = DateTime.UtcNow;
				}

				// The sleep happens only when the last close was more than 500 ms ago. A new item
				// starts with the default LastClosed value, so a fresh open always waits 500 ms.
				if ((DateTime.UtcNow - item.LastClosed).TotalMilliseconds > 500) // Magic number alert: this is a sanity wait to give the port a chance to come online
				{
					Thread.Sleep(500);                                        //thus guard code for opening ports such as this singleton, where some modules may request access more rapidly
				}

				item.Port.Open();
			}

			return true;
		}

		private void CloseSerialPort(SerialPortItem item)
		{
			if (item == null)
			{
				return;
			}

			lock (item.PortLock)
			{
				if (item.Port == null || !item.Port.IsOpen)
				{
					return;
				}

				item.Port.Close();
				item.Port = null;
				item.LastClosed = DateTime.UtcNow;
			}
		}

		private void PortOnErrorReceived(object sender, SerialErrorReceivedEventArgs serialErrorReceivedEventArgs)
		{
			_log.Error($"Error on serial port for {Manufacturer} {Model} device: {serialErrorReceivedEventArgs.EventType}");
		}

		private bool TryParseAlert(string alertStr, out ZaberAlert alert)
		{
			alert = null;

			// strip out the device specified inside the response
			var index = alertStr.LastIndexOf("\r", StringComparison.Ordinal);
			// A trailing "\r" within the last two characters is removed first. The text from the
			// last ":" onward is also cut off, which drops any checksum suffix.
			if (index != -1 && index >= alertStr.Length - 2)
				alertStr = alertStr.Substring(0, index);
			index = alertStr.LastIndexOf(":", StringComparison.Ordinal);
			if (index != -1)
				alertStr = alertStr.Substring(0, index);

			// example alert messages:
			//  hardware error: "!01 1 BUSY WR"
			//  idle response: "!01 1 IDLE --"
			// see section 5.1.5 here
			// https://www.zaber.com/wiki/Manuals/Binary_Protocol_Manual#Using_the_ASCII_Protocol
			string idler = "!(?<DeviceId>\\d+) (?<ReplyScope>\\d+) (?<IdleOrBusy>\\w+) (?<Warning>[\\w|-]+)";
			// Only ReplyScope and the BUSY token are used. Any other status word, such as IDLE,
			// means not busy.
			Regex regexIdler = new Regex(idler, RegexOptions.Compiled);
			Match matches = regexIdler.Match(alertStr);

			if (matches.Success)
			{
				alert = new ZaberAlert(int.Parse(matches.Groups["ReplyScope"].Value),
										matches.Groups["IdleOrBusy"].Value == "BUSY");
				return true;
			}

			_log.Error("Did not understand format of alert: " + alertStr);

			return false;
		}

		private bool ParseResponse(ZaberCommand command, string response, out int axisNumber, out bool isBusy)
		{
			// strip out the device specified inside the response
			axisNumber = -1;
			isBusy = false;
			var index = response.LastIndexOf("\r", StringComparison.Ordinal);
			if (index != -1 && index >= response.Length - 2)
			{
				response = response.Substring(0, index);
			}
			index = response.LastIndexOf(":", StringComparison.Ordinal);
			if (index != -1)
			{
				response = response.Substring(0, index);
			}

			// The response format is device, scope, reply flag, status, warning, value. Any text
			// before the match is ignored, because Match is not anchored.
			const string responseMatch = @"@(?<DeviceId>\d+) (?<ReplyScope>\d+) (?<SuccessFail>\w+) (?<IdleOrBusy>\w+) (?<Warning>[\w|-]+) (?<ReturnValue>([-+]?[0-9]*\.?[0-9]?.)|(\d+))";
			Regex regex = new Regex(responseMatch, RegexOptions.Compiled);
			Match matches = regex.Match(response);

			if (matches.Success)
			{
				axisNumber = int.Parse(matches.Groups["ReplyScope"].Value);

				// An "RJ" reply flag returns false before HandleResponse runs, so the command's
				// Setting stays unset.
				if (matches.Groups["SuccessFail"].Value == "RJ")
				{
					ZaberCommandReplyRejectedEnum rejectValue = response.Substring(response.LastIndexOf(' ') + 1).GetEnumFromReplyRejectedCode();
					_log.Error($"Command rejected: command was ({command}), response was ({response}), rejection was ({rejectValue.ToString()})");
					return false;
				}

				// When the command needs no response, the result is true whatever the return value
				// says.
				bool val = !command.RequiresResponse || command.HandleResponse(this,
					new ZaberReturnValueEventArgs(command, matches.Groups["ReturnValue"].Value));

				isBusy = matches.Groups["IdleOrBusy"].Value == "BUSY";

				var warning = matches.Groups["Warning"].Value;
				// A success warning flag leaves _lastWarningFlag unchanged, so the error state
				// keeps reporting the last non-success warning.
				if (warning == ZaberWarningFlagEnum.Success.WarningFlagAttr())
				{
					return val;
				}

				ZaberWarningFlagEnum warningContents = warning.GetEnumFromWarningCode();
				_lastWarningLogtime = DateTime.Now;
				// A repeated warning is logged only once, until a different non-success warning
				// arrives.
				if (_lastWarningFlag == warningContents)
					return val;

				_lastWarningFlag = warningContents;
				_log.Error("Warning on pick and place tool detected: " + warning + ", " + warningContents.ToString());
				return val;
			}

			_log.Error($"Did not understand format of response ({response}) from command ({command})");
			return false;
		}

		public bool IsMoving(int axisNumber)
		{
			var axis = this.Axes.FirstOrDefault(a => a.Address == axisNumber);
			if (axis == null)
				throw new KeyNotFoundException($"Could not find axis #{axisNumber}");

			return axis.IsBusy;
		}

		public List<string> GetHumanReadableErrorState()
		{
			return new List<string>() { _lastWarningFlag.HumanReadableErrorDetails() };
		}

		public List<string> GetEngineeringErrorState()
		{
			return new List<string>() { _lastWarningFlag.SpecificErrorDetailsAttr() };
		}
	}
}
