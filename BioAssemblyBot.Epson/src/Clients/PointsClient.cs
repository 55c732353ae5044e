/*
 * Keeps a TCP connection to a points service alive on a background thread and uses it to ask the
 * service to build a curve file from a list of points. The constructor starts the connection
 * thread. That thread opens a connection, reads the greeting to learn whether early retract is
 * supported, then polls until the link drops and reconnects. CreateCurveFile shares the stream
 * with that thread under one lock. It writes a request as CR LF-terminated lines and checks the
 * single reply against the expected file name and point range. Stop ends the loop and closes the
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BioAssemblyBot.Core;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Epson.SpelPoints;
using log4net;

namespace BioAssemblyBot.Epson.Clients
{
    /// <summary>
    /// Client object for the sendpoints.exe, which will translate coordinate points into
    /// an .xy file for the robot to use as a path.
    /// </summary>
    public class PointsClient
    {
        /// <summary>
        /// Guards _tcpClient and _stream so the connection thread cannot replace them while
        /// CreateCurveFile is writing a request or reading its reply.
        /// </summary>
        private readonly object _lock = new object();

        private readonly ILog _log = LogManager.GetLogger(typeof(SpelClient));

        /// <summary>
        /// Pause after a failed connection attempt before the connection thread tries again.
        /// </summary>
        private readonly TimeSpan _connectmentTime = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Minimum gap between logged connection failures, so a service that stays down gives one
        /// warning per minute rather than one per retry.
        /// </summary>
        private readonly TimeSpan _failedConnnectionLatency = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Interval at which the connection thread polls Connected once a connection is open.
        /// </summary>
        private readonly TimeSpan _disconnectedDelay = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Client for communication to the sendpoints.exe component.
        /// </summary>
        private TcpClient _tcpClient;

        /// <summary>
        /// Client data stream.
        /// </summary>
        private NetworkStream _stream;

        /// <summary>
        /// Time of the last logged failure; DateTime.MinValue means the next failure is logged at
        /// once.
        /// </summary>
        private DateTime _lastConnectionAttempt = DateTime.MinValue;

        /// <summary>
        /// Holds one outgoing line plus its two-byte CR LF terminator, which limits a message to
        /// 1022 characters.
        /// </summary>
        private readonly byte[] _writeBuffer = new byte[1024];

        /// <summary>
        /// Shared by the greeting read in OpenConnection and by ReceiveResponse; a reply must fit
        /// in fewer than 2048 bytes.
        /// </summary>
        private readonly byte[] _receiveBuffer = new byte[1024 * 2];

        private readonly IPEndPoint _ipEndPoint;

        /// <summary>
        /// Matches the success reply, capturing the file name without its .xy extension and the
        /// first and last point ids, each a positive integer with no leading zero.
        /// </summary>
        private readonly Regex _curveFileResponseRegex =
            new Regex(@"^CURVE file (.*)\.xy created \(Point Ids ([1-9]\d*) to ([1-9]\d*)\)", RegexOptions.Compiled);

        private bool _isRunning;

        private readonly Thread _connectionThread;

        /// <summary>
        /// Set from the greeting on each connect and read by CreateCurveFile to decide whether the
        /// early retract line may be sent.
        /// </summary>
        private PointsServiceVersion _sendPointsVersion;

        public PointsClient(IPEndPoint ipEndPoint)
        {
            _ipEndPoint = ipEndPoint ?? throw new ArgumentNullException(nameof(ipEndPoint));

            _isRunning = true;
            _connectionThread = new Thread(ConnectionThreadFunc) { Name = "connectionThread" };
            _connectionThread.Start();
        }

        public void Stop()
        {
            _isRunning = false;
            try
            {
                _tcpClient?.Close();
            }
            catch (Exception e)
            {
                _log.Warn("Error terminating SPEL client.", e);
            }

            // With these cleared, a later CreateCurveFile throws a RobotException before touching
            // the stream.
            _tcpClient = null;
            _stream = null;
            
            try
            {
                _connectionThread.Abort();
            }
            catch (Exception ex)
            { 
                _log.Warn("Something bad happened trying to kill the thread", ex);
            }
        }

        /// <summary>
        /// Maintains connection to PointsServer. This only reads, checks for disconnections, and reconnects.
        /// Writing is done within the methods for communicating with the server.
        /// </summary>
        private void ConnectionThreadFunc()
        {
            _isRunning = true;
            try
            {
                while (_isRunning)
                {
                    lock (_lock)
                    {
                        // The fields are cleared before connecting, so CreateCurveFile, which
                        // checks them for null, refuses to run while no connection is open.
                        _stream = null;
                        _tcpClient = null;
                        _tcpClient = OpenConnection();
                        if (_tcpClient == null)
                        {
                            // OpenConnection has already slept after a failure, so going straight
                            // to the next attempt does not spin.
                            continue;
                        }

                        _stream = _tcpClient.GetStream();
                    }

                    // Connected reflects the socket state as of the last I/O operation, so a drop
                    // is seen after a read or write fails; the outer loop then reconnects.
                    while (_isRunning && _tcpClient.Connected)
                    {
                        Thread.Sleep(_disconnectedDelay);
                    }
                }
            }
            catch (ThreadAbortException)
            {
                _log.Warn("SpelClient was interrupted.");
            }
        }

        /// <summary>
        /// Creates a TCP client and connects to the Points client/server.
        /// </summary>
        /// <returns></returns>
        private TcpClient OpenConnection()
        {
            try
            {
                var client = new TcpClient
                {
                    SendTimeout = 1000,
                    ReceiveTimeout = 1000
                };

                client.Connect(_ipEndPoint);

                // The greeting is read right after connecting and tells which protocol version is
                // spoken. If no greeting arrives within the one-second receive timeout, the read
                // throws and the attempt counts as failed. A zero-byte read leaves the version
                // from the previous connection unchanged.
                int bytesReceived = client.GetStream().Read(_receiveBuffer, 0, _receiveBuffer.Length);
                if (bytesReceived > 0)
                {
                    string response = Encoding.ASCII.GetString(_receiveBuffer, 0, bytesReceived);
                    // A greeting containing >>curve means the service accepts the early retract
                    // line; any other greeting selects Version1.
                    if (response.Contains(">>curve"))
                    {
                        _sendPointsVersion = PointsServiceVersion.Version1_1;
                        _log.Info("Curve supports channel encoding!");
                    }
                    else
                    {
                        _sendPointsVersion = PointsServiceVersion.Version1;
                        _log.Info("Curve does not support channel encoding.");
                    }
                }

                // A success resets the log throttle so the next failure is reported immediately.
                _lastConnectionAttempt = DateTime.MinValue;

                return client;
            }
            catch (ThreadAbortException)
            {
                _log.Warn("SpelClient was interrupted.");
                return null;
            }
            catch (Exception e)
            {
                // With _lastConnectionAttempt at MinValue the difference is huge, so the first
                // failure after a success is logged. Later failures are logged only once a minute
                // has passed.
                if (DateTime.Now.Subtract(_lastConnectionAttempt) >= _failedConnnectionLatency)
                {
                    _log.Warn("Failed to connect to curve client/server.", e);
                    _lastConnectionAttempt = DateTime.Now;
                }

                Thread.Sleep(_connectmentTime);
                return null;
            }
        }

        /// <summary>
        /// Creates a .XY file for the given points for the robot to use in a pick/place path.
        /// </summary>
        /// <param name="filename">The name of the file to create.</param>
        /// <param name="points">Points for the path.</param>
        /// <param name="earlyRetractPointIndex">Optional field to provide early retract. The index is for list the points array.</param>
        /// <param name="channels">Optional field to provide early retract. The channels to control early retract.</param>
        public void CreateCurveFile(string filename, ISpelPoint[] points, int? earlyRetractPointIndex = null,
            IEnumerable<OutputDigitalChannel> channels = null)
        {
            // Fails fast when the connection thread has no open connection.
            if (_stream == null || _tcpClient == null)
            {
                throw new RobotException("SpelClient is not initialized or has no current connection for file: " + filename);
            }

            string response;
            lock (_lock)
            {
                // Flush receive buffer.
                if (_stream.DataAvailable)
                {
                    // Leftover data is read and discarded so that the reply read at the end
                    // belongs to this request.
                    ReceiveResponse(_stream);
                }

                // The request goes in this order: file name, the optional early retract line, the
                // point count, then one line per point. The service replies once, after the last
                // point.
                SendMessage(_stream, filename);
                if (earlyRetractPointIndex != null)
                {
                    // The line is sent only when the greeting reported Version1_1; otherwise the
                    // retract is dropped with a warning and the curve is still built.
                    if ((_sendPointsVersion & PointsServiceVersion.Version1_1) == PointsServiceVersion.Version1_1)
                    {
                        var bitMaskString = string.Join(",", channels.Select(c => c.ToString()));
                        // Example: index 4 with two channels yields >>curve=4,2,bitmask followed
                        // by each channel's ToString text, joined by commas.
                        SendMessage(_stream, $">>curve={earlyRetractPointIndex},{channels.Count()},bitmask {bitMaskString}");
                    }
                    else
                    {
                        _log.Warn($"Not setting early retract because this doesn't support it, version is {_sendPointsVersion}.");
                    }
                }
                SendMessage(_stream, points.Length.ToString());

                foreach (var point in points)
                {
                    SendMessage(_stream, point.ToCurveExpression());
                }

                // Read inside the lock so the connection thread cannot replace the stream between
                // request and reply.
                response = ReceiveResponse(_stream);
            }

            var match = _curveFileResponseRegex.Match(response);

            if (match.Success)
            {
                // The captured name excludes .xy, so it must equal the name passed in exactly.
                if (match.Groups[1].Value != filename)
                {
                    throw new RobotException("Wrong curve filename generated from curve client, got: " + response);
                }

                // The generated curve must number its points from 300.
                if (int.Parse(match.Groups[2].Value) != 300)
                {
                    throw new RobotException(
                        "300 should be the first point of the generated curve, got: " + response);
                }

                int last = int.Parse(match.Groups[3].Value);
                // Example: 5 points must give ids 300 to 304.
                int expected = 300 + points.Length - 1;
                if (last != expected)
                {
                    throw new RobotException($"Last point should be {expected}. Got: {response}");
                }
            }
            else
            {
                throw new RobotException("Could not create curve from client. Response: " + response);
            }
        }

        private void SendMessage(NetworkStream stream, string message)
        {
            // ASCII encodes one byte per character, so this check leaves room for the CR LF
            // terminator.
            if (message.Length > _writeBuffer.Length - 2)
            {
                throw new ArgumentException("Message is too long: " + message);
            }

            int count = Encoding.ASCII.GetBytes(message, 0, message.Length, _writeBuffer, 0);
            // Example: message abc fills bytes 0 to 2, then 0x0d and 0x0a go at 3 and 4, and five
            // bytes are written.
            _writeBuffer[count] = 0x0d;
            _writeBuffer[count + 1] = 0x0a;

            stream.Write(_writeBuffer, 0, count + 2);
        }

        private string ReceiveResponse(NetworkStream stream)
        {
            int bytesRead;
            int index = 0;
            int remaining = _receiveBuffer.Length;
            // Collects a reply that may arrive in several chunks and stops once nothing more is
            // waiting. Each read blocks up to the one-second receive timeout, so a service that
            // sends nothing makes Read throw an IOException.
            while ((bytesRead = stream.Read(_receiveBuffer, index, remaining)) > 0 && index < _receiveBuffer.Length)
            {
                index += bytesRead;
                remaining = _receiveBuffer.Length - index;

                if (!stream.DataAvailable)
                {
                    break;
                }
            }

            // A full buffer is treated as overflow because the reply may have been cut off.
            if (index >= _receiveBuffer.Length)
            {
                throw new RobotException("CurveClient buffer overflowed.");
            }

            // Zero bytes means the peer closed the connection before replying.
            if (index == 0)
            {
                throw new RobotException("Response from curvec client is empty.");
            }

            return Encoding.ASCII.GetString(_receiveBuffer, 0, index);
        }
    }
}
