using System;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using BioAssemblyBot.Core;

using log4net;

namespace BioAssemblyBot.Epson.Clients
{
    public class RemoteEthernetClient
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(RemoteEthernetClient));
        private readonly object _sync = new object();
        private readonly TimeSpan _connectRetryTime = TimeSpan.FromSeconds(1);
        private readonly TimeSpan _processTime = TimeSpan.FromMilliseconds(10);
        private readonly TimeSpan _maxLocalTime = TimeSpan.FromSeconds(10);
        private readonly TimeSpan _logErrorDelay = TimeSpan.FromMinutes(1);
        private readonly TimeSpan _pollTime = TimeSpan.FromSeconds(1);

        private readonly object _statusSync = new object();
        private DateTime _lastErrorLogged = DateTime.MinValue;
        private readonly byte[] _messageBuffer = new byte[1024];
        private readonly ResponseBuffer _responseBuffer = new ResponseBuffer();
        private readonly EpsonControllerStatus _controllerStatus = new EpsonControllerStatus();
        private readonly Regex _statusRegex = new Regex(@"(?i)(0|1),(0|1),(0|1),(0|1),(0|1),(0|1),(0|1),(0|1),(0|1),(0|1),(0|1),(\d+)", RegexOptions.Compiled);
        private readonly Regex _digitalInputRegex = new Regex(@"(?i)(?:sw\((\d+)\)\s=\s)((?:0|1))", RegexOptions.Compiled);
        private readonly Regex _digitalOutputRegex = new Regex(@"(?i)(?:sw\((\d+)\)\s=\s)(\d+)", RegexOptions.Compiled);
        private readonly Regex _portInputRegex = new Regex(@"(?i)([0-9A-Fa-f]+)", RegexOptions.Compiled);
        private readonly Regex _portOutputRegex = new Regex(@"(?i)([0-9A-Fa-f]+)", RegexOptions.Compiled);
        private readonly Regex _errorCodeRegex = new Regex(@".+\((-?\d+)\)");
        private readonly Regex _errorMessageRegex = new Regex(@"(?i)^(?:\d+)(.*)$", RegexOptions.Compiled | RegexOptions.Singleline);
        private readonly Regex _errorLineRegex = new Regex(@".*line:[\s\r\n]+([\r\n0-9]+)[\s\r\n]+code:[\s\r\n]+([0-9]+).*", RegexOptions.Compiled | RegexOptions.Singleline);
         
        private readonly IPEndPoint _ipEndPoint;

        private TcpClient _remoteClient;
        private NetworkStream _remoteStream;
        private bool _stop;

        private EventHandler<EventArgs> _connected;
        private EventHandler<EventArgs> _disconnected;
        private EventHandler<EventArgs> _failedToConnect;
        private EventHandler<EventArgs> _emergencyStopActivated;
        private EventHandler<EventArgs> _emergencyStopDeactivated;
        private EventHandler<EventArgs> _safeguardActivated;
        private EventHandler<EventArgs> _safeguardDeactivated;
        private EventHandler<EventArgs> _errorOccurred;
        private EventHandler<EventArgs> _errorCleared;
        private EventHandler _startedBackgroundTasks;

        private bool _remoteTpLicenseStarted = false;

        public RemoteEthernetClient(IPEndPoint ipEndPoint, string password)
        {
            _ipEndPoint = ipEndPoint ?? throw new ArgumentNullException(nameof(ipEndPoint));
            _stop = false;

            var thread = new Thread(Connect)
            {
                Name = "Epson-EBT"
            };

            thread.Start(password);
        }

        public EpsonControllerStatus Status
        {
            get
            {
                lock (_statusSync)
                {
                    var status = new EpsonControllerStatus();

                    status.SetTest(_controllerStatus.Test);
                    status.SetTeach(_controllerStatus.Teach);
                    status.SetAuto(_controllerStatus.Auto);
                    status.SetWarning(_controllerStatus.Warning);
                    status.SetSError(_controllerStatus.SError);
                    status.SetSafeguard(_controllerStatus.Safeguard);
                    status.SetEStop(_controllerStatus.EStop);
                    status.SetError(_controllerStatus.Error);
                    status.SetPaused(_controllerStatus.Paused);
                    status.SetRunning(_controllerStatus.Running);
                    status.SetReady(_controllerStatus.Ready);
                    status.SetErrorCode(_controllerStatus.ErrorCode);

                    return status;
                }
            }
        }

        public event EventHandler<EventArgs> Connected
        {
            add
            {
                EventHandler<EventArgs> handler;
                EventHandler<EventArgs> newHandler;

                do
                {
                    handler = _connected;
                    newHandler = (EventHandler<EventArgs>)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref _connected, newHandler, handler) != handler);
            }
            remove
            {
                EventHandler<EventArgs> handler;
                EventHandler<EventArgs> newHandler;

                do
                {
                    handler = _connected;
                    newHandler = (EventHandler<EventArgs>)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref _connected, newHandler, handler) != handler);
            }
        }

        public event EventHandler<EventArgs> Disconnected
        {
            add
            {
                EventHandler<EventArgs> handler;
                EventHandler<EventArgs> newHandler;

                do
                {
                    handler = _disconnected;
                    newHandler = (EventHandler<EventArgs>)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref _disconnected, newHandler, handler) != handler);
            }
            remove
            {
                EventHandler<EventArgs> handler;
                EventHandler<EventArgs> newHandler;

                do
                {
                    handler = _disconnected;
                    newHandler = (EventHandler<EventArgs>)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref _disconnected, newHandler, handler) != handler);
            }
        }

        public event EventHandler<EventArgs> FailedToConnect
        {
            add
            {
                EventHandler<EventArgs> handler;
                EventHandler<EventArgs> newHandler;

                do
                {
                    handler = _failedToConnect;
                    newHandler = (EventHandler<EventArgs>)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref _failedToConnect, newHandler, handler) != handler);
            }
            remove
            {
                EventHandler<EventArgs> handler;
                EventHandler<EventArgs> newHandler;

                do
                {
                    handler = _failedToConnect;
                    newHandler = (EventHandler<EventArgs>)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref _failedToConnect, newHandler, handler) != handler);
            }
        }

        public event EventHandler<EventArgs> EmergencyStopActivated
        {
            add
            {
                EventHandler<EventArgs> handler;
                EventHandler<EventArgs> newHandler;

                do
                {
                    handler = _emergencyStopActivated;
                    newHandler = (EventHandler<EventArgs>)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref _emergencyStopActivated, newHandler, handler) != handler);
            }
            remove
            {
                EventHandler<EventArgs> handler;
                EventHandler<EventArgs> newHandler;

                do
                {
                    handler = _emergencyStopActivated;
                    newHandler = (EventHandler<EventArgs>)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref _emergencyStopActivated, newHandler, handler) != handler);
            }
        }

        public event EventHandler<EventArgs> EmergencyStopDeactivated
        {
            add
            {
                EventHandler<EventArgs> handler;
                EventHandler<EventArgs> newHandler;

                do
                {
                    handler = _emergencyStopDeactivated;
                    newHandler = (EventHandler<EventArgs>)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref _emergencyStopDeactivated, newHandler, handler) != handler);
            }
            remove
            {
                EventHandler<EventArgs> handler;
                EventHandler<EventArgs> newHandler;

                do
                {
                    handler = _emergencyStopDeactivated;
                    newHandler = (EventHandler<EventArgs>)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref _emergencyStopDeactivated, newHandler, handler) != handler);
            }
        }

        public event EventHandler<EventArgs> SafeguardActivated
        {
            add
            {
                EventHandler<EventArgs> handler;
                EventHandler<EventArgs> newHandler;

                do
                {
                    handler = _safeguardActivated;
                    newHandler = (EventHandler<EventArgs>)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref _safeguardActivated, newHandler, handler) != handler);
            }
            remove
            {
                EventHandler<EventArgs> handler;
                EventHandler<EventArgs> newHandler;

                do
                {
                    handler = _safeguardActivated;
                    newHandler = (EventHandler<EventArgs>)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref _safeguardActivated, newHandler, handler) != handler);
            }
        }

        public event EventHandler<EventArgs> SafeguardDeactivated
        {
            add
            {
                EventHandler<EventArgs> handler;
                EventHandler<EventArgs> newHandler;

                do
                {
                    handler = _safeguardDeactivated;
                    newHandler = (EventHandler<EventArgs>)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref _safeguardDeactivated, newHandler, handler) != handler);
            }
            remove
            {
                EventHandler<EventArgs> handler;
                EventHandler<EventArgs> newHandler;

                do
                {
                    handler = _safeguardDeactivated;
                    newHandler = (EventHandler<EventArgs>)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref _safeguardDeactivated, newHandler, handler) != handler);
            }
        }

        public event EventHandler<EventArgs> ErrorOccurred
        {
            add
            {
                EventHandler<EventArgs> handler;
                EventHandler<EventArgs> newHandler;

                do
                {
                    handler = _errorOccurred;
                    newHandler = (EventHandler<EventArgs>)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref _errorOccurred, newHandler, handler) != handler);
            }
            remove
            {
                EventHandler<EventArgs> handler;
                EventHandler<EventArgs> newHandler;

                do
                {
                    handler = _errorOccurred;
                    newHandler = (EventHandler<EventArgs>)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref _errorOccurred, newHandler, handler) != handler);
            }
        }

        public event EventHandler<EventArgs> ErrorCleared
        {
            add
            {
                EventHandler<EventArgs> handler;
                EventHandler<EventArgs> newHandler;

                do
                {
                    handler = _errorCleared;
                    newHandler = (EventHandler<EventArgs>)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref _errorCleared, newHandler, handler) != handler);
            }
            remove
            {
                EventHandler<EventArgs> handler;
                EventHandler<EventArgs> newHandler;

                do
                {
                    handler = _errorCleared;
                    newHandler = (EventHandler<EventArgs>)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref _errorCleared, newHandler, handler) != handler);
            }
        }

        public event EventHandler StartedBackgroundTasks
        {
            add
            {
                EventHandler handler;
                EventHandler newHandler;

                do
                {
                    handler = _startedBackgroundTasks;
                    newHandler = (EventHandler)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref _startedBackgroundTasks, newHandler, handler) != handler);
            }
            remove
            {
                EventHandler handler;
                EventHandler newHandler;

                do
                {
                    handler = _startedBackgroundTasks;
                    newHandler = (EventHandler)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref _startedBackgroundTasks, newHandler, handler) != handler);
            }
        }

        public void Stop()
        {
            _stop = true;
        }

        private void Connect(object passwordObj)
        {
            _stop = false;

            try
            {
                while (!_stop)
                {
                    if (_remoteClient != null)
                    {
                        try
                        {
                            _remoteClient.Close();
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn("Closing remote client", ex);
                        }
                        finally
                        {
                            _remoteClient = null;
                        }
                    }

                    _remoteClient = Connect((string)passwordObj);

                    if (_remoteClient != null)
                    {
                        var firstConnect = true;

                        var stream = _remoteClient.GetStream();

                        // The status the events were last raised from; a change first seen by a
                        // later poll in the loop is still raised on the next pass.
                        var oldStatus = Status;

                        while (!_stop)
                        {

                            try
                            {
                                if (!GetStatus(stream))
                                {
                                    break;
                                }
                            }
                            catch (ObjectDisposedException)
                            {
                                // socket disposed, so quit
                                break;
                            }

                            var status = Status;

                            if (firstConnect)
                            {
                                if (status.Ready || status.Running)
                                {
                                    firstConnect = false;

                                    _connected?.Invoke(this, new EventArgs());
                                }
                            }

                            if (!oldStatus.Equals(status))
                            {
                                _logger.Info(status.ToString());
                            }

                            if (status.EStop)
                            {
                                try
                                {
                                    Reset(stream);
                                }
                                catch (Exception)
                                {
                                    _logger.Warn("E-Stopped:  Reset remote controller");
                                }
                            }

                            if (status.Safeguard)
                            {
                                try
                                {
                                    Reset(stream);
                                }
                                catch (Exception)
                                {
                                    _logger.Warn("E-Stopped:  Reset remote controller");
                                }
                            }

                            if (status.Paused)
                            {
                                try
                                {
                                    ClearError(stream);
                                    Reset(stream);
                                }
                                catch (Exception)
                                {
                                    _logger.Warn("Paused:  Stop program and reset");
                                }
                            }

                            if (oldStatus.Error != status.Error)
                            {
                                if (status.Error)
                                {
                                    _errorOccurred?.Invoke(this, new EventArgs());
                                }
                                else
                                {
                                    try
                                    {
                                        RunProgram(stream);
                                        _errorCleared?.Invoke(this, new EventArgs());
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.Warn("Clear error", ex);
                                    }
                                }
                            }

                            if (oldStatus.EStop != status.EStop)
                            {
                                if (status.EStop)
                                {
                                    _emergencyStopActivated?.Invoke(this, new EventArgs());
                                }
                                else
                                {
                                    try
                                    {
                                        RunProgram(stream);
                                        _emergencyStopDeactivated?.Invoke(this, new EventArgs());
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.Warn("Clear error", ex);
                                    }
                                }
                            }

                            if (oldStatus.Safeguard != status.Safeguard)
                            {
                                if (status.Safeguard)
                                {
                                    _safeguardActivated?.Invoke(this, new EventArgs());
                                }
                                else
                                {
                                    try
                                    {
                                        var start = DateTime.Now;

                                        do
                                        {
                                            try
                                            {
                                                StopProgram(stream);
                                            }
                                            catch (Exception ex)
                                            {
                                                _logger.Warn("Stop program", ex);
                                            }

                                            try
                                            {
                                                Reset(stream);
                                            }
                                            catch (Exception ex)
                                            {
                                                _logger.Warn("Reset program", ex);
                                            }

                                            GetStatus(_remoteStream);

                                            if (DateTime.Now.Subtract(start) > _maxLocalTime)
                                            {
                                                throw new TimeoutException("Unable to reset tasks");
                                            }

                                            if (Status.Paused)
                                            {
                                                Thread.Sleep(_processTime);
                                            }
                                        } while (!_stop && Status.Paused);

                                        RunProgram(stream);

                                        do
                                        {
                                            Thread.Sleep(_processTime);

                                            GetStatus(_remoteStream);
                                        } while (!_stop && Status.Ready && Status.Auto && !Status.Running && !Status.EStop && !Status.Safeguard);

                                        _safeguardDeactivated?.Invoke(this, EventArgs.Empty);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.Warn("Over-ride requested", ex);
                                    }
                                }
                            }

                            oldStatus = status;

                            try
                            {
                                if (!GetStatus(stream))
                                {
                                    break;
                                }
                            }
                            catch (ObjectDisposedException)
                            {
                                // socket disposed, so quit
                                break;
                            }

                            if (Status.Ready && Status.Auto && !Status.EStop && !Status.Safeguard)
                            {
                                if (!Status.Running || !_remoteTpLicenseStarted)
                                {
                                    try
                                    {
                                        RunProgram(_remoteStream);

                                        do
                                        {
                                            Thread.Sleep(_processTime);

                                            GetStatus(_remoteStream);
                                        } while (!_stop && Status.Ready && Status.Auto && !Status.Running && !Status.EStop && !Status.Safeguard);

                                        _safeguardDeactivated?.Invoke(this, EventArgs.Empty);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.Warn("Over-ride requested", ex);
                                    }
                                }
                            }

                            Thread.Sleep(_pollTime);
                        }

                        _disconnected?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
            catch (ThreadAbortException ex)
            {
                _logger.Warn("Thread aborted", ex);
            }
        }

        private void RunProgram(NetworkStream stream)
        {
            _remoteTpLicenseStarted = false;

            if (Status.Safeguard)
            {
                throw new RobotException("Safeguard is activated");
            }

            if (Status.EStop)
            {
                throw new RobotException("Emergency stop is activated");
            }

            if (!Status.Ready)
            {
                throw new RobotException("Controller is not ready");
            }

            if (!Status.Auto)
            {
                throw new RobotException("Controller is not in AUTO mode");
            }

            StopProgram(stream);
            Thread.Sleep(100);
            Reset(stream);

            _logger.Info("Run program");

            lock (_sync)
            {
                Send(stream, "1,xqt ebtsup");
                _responseBuffer.ReadFrom(stream);
                var line = _responseBuffer.GetLine();
                switch (line)
                {
                    case "ACCEPTED":
                        _remoteTpLicenseStarted = true;
                        try
                        {
                            _startedBackgroundTasks?.Invoke(this, EventArgs.Empty);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("Ethernet - can not start background tasks", ex);
                        }
                        break;
                    case "NOAPPLICATION":
                        throw new RobotException("Unable to run program '" + line + "' - EMBED resource does not exist");
                    default:
                        throw new RobotException("Unable to run program '" + line + "' - EMBED resource missing");
                }
            }
        }

        private void StopProgram(NetworkStream stream)
        {
            _logger.Info("Stop Program");

            lock (_sync)    // from class member variable Object _sync
            {
                _logger.Info("Send: END");
                Send(stream, "1,END");
                _responseBuffer.ReadFrom(stream);
                var line = _responseBuffer.GetLine();
                if (line != "ACCEPTED")
                {
                    throw new RobotException("Unable to stop program '" + line + "' - EMBED resource missing");
                }
                _logger.Info("Response: END = ");
            }
        }

        private TcpClient Connect(string remotePassword)
        {
            _logger.Info("Connect");

            TcpClient remoteClient = null;

            try
            {
                lock (_sync)    // from class member variable Object _sync
                {
                    _responseBuffer.Clear();

                    remoteClient = new TcpClient
                    {
                        SendTimeout = 1000,
                        ReceiveTimeout = 1000
                    };

                    remoteClient.Connect(_ipEndPoint);

                    _remoteStream = remoteClient.GetStream();

                    var msg = "$LOGIN " + remotePassword;

                    Send(_remoteStream, msg);

                    _responseBuffer.ReadFrom(_remoteStream);

                    var line = _responseBuffer.GetLine();

                    if (line != "ACCEPTED")
                    {
                        throw new RobotException("Unable to login - check remote password");
                    }
                }

                Reset(_remoteStream);

                var begin = DateTime.Now;

                do
                {
                    GetStatus(_remoteStream);

                    var end = DateTime.Now;

                    if (end.Subtract(begin) > _maxLocalTime)
                    {
                        throw new TimeoutException("Remote connect timeout.  Is the remote ESTOP connected?");
                    }

                    if (Status.SError)
                    {
                        throw new RobotException("Serious error - check the remote controller error log");
                    }

                    if (Status.Error)
                    {
                        _logger.Warn($"Remote connect: Controller has Error code {Status.ErrorCode}");
                        Reset(_remoteStream);
                    }
                }
                while (!_stop && Status.Error);

                // Here I want to know how long it took to connect
                var endTime = DateTime.Now;
                var ts = endTime.Subtract(begin).TotalSeconds;
                _logger.Debug($"Remote connect time {ts} seconds.");

                if (Status.EStop)
                {
                    _emergencyStopActivated?.Invoke(this, new EventArgs());
                }

                if (Status.Error)
                {
                    _errorOccurred?.Invoke(this, new EventArgs());
                }

                if (Status.Safeguard)
                {
                    _safeguardActivated?.Invoke(this, new EventArgs());
                }

                _lastErrorLogged = DateTime.MinValue;

                _logger.Info("Connected");

                return remoteClient;
            }
            catch (Exception ex)
            {
                var now = DateTime.Now;

                if (now.Subtract(_lastErrorLogged) >= _logErrorDelay)
                {
                    _logger.Warn("Connect failed: " + ex.Message, ex);
                    _lastErrorLogged = DateTime.Now;
                }

                _disconnected?.Invoke(this, EventArgs.Empty);
                _failedToConnect?.Invoke(this, EventArgs.Empty);

                try
                {
                    remoteClient?.Close();
                }
                catch (Exception ex2)
                {
                    _logger.Warn("Closing remote client", ex2);
                }

                Thread.Sleep(_connectRetryTime);

                return null;
            }
        }

        public void Reconnect()
        {
            _logger.Warn("Reconnect");

            _remoteClient.Dispose();
            _remoteClient = null;
        }

        public void Reset()
        {
            Reset(_remoteStream);
            var status = QueryMultiline(_remoteStream, "STAT/CTRL");
            _logger.Info("Reset returned status: " + status);
        }

        public string GetErrorMessage()
        {
            var status = Status;
            var msg = QueryMultiline(_remoteStream, $"ERROR_MESSAGE$({status.ErrorCode})");
            return _errorMessageRegex.Match(msg).Groups[1].Value;
        }

        private void Reset(NetworkStream stream)
        {
            lock (_sync)
            {
                Send(stream, "1,RESET");

                _responseBuffer.Clear();
                _responseBuffer.ReadFrom(stream);

                var line = _responseBuffer.GetLine();
                if (line != "ACCEPTED")
                {
                    throw new RobotException("Unable to reset the robot - '" + line + "'");
                }

                Thread.Sleep(1100);
            }
        }

        private void ClearError(NetworkStream stream)
        {
            lock (_sync)
            {
                Send(stream, "1,CLEAR_ERROR");

                _responseBuffer.Clear();
                _responseBuffer.ReadFrom(stream);

                var line = _responseBuffer.GetLine();
                if (line != "ACCEPTED")
                {
                    throw new RobotException("Unable to clear the error! - '" + line + "'");
                }

                Thread.Sleep(1100);
            }
        }

        private void Send(NetworkStream stream, string line)
        {
            if (line.Length > _messageBuffer.Length - 2)
            {
                throw new ArgumentException("Output line is too long - " + line);
            }

            var numBytes = System.Text.Encoding.ASCII.GetBytes(line, 0, line.Length, _messageBuffer, 0);

            _messageBuffer[numBytes + 0] = 0x0D;
            _messageBuffer[numBytes + 1] = 0x0A;

            stream.Write(_messageBuffer, 0, numBytes + 2);
        }

        public bool TryGetDigitalInput(int inputNumber, out bool state)
        {
            try
            {
                lock (_sync)    // from class member variable Object _sync
                {
                    if (_remoteStream == null)
                    {
                        state = false;
                        return false;
                    }

                    Send(_remoteStream, $"HSI{inputNumber}");
                    _responseBuffer.ReadFrom(_remoteStream);
                    var line = _responseBuffer.GetLine();

                    if (IsErrorReply(line))
                    {
                        _logger.Error($"Digital input(\"{inputNumber}\") - {GetErrorDescription(line)}");

                        state = false;
                        return false;
                    }

                    var match = _portInputRegex.Match(line);
                    state = match.Groups[1].Value == "1";

                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Digital input(\"{inputNumber}\") - {ex.Message}", ex);
                state = false;
                return false;
            }
        }

        public bool TryGetDigitalOutput(int outputNumber, out bool state)
        {
            try
            {
                lock (_sync)    // from class member variable Object _sync
                {
                    if (_remoteStream == null)
                    {
                        state = false;
                        return false;
                    }

                    var line = QueryMultiline(_remoteStream, $"HSO{outputNumber}");

                    if (IsErrorReply(line))
                    {
                        _logger.Error(
                            $"Get digital output({outputNumber}) - {GetErrorDescription(line)}");

                        state = false;
                        return false;
                    }

                    var match = _digitalOutputRegex.Match(line);
                    state = match.Groups[2].Value == "1";

                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Digital input(\"{outputNumber}\") - {ex.Message}", ex);
                state = false;
                return false;
            }
        }

        public bool TryGetDigitalInputs(int portNumber, out int state)
        {
            var cmd = $"HIN{portNumber}";

            try
            {
                lock (_sync)    // from class member variable Object _sync
                {
                    if (_remoteStream == null)
                    {
                        state = 0;
                        return false;
                    }

                    Send(_remoteStream, cmd);
                    _responseBuffer.ReadFrom(_remoteStream);
                    var line = _responseBuffer.GetLine();

                    if (IsErrorReply(line))
                    {
                        _logger.Error($"Get digital input (\"{portNumber}\") - {GetErrorDescription(line)}");

                        state = 0;
                        return false;
                    }

                    var value = _portOutputRegex.Match(line).Groups[1].Value;

                    if (string.IsNullOrEmpty(value))
                    {
                        state = 0;
                        return true;
                    }

                    state = int.Parse(value, System.Globalization.NumberStyles.HexNumber);

                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Get digital inputs({portNumber}) - {cmd} failed with error - {ex.Message}", ex);
                state = 0;
                return false;
            }
        }

        public bool TryGetDigitalOutputs(int portNumber, out int state)
        {
            var rio = string.Empty;
            var cmd = $"HOUTW{portNumber}";

            try
            {
                lock (_sync)    // from class member variable Object _sync
                {
                    if (_remoteStream == null)
                    {
                        state = 0;
                        return false;
                    }

                    rio = QueryMultiline(_remoteStream, cmd);

                    if (IsErrorReply(rio))
                    {
                        _logger.Error(
                            $"Get digital outputs ({portNumber}) - {GetErrorDescription(rio)}");

                        state = 0;
                        return false;
                    }

                    var data = _digitalOutputRegex.Match(rio).Groups[2].Value;

                    state = int.Parse(data);

                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Get digital outputs({portNumber}) - {cmd} failed with error - {ex.Message}", ex);
                state = 0;
                return false;
            }
        }

        public void SetDigitalOutput(int outputNumber, bool state)
        {
            lock (_sync)    // from class member variable Object _sync
            {
                Send(_remoteStream, $"OFF{outputNumber}={(state ? 1 : 0)}");

                _responseBuffer.ReadFrom(_remoteStream);
                var line = _responseBuffer.GetLine();

                if (line != "ACCEPTED")
                {
                    if (IsErrorReply(line))
                    {
                        var msg = GetErrorDescription(line);
                        throw new RobotException($"Set digital output failed with error - {msg}");
                    }

                    throw new RobotException("Set digital output failed");
                }
            }
        }

        public async Task SetDigitalOutputRetryAsync(int outputNumber, bool state)
        {
            var startTime = DateTime.UtcNow;
            var acceptedByController = false;

            while ((DateTime.UtcNow - startTime).TotalMilliseconds < 7500)
            {
                lock (_sync)    // from class member variable Object _sync
                {
                    Send(_remoteStream, $"OFF{outputNumber}={(state ? 1 : 0)}");

                    _responseBuffer.ReadFrom(_remoteStream);
                    var line = _responseBuffer.GetLine();

                    if (line == "ACCEPTED")
                    {
                        acceptedByController = true;
                        break;
                    }

                    if (IsErrorReply(line))
                    {
                        var msg = GetErrorDescription(line);
                        _logger.Error($"Set digital output failed with error - {msg}");
                    }
                    else
                    {
                        _logger.Error($"Did not receive expected controller response. Actual response - { line}");
                    }
                }

                if (acceptedByController)
                {
                    break;
                }

                await Task.Delay(500);
            }

            if (!acceptedByController)
            {
                throw new TimeoutException("Set digital output timeout");
            }
        }

        internal string QueryMultiline(string cmd)
        {
            lock (_sync)
            {
                Send(_remoteStream, $"1,$CMD/{cmd}$/END");
                _responseBuffer.ReadFrom(_remoteStream);
                var msg = _responseBuffer.GetLine();

                while (true)
                {
                    var line = _responseBuffer.GetLine();

                    if (string.IsNullOrWhiteSpace(line))
                    {
                        break;
                    }

                    msg += line;
                }

                return msg;
            }
        }

        internal string QueryMultiline(NetworkStream stream, string cmd)
        {
            lock (_sync)
            {
                Send(stream, $"1,$CMD/{cmd}$/END");
                _responseBuffer.ReadFrom(stream);
                var msg = _responseBuffer.GetLine();

                while (true)
                {
                    var line = _responseBuffer.GetLine();

                    if (string.IsNullOrWhiteSpace(line))
                    {
                        break;
                    }

                    msg += line;
                }

                return msg;
            }
        }

        internal bool IsErrorReply(string line)
        {
            return line.StartsWith("$ERR,");
        }

        internal string DescribeErrorCode(int errorNumber)
        {
            switch (errorNumber)
            {
                case 10:
                    return "Communication error - unable to get return data";
                case 11:
                    return "Communication error - unable to get return data";
                case 12:
                    return "Communication error - aborted process (check Robot Light)";
                case 13:
                    return "Communication error - advanced mode not supported";
                case 14:
                    return "Operation disallowed while task is running (check Robot Light)";
                case 15:
                    return "System error";
                case 19:
                    return "USB keyboard not accepted";
                case 20:
                    return "Process cannot be executed, because mouse or keyboard is operating (check Robot Light)";
                case 21:
                    return "Communication error - unable to get return data";
                case 98:
                    return "System configuration error";
                case 99:
                    return "Header Body Error";
                default:
                    return "Undocumented error";
            }
        }

        internal string GetErrorDescription(string line)
        {
            var match = _errorLineRegex.Match(line);

            if (!match.Success)
            {
                throw new ArgumentException("Format not recognized in parameter line - " + line);
            }

            var errorCode = int.Parse(match.Groups[2].Value);

            return DescribeErrorCode(errorCode);
        }

        private bool GetStatus(NetworkStream stream)
        {
            string line;
            Match match;

            try
            {
                lock (_sync)
                {
                    Send(stream, "1,$STAT/CTRL$/END");
                    _responseBuffer.ReadFrom(stream);
                    line = _responseBuffer.GetLine();
                }

                match = _statusRegex.Match(line);

                if (match.Success)
                {
                    try
                    {
                        lock (_statusSync)
                        {
                            _controllerStatus.SetTest(match.Groups[1].Value == "1");
                            _controllerStatus.SetTeach(match.Groups[2].Value == "1");
                            _controllerStatus.SetAuto(match.Groups[3].Value == "1");
                            _controllerStatus.SetWarning(match.Groups[4].Value == "1");
                            _controllerStatus.SetSError(match.Groups[5].Value == "1");
                            _controllerStatus.SetSafeguard(match.Groups[6].Value == "1");
                            _controllerStatus.SetEStop(match.Groups[7].Value == "1");
                            _controllerStatus.SetError(match.Groups[8].Value == "1");
                            _controllerStatus.SetPaused(match.Groups[9].Value == "1");
                            _controllerStatus.SetRunning(match.Groups[10].Value == "1");
                            _controllerStatus.SetReady(match.Groups[11].Value == "1");
                            _controllerStatus.SetErrorCode(int.Parse(match.Groups[12].Value));
                        }

                        return true;
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn("Get status - " + line, ex);
                        return false;
                    }
                }

                _logger.Warn("Get status - " + line);
                return false;
            }
            catch (ObjectDisposedException ex)
            {
                _logger.Warn("Get status - " + ex.Message, ex);
                throw;
            }
            catch (Exception ex)
            {
                _logger.Warn("Get status", ex);
                return false;
            }
        }
    }
}
