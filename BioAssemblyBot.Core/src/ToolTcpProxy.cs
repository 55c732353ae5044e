/*
 * Forwards bytes between one network client and a tool endpoint, which is either a TCP host and
 * port or a serial port, for whichever configured tool is mounted. The constructor validates the
 * calibration, subscribes to tool-change events and starts the first session. Each tool change
 * calls StartProxy, which stops the previous session under _sync and launches RunProxyAsync with a
 * fresh cancellation source. RunProxyAsync finds the mounted tool's listen port, accepts a client,
 * opens the upstream side and runs two copy pumps until one ends, then cleans up and repeats.
 * StopProxy and the loop share the listener, client and upstream fields, and StopProxy disposes
 * them to break pending I/O.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Microcontroller;
using BioAssemblyBot.Core.Physical;
using log4net;

namespace BioAssemblyBot.Core
{
    /// <summary>
    /// A TCP proxy forwarding traffic between a network client and the current tool's TCP or serial port.
    /// </summary>
    public class ToolTcpProxy
    {
        /// <summary>
        /// Supplies the enable flag, the source type, the upstream host, the upstream port (a TCP
        /// port number or a serial port name, depending on SourceType) and the per-tool listen
        /// ports.
        /// </summary>
        private readonly ToolTcpProxyCalibration _calibration;

        private readonly BioAssemblyBot.Core.Physical.IPhysicalProvider _physical;

        /// <summary>
        /// Outer token linked into every session; the public constructor passes
        /// CancellationToken.None, so sessions end only through _proxyCts.
        /// </summary>
        private readonly CancellationToken _token;

        private readonly ILog _log = LogManager.GetLogger(typeof(ToolTcpProxy));

        private readonly object _sync = new object();

        /// <summary>
        /// Starts signalled, is reset when a proxy loop begins and is set again when RunProxyAsync
        /// completes; StopProxy waits on it.
        /// </summary>
        private readonly ManualResetEvent _proxyStopped = new ManualResetEvent(initialState: true);

        /// <summary>
        /// Cancelled by StopProxy to end the current session; null when no session exists.
        /// </summary>
        private CancellationTokenSource _proxyCts;

        private Thread _proxyThread;

        private TcpListener _listener;

        private TcpClient _client;

        /// <summary>
        /// Upstream TCP connection, used only when SourceType is Tcp; _serialPort is the serial
        /// counterpart.
        /// </summary>
        private TcpClient _proxiedClient;

        private SerialPort _serialPort;

        /// <summary>
        /// Leaves every dependency null and starts nothing.
        /// </summary>
        public ToolTcpProxy()
        {
        }

        public ToolTcpProxy(ToolTcpProxyCalibration calibration, Microcontroller.IMicrocontroller mcu, IPhysicalProvider physical) : this(calibration, mcu, physical, CancellationToken.None)
        {
        }

        private ToolTcpProxy(ToolTcpProxyCalibration calibration, Microcontroller.IMicrocontroller mcu, IPhysicalProvider physical, CancellationToken token)
        {
            _calibration = calibration;
            _physical = physical;
            _token = token;

            // A null calibration throws, but the checks that follow only log and return, leaving
            // an object with no event subscription and no running session.
            if (_calibration == null)
            {
                throw new ArgumentNullException("calibration is null");
            }

            if (!_calibration.IsEnabled)
            {
                _log.Info("Tool proxy is not enabled.");
                return;
            }
            
            if (_calibration.SourceType == ToolProxySourceType.Unknown)
            {
                _log.Error($"{nameof(calibration.SourceType)} should not be {ToolProxySourceType.Unknown}. " +
                                $"If transport is disabled, you should not construct this class.  {calibration.SourceType}");
                return;
            }
            
            // Only TCP sources require ProxiedPort to parse as an integer, because for serial
            // sources it is a port name; RunProxyAsync parses it again.
            if ((_calibration.SourceType == ToolProxySourceType.Tcp) && (!int.TryParse(calibration.ProxiedPort, out _)))
            {
                _log.Error($"Network proxy port number is not valid {calibration.ProxiedPort} when using source type of {ToolProxySourceType.Tcp}.");
                return;
            }

            // mcu is checked here but never stored.
            if (mcu == null)
            {
                throw new ArgumentNullException($"{nameof(mcu)} is null");
            }
            if (physical == null)
            {
                throw new ArgumentNullException($"{nameof(physical)} is null");
            }
            
            _physical.RobotToolChanged += OnRobotToolChanged;
            // There's a race condition if the tool was set or changed before we subscribed.
            StartProxy();
        }

        /// <summary>
        /// Run when the robot tool changes.  If the new tool fits the configuration, then start proxying it.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnRobotToolChanged(object sender, RobotToolIdentifiedEventArgs e)
        {
            // Any tool change tears down the current session, even a change to an unconfigured
            // tool; RunProxyAsync then returns at once if no configuration matches.
            if (_token.IsCancellationRequested)
            {
                return;
            }
            StartProxy();
        }

        private void StartProxy()
        {
            lock (_sync)
            {
                // Monitor locks are re-entrant, so this nested call takes _sync again without
                // blocking, then waits for the previous loop to signal _proxyStopped.
                StopProxy();
                _proxyCts = new CancellationTokenSource();
                var proxyToken = _proxyCts.Token;
                // The delegate is async, so the thread itself exits at the first await and the
                // rest runs on continuations; _proxyStopped, not the thread, marks when the loop
                // has finished.
                _proxyThread = new Thread(async delegate ()
                {
                    // Cancels when either the outer token or this session's source is cancelled.
                    using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_token, proxyToken))
                    {
                        try
                        {
                            _proxyStopped.Reset();
                            await RunProxyAsync(linkedCts.Token);
                        }
                        finally
                        {
                            _proxyStopped.Set();
                        }
                    }
                })
                {
                    Name = "XAlanRefdgCoU"
                };
                _proxyThread.Start();
            }
        }

        private void StopProxy()
        {
            lock (_sync)
            {
                try
                {
                    if (_proxyCts != null)
                    {
                        // Disposing the client, listener, upstream socket and port after
                        // cancelling makes any accept or read blocked on them fail, so the loop
                        // reaches its cancellation check.
                        _proxyCts.Cancel();
                        _client?.Dispose();
                        _client = null;
                        try
                        {
                            _listener?.Server.Close();
                        }
                        catch (Exception ex)
                        {
                            _log.Error("XAlanSApdT " + ex.Message, ex);
                        }
                        try
                        {
                            _listener?.Stop();
                        }
                        catch (Exception ex)
                        {
                            _log.Error("XAlanhdXFh", ex);
                        }
                        _listener = null;
                        _proxiedClient?.Dispose();
                        _proxiedClient = null;
                        _serialPort?.Dispose();
                        _serialPort = null;

                        // Gives the loop's own cleanup, which also sleeps 500 ms, time to run
                        // before waiting up to 30000 ms for _proxyStopped.
                        Thread.Sleep(500);

                        if (!_proxyStopped.WaitOne(30000))
                        {
                            // Caught just below and only logged, so a stuck loop does not stop
                            // StartProxy from launching a new one.
                            throw new TimeoutException($"Timed out after {30000} ms.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("XAlanwsulm", ex);
                }
                finally
                {
                    // Runs even after a failure or timeout, so the next StartProxy sees no
                    // previous session.
                    _proxyCts?.Dispose();
                    _proxyCts = null;
                    _proxyThread = null;
                }
            }
        }

        private async Task RunProxyAsync(CancellationToken token)
        {
            // Each pass serves one client connection; when the client closes normally, the loop
            // comes back and accepts another client on the same port.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Reads the mounted tool again on every pass; with no tool the loop returns,
                    // which sets _proxyStopped and leaves nothing running until the next tool
                    // change.
                    var tool = _physical.Robot.CurrentTool(true);
                    if (tool == null)
                    {
                        _log.Info("XAlanTmCbu");
                        return;
                    }

                    var proxyTool = _calibration.ProxiedTools.FirstOrDefault((BioAssemblyBot.Core.Calibration.TcpProxyTool t) => t.ToolType == tool.ToolType);
                    if (proxyTool == null)
                    {
                        _log.Info($"Tool change to {tool.ToolType} does does not have a proxy configuration.");
                        return;
                    }
                    var listenPort = proxyTool.ListenPort;

                    try
                    {
                        // Closes any listener left from an earlier pass before the same port is
                        // bound again.
                        _listener?.Server.Close();
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"{"XAlanyTQ0z"} {ex.Message}", ex);
                    }

                    try
                    {
                        _listener?.Stop();
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"{"XAlanbLpIy"}", ex);
                    }

                    _log.Info($"Starting proxy for {tool.ToolType} tool on port {listenPort}.");
                    var listener = new TcpListener(IPAddress.Any, listenPort);
                    _listener = listener;
                    listener.Start();
                    // The registration stops the listener on cancellation so the pending accept
                    // fails; the token given to Task.Run only prevents the task from starting.
                    using (token.Register(() => listener.Stop()))
                    {
                        _client = await Task.Run(() => listener.AcceptTcpClientAsync(), token);
                    }
                    _log.Info($"{"XAlanIiaLQ"}{_client.Client.RemoteEndPoint}");

                    if (_calibration.SourceType == ToolProxySourceType.Tcp)
                    {
                        _log.Info($"Proxing from {_calibration.ProxiedHost} at tcp port {_calibration.ProxiedPort}.");
                        _proxiedClient = new TcpClient();
                        var proxiedPort = int.Parse(_calibration.ProxiedPort);
                        await Task.Run(() => _proxiedClient.ConnectAsync(_calibration.ProxiedHost, proxiedPort), token);
                    }
                    else
                    {
                        _log.Info($"Creating comm port for serial port {_calibration.ProxiedPort}.");
                        _serialPort = new SerialPort(_calibration.ProxiedPort)
                        {
                            DtrEnable = true,
                            BaudRate = 9600,
                            Parity = Parity.None,
                            DataBits = 8,
                            StopBits = StopBits.One
                        };
                        await Task.Run(delegate
                        {
                            _serialPort.Open();
                        }, token);
                    }

                    _log.Info($"XAlanXOa9E");
                    var clientStream = _client.GetStream();
                    // Each direction has its own buffer because both pumps run at once; each write
                    // forwards exactly the count read, so a 100-byte read sends 100 bytes and then
                    // flushes.
                    var clientBuffer = new byte[4095];
                    var proxiedStream = ((_calibration.SourceType == ToolProxySourceType.Tcp) ? _proxiedClient.GetStream() : _serialPort.BaseStream);
                    var proxiedBuffer = new byte[4095];

                    var toClient = Task.Run(async delegate
                    {
                        try
                        {
                            do
                            {
                                // A zero-length read from upstream is treated as an error: the
                                // pump throws and returns the exception, and the outer loop logs
                                // it and waits 1 s before retrying.
                                var read = await proxiedStream.ReadAsync(proxiedBuffer, 0, proxiedBuffer.Length, token);
                                if (read > 0)
                                {
                                    await clientStream.WriteAsync(proxiedBuffer, 0, read, token);
                                    await clientStream.FlushAsync(token);
                                    continue;
                                }
                                throw new Exception("XAlanqjYAW");
                            }
                            while (!token.IsCancellationRequested);
                            return (Exception)null;
                        }
                        catch (Exception ex)
                        {
                            return ex;
                        }
                    }, token);
                    var toProxied = Task.Run(async delegate
                    {
                        try
                        {
                            do
                            {
                                // A zero-length read means the client closed its side; the pump
                                // returns null, which the loop treats as a normal end before
                                // accepting the next client.
                                var read = await clientStream.ReadAsync(clientBuffer, 0, clientBuffer.Length, token);
                                if (read > 0)
                                {
                                    await proxiedStream.WriteAsync(clientBuffer, 0, read, token);
                                    await proxiedStream.FlushAsync(token);
                                    continue;
                                }
                                break;
                            }
                            while (!token.IsCancellationRequested);
                            return (Exception)null;
                        }
                        catch (Exception ex)
                        {
                            return ex;
                        }
                    }, token);
                    // The session ends when either direction finishes, and the other pump runs
                    // until the cleanup below disposes its streams. Both pumps catch every
                    // exception, so Result does not throw here.
                    var finished = await Task.WhenAny(toProxied, toClient);
                    if (!token.IsCancellationRequested)
                    {
                        if (finished.Result != null)
                        {
                            throw finished.Result;
                        }

                        _log.Info($"XAlan1SXSV");
                        continue;
                    }
                    break;
                }
                catch (OperationCanceledException)
                {
                    _log.Info($"XAlanSjaBb");
                    break;
                }
                catch (Exception ex)
                {
                    _log.Error($"XAlandYj7Y", ex);
                    // If the failure came from cancellation, for example the listener being
                    // stopped by the token registration, no delay is taken and the while condition
                    // ends the loop.
                    if (!token.IsCancellationRequested)
                    {
                        try
                        {
                            // Cancellation during this wait is swallowed, and the loop condition
                            // then exits.
                            await Task.Delay(1000, token);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }
                }
                finally
                {
                    // Runs after every pass, including normal client disconnects, and releases
                    // both sides and the listener before the next bind; the 500 ms pause comes
                    // before the next attempt or the loop's exit.
                    _client?.Dispose();
                    _proxiedClient?.Dispose();
                    _serialPort?.Dispose();
                    try
                    {
                        _listener?.Server.Close();
                    }
                    catch (Exception ex)
                    {
                        _log.Error("XAlanovQyY " + ex.Message, ex);
                    }
                    try
                    {
                        _listener?.Stop();
                    }
                    catch (Exception ex)
                    {
                        _log.Error("XAlanP8UbP", ex);
                    }
                    Thread.Sleep(500);
                }
            }
        }
    }
}
