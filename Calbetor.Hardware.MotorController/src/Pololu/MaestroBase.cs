/*
 * Drives a Pololu Maestro servo controller over a serial port or a TCP connection. Initialize
 * picks the link from CommunicationRequested: a colon means TCP, and otherwise the string must
 * contain COM. A successful open copies that string into CommunicationVerified. Each motion or
 * query method builds a MaestroCommand and passes it to SendCommand, which routes it under one
 * lock to SendEthernetCommand or SendSerialCommand. Those write FullCommand, read as many reply
 * bytes as the command expects, and hand them to the command's HandleResponse. Derived models fill
 * Axes and supply the model strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Calbetor.Hardware.Devices;
using Calbetor.Hardware.Ethernet;
using Calbetor.Hardware.MotorController.Caps;
using Calbetor.Hardware.MotorController.Devices.Maestro.Commands;
using Calbetor.Hardware.MotorController.Devices.Pololu.Commands.Maestro;
using Calbetor.Hardware.Serial;
using log4net;

namespace Calbetor.Hardware.MotorController.Devices.Pololu
{
    /// <summary>
    ///     See https://www.pololu.com/docs/pdf/0J40/maestro.pdf for manual.
    /// </summary>
    public abstract class MaestroBase : MotorControllerBase, IMotorControllerDevice, IDevice<MotorControllerDeviceCaps>
    {
        /// <summary>
        /// Holds the serial port and its lock; null until ConnectUsbDevice first runs. SendCommand
        /// uses the serial path whenever this is non-null and no TCP endpoint has been set.
        /// </summary>
        private SerialPortItem _serialClient;

        #region Ethernet
        /// <summary>
        /// Guards TCP connect, disconnect and each send/receive so they never interleave.
        /// </summary>
        private readonly object _ethernetClientLock = new object();
        private TcpClient _ethernetClient;

        /// <summary>
        /// Timeouts in milliseconds; the 500 ms connect timeout is also the delay OpenSerialPort
        /// uses before opening a port.
        /// </summary>
        const int MaximumEthernetReceiveTimeout = 5000;
        const int MaximumEthernetSendTimeout = 5000;
        const int MaximumEthernetConnectTimeout = 500;
        /// <summary>
        /// Set on the first TCP connect attempt, even a failed one, and never cleared, so from then
        /// on SendCommand always takes the TCP path.
        /// </summary>
        private IPEndPoint _ipEndPoint;
        #endregion

        /// <summary>
        /// Serializes whole command exchanges so one command's reply is never read by another.
        /// </summary>
        private readonly object _sendCommandLock = new object();

        public IList<MotorControllerAxis> Axes { get; } = new List<MotorControllerAxis>();

        public abstract string CommunicationRequested { get; }
        /// <summary>
        /// Null until a connection succeeds; SendCommand returns false without sending while it is
        /// null.
        /// </summary>
        public abstract string CommunicationVerified { get; set; }
        public abstract string Model { get; }
        public string Manufacturer => "Pololu";

        public string VendorIdentifier => "1FFB";
        public override string VendorIdentifierAddress => "2";

        public MotorControllerDeviceConfiguration DeviceConfiguration { get; }

        /// <summary>
        /// uniqueIdentifier is both the base identifier string and the device number placed second
        /// in every command frame.
        /// </summary>
        protected MaestroBase(MotorControllerDeviceConfiguration configuration, byte uniqueIdentifier)
            : base(uniqueIdentifier.ToString())
        {
            DeviceConfiguration = configuration;
            MaestroDeviceId = uniqueIdentifier;
        }

        #region Send/Receive

        public virtual void Initialize()
        {
            // The colon check comes first, so a host:port string goes to TCP even if it also
            // contains COM.
            if (CultureInfo.InvariantCulture.CompareInfo.IndexOf(this.CommunicationRequested, ":",
                    CompareOptions.IgnoreCase) >= 0)
            {
                ConnectEthernetDevice(this.CommunicationRequested);
                return;
            }

            // Matching is case-insensitive and anywhere in the string, so com3 and COM10 both take
            // the serial path.
            if (CultureInfo.InvariantCulture.CompareInfo.IndexOf(this.CommunicationRequested, "COM",
                    CompareOptions.IgnoreCase) < 0)
            {
                throw new NotSupportedException(
                    $"Device {this.Manufacturer} {this.Model} missing serial over usb id; device using an unsupported communication type ({this.CommunicationRequested})?");
            }

            ConnectUsbDevice(CommunicationRequested);
        }

        /// <summary>
        /// Does nothing if no connection was ever verified; otherwise closes both links, each of
        /// which returns quietly when absent.
        /// </summary>
        public virtual void Shutdown()
        {
            if (this.CommunicationVerified == null)
            {
                return;
            }

            DisconnectEthernetDevice();
            DisconnectUsbDevice(CommunicationVerified);
        }

        protected bool SendCommand(MaestroCommand command)
        {
            lock (_sendCommandLock)
            {
                // TCP is checked before serial, so a device with both links set up uses TCP.
                if (_ipEndPoint != null)
                {
                    return CommunicationVerified != null && SendEthernetCommandRetryOnSocketException(command);
                }

                if (_serialClient is not null)
                {
                    return CommunicationVerified != null && SendSerialCommand(command);
                }
            
                // Thrown when neither ConnectEthernetDevice nor ConnectUsbDevice has run.
                throw new InvalidOperationException($"Cannot send command without a device connection.");
            }
        }

        /// <summary>
        /// Catches only SocketException, which includes a Receive that exceeds ReceiveTimeout, and
        /// sends the command once more; a failure on the second try propagates. The frame is
        /// written again in full, so the device may receive it twice.
        /// </summary>
        private bool SendEthernetCommandRetryOnSocketException(MaestroCommand command)
        {
            try
            {
                return SendEthernetCommand(command);
            }
            catch (SocketException e)
            {
                Log.Error($"Failed to send command: {e.Message}", e);
            }

            return SendEthernetCommand(command);
        }

        protected bool SendEthernetCommand(MaestroCommand command)
        {
            lock (_ethernetClientLock)
            {
                // A dropped or missing client triggers one reconnect through Initialize, which
                // re-reads CommunicationRequested; the lock is re-entrant, so
                // ConnectEthernetDevice can take it again on this thread.
                if (_ethernetClient == null ||
                    !_ethernetClient.Connected)
                {
                    Log.Info($"Noticed socket to {this._ipEndPoint} is null/disconnected during call...attempting to reconnect");

                    try
                    {
                        Initialize();
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Reconnection attempt to {this._ipEndPoint} raised: {e.Message}", e);
                    }

                    // Initialize's errors are only logged; the client state alone decides whether
                    // to continue.
                    if (_ethernetClient == null ||
                        !_ethernetClient.Connected)
                    {
                        Log.Info($"Reconnection attempt to {this._ipEndPoint} failed");
                        return false;
                    }
                    
                    Log.Info($"Reconnection attempt to {this._ipEndPoint} succeeded");
                }

                var proAddr = command.FullCommand.ToArray();
                this._ethernetClient.GetStream().Write(proAddr, 0, proAddr.Length);
                Log.Debug($"{Model} reading for: ({command.FullCommand})");

                var reply = new byte[1024];
                var index = 0;
                var startTime = DateTime.Now;
                // Zero-byte commands such as GoHome and RestartScriptAtSubroutine succeed once
                // written, without calling HandleResponse.
                var expectedBytes = command.ExpectsResponseNumberOfBytes();
                if (expectedBytes == 0)
                {
                    return true;
                }

                do
                {
                    // This check runs only between reads; a Receive that blocks past
                    // ReceiveTimeout throws SocketException itself instead.
                    if (DateTime.Now.Subtract(startTime).TotalMilliseconds > MaximumEthernetReceiveTimeout)
                    {
                        throw new TimeoutException(
                            $"{Manufacturer} {Model} timed out waiting for complete reply to: ({command.FullCommand})");
                    }

                    // Reads continue while bytes are available or fewer than expected have
                    // arrived. If the peer closes, Receive returns 0, index stops growing, and the
                    // loop ends only through the timeout check above.
                    var thisRead = this._ethernetClient.Client.Receive(reply, index, reply.Length - index,
                        SocketFlags.None);
                    index += thisRead;
                    if (index != 0) Log.Debug($"{Manufacturer} {Model} read {thisRead} bytes(s)");
                } while (this._ethernetClient.Available > 0 || index < expectedBytes);

                // The ASCII text is for logging only; the raw bytes go to the command.
                var response = Encoding.ASCII.GetString(reply, 0, index);
                Log.Debug(Manufacturer + " " + Model + " read: " + response);
                // All bytes read are passed on, so a reply longer than expected, such as three
                // bytes for a two-byte GetPosition, makes HandleResponse return false.
                var args = new MaestroReturnValueEventArgs(command, reply.Take(index).ToList());
                return command.HandleResponse(this, args);
            }
        }

        #endregion

        #region Serial

        protected bool SendSerialCommand(MaestroCommand command)
        {
            lock (_serialClient.PortLock)
            {
                // A missing or closed port throws here instead of returning false, unlike the TCP
                // path, which tries to reconnect.
                if (_serialClient?.Port == null || _serialClient.Port.IsOpen == false)
                {
                    throw new Exception($"Unable to send serial command: ({command.FullCommand}); serial port to {Manufacturer} {Model} {this.Id} was not ready for transmitting data.");
                }

                if (_serialClient.Port?.IsOpen == true)
                {
                    var proAddr = command.FullCommand.ToArray();
                    this._serialClient.Port.Write(proAddr, 0, proAddr.Length);

                    var numberOfBytesToRead = command.ExpectsResponseNumberOfBytes();
                    if (numberOfBytesToRead == 0)
                    {
                        return true;
                    }

                    Log.Debug(
                        $"Reading {numberOfBytesToRead} bytes for ({command.FullCommand})");

                    // The buffer is sized to the expected count, so any extra bytes stay in the
                    // port's input buffer for the next read.
                    var inBuffer = new byte[numberOfBytesToRead];
                    try
                    {
                        // This hack exists because Windows's serial reads are often still waiting on the device
                        // despite the command being successfully sent.  It isn't clear why; maybe Windows or
                        // Pololu's APIs are unreliable in some way.  In any case, this helps.
                        Thread.Sleep(1);

                        // A single Read may return fewer bytes than requested, so reads repeat
                        // until the full count arrives or the port's read timeout is hit.
                        var read = 0;
                        while (read < numberOfBytesToRead)
                        {
                            // Read blocks up to ReadTimeout, which is CommandTimeout, and then
                            // throws TimeoutException, which the catch below turns into false.
                            var thisRead = this._serialClient.Port.Read(inBuffer, read, (int) numberOfBytesToRead - read);
                            if (thisRead <= 0)
                            {
                                break;
                            }

                            read += thisRead;
                        }
                        // A short count arises only when Read returns 0, and is reported as
                        // failure.
                        if (read != numberOfBytesToRead)
                        {
                            Log.Error(
                                $"Unable to read response to command ({command.FullCommand}); expected {numberOfBytesToRead} bytes, received {read} bytes.  Are we reading too quickly post-command execution?");
                            return false;
                        }

                        Log.Debug($"{Model}:read {read} bytes - ({inBuffer})");
                    }
                    catch (Exception ex)
                    {
                        Log.Error(
                            $"Unable to read response from command {command.FullCommand}; " +
                            $"exception was {ex.Message}, prob. timed out after {this.DeviceConfiguration.CommandTimeout} ms.");
                        return false;
                    }

                    // The reply is handed to the command, whose own length and value checks decide
                    // the result.
                    var args = new MaestroReturnValueEventArgs(command, inBuffer.ToList());
                    return command.HandleResponse(this, args);
                }

                Log.Debug($"Unable to write command ({command.FullCommand}); port was null or closed");
                return false;
            }
        }

        #endregion

        #region Maestro commands

        /// <summary>
        /// Rejects negative axes and positions; the axis is narrowed to a byte channel number and
        /// the position passed as uint to MaestroCommandSetTarget.
        /// </summary>
        public bool SetAbsolutePosition(int axis, int positionAbsolute)
        {
            if (axis < 0 || axis > 256)
            {
                return false;
            }

            if (positionAbsolute < 0)
            {
                return false;
            }

            var command = new MaestroCommandSetTarget(this, (byte)axis, (uint) positionAbsolute);
            return SendCommand(command);
        }

        /// <summary>
        /// Reads the current position, then sets current plus offset; these are two separate locked
        /// sends, so another thread's command can run between them.
        /// </summary>
        public bool PositionRelative(int axis, int positionRelative)
        {
            if (axis < 0 || axis > 256)
            {
                return false;
            }

            var currentPositionCommand = new MaestroCommandGetPosition(this, (byte) axis);
            var currentPositionResult = SendCommand(currentPositionCommand);
            if (!currentPositionResult)
            {
                return false;
            }

            if (currentPositionCommand.Position == null)
            {
                return false;
            }

            // Summed as long: a position of 6000 and an offset of -500 give 5500, while 400 and
            // -500 give -100, which SetAbsolutePosition rejects.
            var absolutePosition = (int) ((long) currentPositionCommand.Position.Value + positionRelative);
            return SetAbsolutePosition(axis, absolutePosition);
        }

        
        public bool PositionStored(int axis, int positionStore)
        {
            // Stored positions are not applicable to Maestro models, although they are readily programmable into the device.
            // So this is effectively a no-op.
            return false;
        }

        /// <summary>
        /// position is null on every failure path, including a reply that could not be parsed.
        /// </summary>
        public bool GetAbsolutePosition(int axis, out int? position)
        {
            position = null;
            if (axis < 0 || axis > 256)
            {
                return false;
            }

            var command = new MaestroCommandGetPosition(this, (byte) axis);
            var ret = SendCommand(command);
            if (ret == false || command.Position == null)
            {
                return false;
            }

            position = (int) command.Position;
            return true;
        }

        /// <summary>
        /// Fixed range 352 to 2608 for every axis, whatever axis is passed; always succeeds.
        /// </summary>
        public bool GetPositionAbsoluteBounds(int axis, out int? minPosition, out int? maxPosition)
        {
            minPosition = 352;
            maxPosition = 2608;
            return true;
        }

        public bool SetStoredPosition(int axis, int positionStore)
        {
            // Stored positions are not applicable to Maestro models, although they are readily programmable into the device.
            // So this is effectively a no-op.
            return false;
        }

        public bool Stop(int axis)
        {
            // Stop/E-stop are not applicable to Maestro models, although they are readily programmable into the device.
            // So this is effectively a no-op.
            return false;
        }

        public bool EStop(int axis)
        {
            // Stop/E-stop are not applicable to Maestro models, although they are readily programmable into the device.
            // So this is effectively a no-op.
            return false;
        }

        /// <summary>
        /// The axis is ignored because the frame addresses the whole device. Success means the
        /// frame was written, since no reply is read.
        /// </summary>
        public bool Home(int axis)
        {
            var command = new MaestroCommandGoHome(this);
            return SendCommand(command);
        }

        public bool Park(bool powerOn)
        {
            // Not implemented at this time.
            return false;
        }

        /// <summary>
        /// Unlike the motion methods, axis must index Axes, which is 0..5 or 0..17 in the shown
        /// models; the double limits are truncated to int.
        /// </summary>
        public bool GetVelocityBounds(int axis, out int? minVelocity, out int? maxVelocity)
        {
            maxVelocity = minVelocity = null;
            if (axis < 0 || axis >= this.Axes.Count)
            {
                return false;
            }

            maxVelocity = (int) (this.Axes[axis].MaximumSpeed);
            minVelocity = (int) (this.Axes[axis].MinimumSpeed);
            return true;
        }

        public bool GetAccelerationBounds(int axis, out int? minAcceleration, out int? maxAcceleration)
        {
            maxAcceleration = minAcceleration = null;
            if (axis < 0 | axis >= this.Axes.Count)
            {
                return false;
            }

            maxAcceleration = (int)this.Axes[axis].MaximumAcceleration;
            minAcceleration = (int)this.Axes[axis].MinimumAcceleration;
            return true;
        }

        /// <summary>
        /// Always returns true. isBusy is false both when nothing is moving and when the base
        /// IsMoving query fails, while MicroMaestro6's override can throw instead.
        /// </summary>
        public bool GetIsBusy(int axis, out bool? isBusy)
        {
            isBusy = IsMoving(axis);
            return true;
        }

        /// <summary>
        /// Same checks as SetAbsolutePosition; the value goes to MaestroCommandSetSpeed as given.
        /// </summary>
        public bool Velocity(int axis, int velocity)
        {
            if (axis < 0 || axis > 256)
            {
                return false;
            }

            if (velocity < 0)
            {
                return false;
            }

            var command = new MaestroCommandSetSpeed(this, (byte) axis, (uint) velocity);
            return SendCommand(command);
        }

        /// <summary>
        /// Same checks again; the value goes to MaestroCommandSetAcceleration.
        /// </summary>
        public bool Acceleration(int axis, int acceleration)
        {
            if (axis < 0 || axis > 256)
            {
                return false;
            }

            if (acceleration < 0)
            {
                return false;
            }

            var command = new MaestroCommandSetAcceleration(this, (byte) axis, (uint) acceleration);
            return SendCommand(command);
        }

        public bool SetRunCurrent(int axis, double current)
        {
            // Maestro devices have no ability to limit current.
            return false;
        }

        /// <summary>
        /// One AxisCaps per axis, each with the fixed 352..2608 range; returns null when Id is
        /// null, discarding the list.
        /// </summary>
        public MotorControllerDeviceCaps GetDeviceCaps()
        {
            var axisCaps = new List<AxisCaps<int>>();

            foreach (var axis in this.Axes)
            {
                if (this.GetPositionAbsoluteBounds(axis.Address, out var minPosition, out var maxPosition) 
                    && minPosition != null && maxPosition != null)
                {
                    axisCaps.Add(new AxisCaps<int>(minPosition.Value, maxPosition.Value));
                }
            }

            if (Id != null)
            {
                return new MotorControllerDeviceCaps(Id, axisCaps);
            }
            
            return null;
        }

        #endregion

        #region Device info from hardware

        /// <summary>
        ///     Allows the caller to request the device's hardware ID.
        /// </summary>
        /// <param name="communicationMethod"></param>
        /// <param name="disconnect"></param>
        /// <returns></returns>
        public string GetDeviceIdentifier(string communicationMethod, bool disconnect = false)
        {
            // Same dispatch as Initialize, but on the given string. The returned value is Id as it
            // stands after connecting, and disconnect closes the link afterwards.
            if (CultureInfo.InvariantCulture.CompareInfo.IndexOf(communicationMethod, ":",
                    CompareOptions.IgnoreCase) >= 0)
            {
                var addressPortNum = communicationMethod;
                // A failed TCP connect throws, while a failed serial open that returns false is
                // only logged.
                ConnectEthernetDevice(addressPortNum);

                var serialNumber = Id;

                if (disconnect) DisconnectEthernetDevice();

                return serialNumber;
            }

            if (CultureInfo.InvariantCulture.CompareInfo.IndexOf(communicationMethod, "COM",
                    CompareOptions.IgnoreCase) < 0)
                throw new NotSupportedException("Don't recognize communication method.");

            string portId = communicationMethod;
            ConnectUsbDevice(portId);

            var sn = Id;
            if (disconnect) DisconnectUsbDevice(portId);
            return sn;
        }

        #endregion

        #region Device connection management

        protected void ConnectEthernetDevice(string ipAddressPortNum)
        {
            lock (_ethernetClientLock)
            {
                // Returns early if already connected, keeping the current endpoint.
                if (_ethernetClient?.Connected == true)
                {
                    return;
                }

                this._ipEndPoint = IPHelper.ParseIpEndPoint(ipAddressPortNum);

                this._ethernetClient = new TcpClient
                {
                    ReceiveTimeout = MaximumEthernetReceiveTimeout,
                    SendTimeout = MaximumEthernetSendTimeout,
                };

                Log.Info($"{Model} connecting to: {this._ipEndPoint}");
                // Waits up to 500 ms. A connect still pending then leaves Connected false and
                // leads to the throw below, while a refused connect surfaces from Wait as
                // AggregateException.
                this._ethernetClient.ConnectAsync(_ipEndPoint.Address, _ipEndPoint.Port)
                    .Wait(MaximumEthernetConnectTimeout);

                if (this._ethernetClient != null && this._ethernetClient.Connected)
                {
                    // Success marks the link verified by copying the requested string.
                    CommunicationVerified = CommunicationRequested;
                    return;
                }

                // Keep the member private; we don't want a 'dead' close or orphan client around.
                this._ethernetClient = null;
                throw new Exception(
                    $"Cannot connect to {Manufacturer} {Model} {Id} at {_ipEndPoint?.Address} port {_ipEndPoint?.Port}");
            }
        }

        protected void DisconnectEthernetDevice()
        {
            lock (_ethernetClientLock)
            {
                // Logs even when there is no client to close.
                Log.Info(this._ipEndPoint != null
                    ? $"{Model} disconnecting from: {this._ipEndPoint}"
                    : $"{Model} disconnecting");

                if (_ethernetClient == null)
                {
                    return;
                }

                _ethernetClient?.Close();
                this._ethernetClient = null;
            }
        }

        /// <summary>
        /// The first call opens a port with no lock, since no SerialPortItem exists yet; later
        /// calls lock the current item, return if its port is open, and otherwise open a new item.
        /// Exceptions from opening the port propagate, and a false return is only logged and leaves
        /// CommunicationVerified unchanged.
        /// </summary>
        public void ConnectUsbDevice(string portName)
        {
            if (_serialClient == null)
            {
                // The out argument is the field itself, so _serialClient already holds the new
                // item while OpenSerialPort runs, even if opening then throws.
                if (!OpenSerialPort(portName, out this._serialClient))
                {
                    var opfailed = $"Unable to open serial port on {portName} for {Manufacturer} {Model}; " +
                                   $"fatal error for this port.  Continuing on all other devices, if any...";
                    Log.Error(opfailed);
                }
                else
                {
                    CommunicationVerified = CommunicationRequested;
                }

                return;
            }

            // Locks the old item; OpenSerialPort replaces _serialClient with a new item that has
            // its own lock.
            lock (_serialClient.PortLock)
            {
                if (this._serialClient?.Port?.IsOpen == true)
                {
                    return;
                }

                if (!OpenSerialPort(portName, out this._serialClient))
                {
                    var opfailed = $"Unable to open serial port on {portName} for {Manufacturer} {Model}; " +
                                   $"fatal error for this port.  Continuing on all other devices, if any...";
                    Log.Error(opfailed);
                }
                else
                {
                    CommunicationVerified = CommunicationRequested;
                }
            }
        }

        /// <summary>
        /// portName is unused; the current serial item is closed whatever name is given.
        /// </summary>
        public void DisconnectUsbDevice(string portName)
        {
            CloseSerialPort(this._serialClient);
        }

        #endregion
        
        #region Utility Functions

        private bool OpenSerialPort(string portName, out SerialPortItem item)
        {
            item = new SerialPortItem();
            lock (item.PortLock)
            {
                // Uses 9600 baud, 8 data bits, no parity, one stop bit and no handshaking; read
                // and write timeouts come from CommandTimeout.
                var port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One)
                {
                    Handshake = Handshake.None
                };

                item.Port = port;

                if (port == null)
                {
                    Log.Error($"Could not instantiate port {portName} on this machine.");
                    return false;
                }

                port.ErrorReceived += this.PortOnErrorReceived;
                port.WriteTimeout = this.DeviceConfiguration.CommandTimeout;
                port.ReadTimeout = this.DeviceConfiguration.CommandTimeout;

                // https://docs.microsoft.com/en-us/previous-versions/dotnet/articles/aa457833(v=msdn.10)?redirectedfrom=MSDN#Anchor_4
                // ReSharper disable once InvertIf
                if (port.IsOpen)
                {
                    port.Close();
                    item.LastClosed = DateTime.UtcNow;
                }

                // ReSharper disable once InvertIf
                if ((DateTime.UtcNow - item.LastClosed).TotalMilliseconds > MaximumEthernetConnectTimeout)
                {
                    // Reached whenever more than 500 ms have passed since item.LastClosed.
                    Thread.Sleep(MaximumEthernetConnectTimeout);
                }

                // Open throws if the port cannot be opened; the exception leaves this method and
                // releases the lock.
                port.Open();
            }

            return true;
        }

        /// <summary>
        /// Handles null; closes only an open port, then clears Port and records LastClosed for
        /// OpenSerialPort's delay check.
        /// </summary>
        private void CloseSerialPort(SerialPortItem item)
        {
            if (item == null)
            {
                return;
            }

            lock (item.PortLock)
            {
                if (item.Port == null || item.Port.IsOpen == false)
                {
                    return;
                }

                item.Port.Close();
                item.Port = null;
                item.LastClosed = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Only logs the serial error type; the command in progress is not failed by it.
        /// </summary>
        private void PortOnErrorReceived(object sender, SerialErrorReceivedEventArgs serialErrorReceivedEventArgs)
        {
            Log.Error(
                $"Error on serial port for {Manufacturer} {Model} device: {serialErrorReceivedEventArgs.EventType}");
        }

        #endregion

        /// <summary>
        /// Exposes the device number used in command frames as the base DeviceId.
        /// </summary>
        public override int? DeviceId => this.MaestroDeviceId;

        /// <summary>
        /// Read when each command is constructed, so changing it affects only commands built
        /// afterwards.
        /// </summary>
        public byte MaestroDeviceId { get; set; } = 0x0;

        /// <summary>
        /// axis is ignored, since the moving-state query covers the whole device; a failed send
        /// reads as not moving.
        /// </summary>
        public virtual bool IsMoving(int axis)
        {
            var getMovingState = new MaestroCommandGetMovingState(this);
            return this.SendCommand(getMovingState) && getMovingState.IsMoving == true;
        }
        
        /// <summary>
        /// The error word is a bit field: one value per set bit, or NoError when none is set.
        /// </summary>
        private static IEnumerable<MaestroErrorsEnum> ErrorFlags(MaestroErrorsEnum errors)
        {
            // NoError is left out of the HasFlag test and matched only when errors equals it; a
            // word with two bits set returns the two matching members. Bits with no enum member
            // produce nothing.
            return Enum.GetValues(typeof(MaestroErrorsEnum)).Cast<MaestroErrorsEnum>()
                .Where(flag => flag == errors || flag != MaestroErrorsEnum.NoError && errors.HasFlag(flag));
        }

        /// <summary>
        /// Returns one message per error flag set (NoError's message when none is), or one message
        /// saying they could not be read.
        /// </summary>
        public List<string> GetHumanReadableErrorState()
        {
            var errMsgs = new List<string>();
            var getErrors = new MaestroCommandGetErrors(this);
            // A failed read gives a single generic message in place of the error list.
            if (!SendCommand(getErrors))
            {
                var err = $"Unable to retrieve errors from {Manufacturer} {Model} device, so " +
                          $"cannot determine if errors exist on the {Manufacturer} {Model}, id {this.BaseUniqueIdentifier}.  " +
                          $"Please contact Technical Support.";
                errMsgs.Add(err);
            }
            else
            {
                errMsgs.AddRange(ErrorFlags(getErrors.Error).Select(MaestroUtilities.HumanReadableErrorDetails));
            }

            return errMsgs;
        }

        /// <summary>
        /// Same read as GetHumanReadableErrorState with a different message mapping; each call
        /// sends its own query.
        /// </summary>
        public List<string> GetEngineeringErrorState()
        {
            var errMsgs = new List<string>();
            var getErrors = new MaestroCommandGetErrors(this);
            if (!SendCommand(getErrors))
            {
                var err = $"Unable to retrieve errors from {Manufacturer} {Model} device, so " +
                          $"cannot determine if errors exist on the {Manufacturer} {Model}, id {this.BaseUniqueIdentifier}.  " +
                          $"Please contact Technical Support.";
                errMsgs.Add(err);
            }
            else
            {
                errMsgs.AddRange(ErrorFlags(getErrors.Error).Select(MaestroUtilities.SpecificErrorDetails));
            }

            return errMsgs;
        }

        /// <summary>
        /// One logger for the class, named after MaestroBase and shared by all derived models.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
