using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BioAssemblyBot.Core;
using log4net;

namespace BioAssemblyBot.Epson.Clients
{
    /// <summary>
    /// Sends SPEL commands over one TCP connection and matches each reply line to the oldest
    /// unanswered command in a shared queue, which a background thread fills.
    /// </summary>
    public class SpelClient
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(SpelClient));

        private readonly IPEndPoint _ipEndPoint;

        private bool _run;

        private TcpClient _tcpClient;
        private NetworkStream _stream;

        private readonly Thread _communicationThread;

        private readonly object _commandSync = new object();

        private readonly TimeSpan _networkDelayInterval = TimeSpan.FromSeconds(1);
        private readonly TimeSpan _networkWarningInterval = TimeSpan.FromMinutes(1);
        private readonly TimeSpan _cycleDelayInterval = TimeSpan.FromMilliseconds(10);

        private DateTime _networkWarningLowWaterMark = DateTime.MinValue;

        private readonly byte[] _sendBuffer = new byte[1024];
        private readonly byte[] _receiveBuffer = new byte[2048];

        private readonly Queue<CommandQueueEntry> _commandQueue = new Queue<CommandQueueEntry>();

        private readonly object _queueEntrySync = new object();

        /// <summary>
        /// Captures the text after the bracketed error category up to the end of that line; on a
        /// failed match the message group is empty.
        /// </summary>
        private readonly Regex _errorResponseRegex = new Regex(@"\-\-  Errors \-\-(?:\r\n|\n)+\d+ \[(NoError|RuntimeError|TaskStopError|AmpError|ControllerError) [^\]]+\] (?<message>.*)(?:\r\n|\n)",
            RegexOptions.Compiled);

        public SpelClient(IPEndPoint ipEndPoint)
        {
            _ipEndPoint = ipEndPoint ?? throw new ArgumentNullException(nameof(ipEndPoint));

            // The first connection is made on the constructor's thread, so construction throws
            // when the robot cannot be reached; later reconnects happen on the communication
            // thread.
            _tcpClient = TryGetClient();
            if (_tcpClient == null)
                throw new RobotException("could not connect to the robot");
            _stream = _tcpClient.GetStream();

            _run = true;

            _communicationThread = new Thread(CommunicationThreadWorker) { Name = "SpelClientCommunicationThread" };
            _communicationThread.Start();
        }

        public void Stop()
        {
            _logger.Info("Stopping spel client");
            _run = false;
            try
            {
                _tcpClient?.Close();
            }
            catch (Exception ex)
            {
                _logger.Warn("Could not close connection", ex);
            }
            _tcpClient = null;
            _stream = null;
            try
            {
                _communicationThread.Abort();
            }
            catch (Exception ex)
            {
                _logger.Warn("Could not abort thread", ex);
            }
        }

        /// <summary>
        /// See Epson command reference "Connecting a PC".
        /// </summary>
        public string SendSpelCommand(string msg, bool bufferedCommand = false)
        {
            // When the link is down this waits one network delay, giving the communication thread
            // a chance to reconnect before the send fails.
            if (_tcpClient == null || _stream == null)
            {
                if (_run)
                    Thread.Sleep(_networkDelayInterval);

                if (_tcpClient == null || _stream == null)
                    throw new RobotException("No connection to robot, could not send: " + msg);
            }

            // Only one caller at a time may send; the queue lock alone does not stop two callers
            // interleaving their sends.
            lock (_commandSync)
            {
                try
                {
                    // Check the earlier command first for an error response.
                    CheckEarlierResponseForErrorResponse();

                    if (bufferedCommand)
                        return SendBufferedCommand(msg);

                    do
                    {
                        var delayed = true;
                        CommandQueueEntry queueEntry = null;
                        lock (_queueEntrySync)
                        {
                            // An unbuffered command is sent only once the queue is empty, so at
                            // most one unbuffered reply is outstanding at a time.
                            if (_commandQueue.Count == 0)
                            {
                                if (_tcpClient == null)
                                    throw new IOException("No connection to robot (tcp client or stream was null)");

                                SendMessage(_stream, msg);

                                queueEntry = new CommandQueueEntry(msg);
                                _commandQueue.Enqueue(queueEntry);

                                delayed = false;
                            }
                        }

                        if (delayed)
                        {
                            CheckEarlierResponseForErrorResponse();

                            Thread.Sleep(_cycleDelayInterval);
                            continue;
                        }

                        while (true)
                        {
                            lock (_queueEntrySync)
                            {
                                if (_commandQueue.Count == 0)
                                    break;

                                // The entry is dequeued only once it is both answered and at the
                                // head, so an older entry still ahead of it is left for
                                // CheckEarlierResponseForErrorResponse.
                                if (queueEntry.IsFinished && ReferenceEquals(_commandQueue.Peek(), queueEntry))
                                    _commandQueue.Dequeue();
                            }

                            Thread.Sleep(_cycleDelayInterval);

                            if (!_run) // Make sure we aren't stopped, otherwise we will spin in an infinite loop.
                                break;
                        }

                        // An empty response means the communication thread gave up without a reply
                        // line, for example when the client was stopped.
                        if (string.IsNullOrWhiteSpace(queueEntry.Response))
                            throw new IOException("Spel command failed (got no response): " + queueEntry.Command);

                        return queueEntry.Response;
                    } while (_run);

                    throw new RobotException("Could not initiate command: " + msg);
                }
                catch (Exception ex)
                {
                    _logger.Warn("Could not initiate command: " + msg, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Internally, for buffered commands we want to bypass normal command queue checks.  The problem is that
        /// our command queue keeps a command pending until the Epson has ALL of it's internal for ExecMove commands removed.
        /// For buffered commands, however, we want to send them immediately after the starting ExecMove command.  Ideally,
        /// this would be handled through a command queue, however, since the command queue is sequential in nature it
        /// would require significant refactoring.  Instead, for now, we maintain a separate queue for buffered commands, which
        /// is composed of the start ExecMove command, and the cuve example we are sending.
        /// </summary>
        private string SendBufferedCommand(string msg)
        {
            var delayed = true;
            do
            {
                lock (_queueEntrySync)
                {
                    // Up to two entries may be outstanding here, so a buffered command can follow
                    // the command ahead of it without waiting for that reply.
                    if (_commandQueue.Count < 2)
                    {
                        if (_tcpClient == null)
                            throw new IOException("No connection to robot (tcp client or stream was null)");

                        SendMessage(_stream, msg);

                        _commandQueue.Enqueue(new CommandQueueEntry(msg));

                        delayed = false;
                    }
                }

                if (delayed)
                {
                    CheckEarlierResponseForErrorResponse();

                    Thread.Sleep(_cycleDelayInterval);
                }
            } while (_run && delayed);

            // The reply is never awaited; any error surfaces later through
            // CheckEarlierResponseForErrorResponse on the next send.
            return string.Empty;
        }

        private void SendMessage(NetworkStream networkStream, string msg)
        {
            // Two bytes are reserved for the CR LF terminator, so the longest message is 1022
            // ASCII characters.
            if (msg.Length > _sendBuffer.Length - 2) 
                throw new ArgumentException("Message too long to be sent in single transmission: " + msg);

            var length = Encoding.ASCII.GetBytes(msg, 0, msg.Length, _sendBuffer, 0);
            _sendBuffer[length] = 13;
            _sendBuffer[length + 1] = 10;
            networkStream.Write(_sendBuffer, 0, length + 2);
        }

        /// <summary>
        /// We are blocking the caller until get a response to his command before we can send another command. The error we are
        /// looking for is in the response FOR THE CURRENT command.  However, the reason we are blocking is because we need
        /// to get the response to the PREVIOUS command to know if there was an error sending that previous command.  This
        /// command being blocked right here is the FIRST opportunity we have to learn that there was an error in the PREVIOUS
        /// command sent.
        ///
        /// In all cases, the previous command is generally a click, velocity, etc. etc.
        /// </summary>
        private void CheckEarlierResponseForErrorResponse()
        {
            bool finished = false;
            CommandQueueEntry previousCommand;

            lock (_queueEntrySync)
            {
                // An entry that is not finished yet stays queued, and only a finished head entry
                // is removed and checked.
                if (_commandQueue.Count == 0)
                    return;

                previousCommand = _commandQueue.Peek();
                if (previousCommand.IsFinished)
                {
                    previousCommand = _commandQueue.Dequeue();
                    finished = true;
                }
            }

            if (!finished)
                return;

            if (IsSpelErrorResponse(previousCommand.Response))
                throw new RobotException(GetResponseError(previousCommand.Response));
        }

        public string GetResponseError(string response)
        {
            var match = _errorResponseRegex.Match(response);
            return match.Groups["message"].Value;
        }

        public static bool IsSpelErrorResponse(string response)
        {
            // An error reply is recognised only by this prefix; GetResponseError then pulls the
            // message text out of it.
            return response.StartsWith("[ERROR]");
        }

        private void CommunicationThreadWorker()
        {
            do
            {
                try
                {
                    if (_tcpClient == null || _stream == null)
                    {
                        // On every reconnect the queue is emptied, because replies to commands sent
                        // on an earlier connection can no longer arrive. The constructor's own
                        // connection keeps the commands already queued on it.
                        lock (_queueEntrySync)
                            _commandQueue.Clear();

                        _tcpClient = null;
                        _stream = null;
                        _tcpClient = TryGetClient();
                        if (_tcpClient == null)
                            continue;
                        _stream = _tcpClient.GetStream();
                    }

                    var buffer = string.Empty;
                    while (_run)
                    {
                        CommandQueueEntry command = null;

                        lock (_queueEntrySync)
                        {
                            // The first unfinished entry in queue order receives the next reply,
                            // which keeps replies matched to commands in the order they were sent.
                            foreach (var queueEntry in _commandQueue)
                            {
                                if (queueEntry.IsFinished)
                                    continue;

                                command = queueEntry;
                                break;
                            }
                        }

                        if (command == null)
                        {
                            // Leftover text is discarded while no command is waiting, so a stray
                            // reply is never given to a later command.
                            buffer = string.Empty;
                            Thread.Sleep(_cycleDelayInterval);
                            continue;
                        }

                        // Text held over from an earlier read is used before reading the socket
                        // again, one CR LF-terminated reply per command.
                        if (!string.IsNullOrWhiteSpace(buffer))
                        {
                            _logger.Warn(string.Format("Read response from buffer ({0} chars), reading: {1}", buffer.Length, buffer));

                            // Example: buffer "A\r\nB\r\n" gives this command "A\r\n" (index 1 + 2
                            // = 3) and keeps "B\r\n" for the next one.
                            var index = buffer.IndexOf("\r\n");
                            if (index >= 0)
                            {
                                index += 2;

                                var response = buffer.Substring(0, index);
                                command.Response = response;
                                if (buffer.Length > index)
                                {
                                    buffer = buffer.Substring(index);
                                    _logger.Warn("Buffer had more than one response");
                                    _logger.Warn(string.Format("  This response ({0} chars): {1}", index, response));
                                    _logger.Warn(string.Format("  Next response ({0} chars): {1}", buffer.Length, buffer));
                                }
                                else
                                    buffer = string.Empty;
                            }
                            else
                            {
                                command.Response = buffer;
                                buffer = string.Empty;
                            }

                            continue;
                        }

                        var startWaitingForResponse = DateTime.Now;

                        // blocking...
                        while (_run)
                        {
                            try
                            {
                                // Then we read...
                                var response = ReadResponse();

                                var ndx = response.IndexOf("\r\n");
                                if (ndx >= 0)
                                {
                                    ndx += 2;

                                    var nextResponseBuffered = response.Substring(0, ndx);
                                    command.Response = nextResponseBuffered;
                                    if (response.Length > ndx)
                                    {
                                        buffer = response.Substring(ndx);
                                        _logger.Warn("Buffer (newly read from robot) had more than one response");
                                        _logger.Warn(string.Format("  This response ({0} chars): {1}", ndx, nextResponseBuffered));
                                        _logger.Warn(string.Format("  Next response ({0} chars): {1}", buffer.Length, buffer));
                                    }
                                    else
                                        buffer = string.Empty;
                                }
                                else
                                {
                                    buffer = string.Empty;
                                    command.Response = response;
                                }
                                break;
                            }
                            catch (Exception ex)
                            {
                                // Read timeouts and IO errors are retried for as long as the
                                // client stays connected; any other exception drops the connection
                                // and the outer loop reconnects.
                                if (ex is TimeoutException || ex is IOException)
                                {
                                    if (_tcpClient == null) // If something stopped us, stop.
                                        throw;

                                    if (!_tcpClient.Connected) // Don't try forever, if the client somehow disconnected, stop.
                                        throw;

                                    var secondsElapsed = DateTime.Now.Subtract(startWaitingForResponse).TotalSeconds;
                                    _logger.Info(string.Format("No robot response for {0} seconds waiting for response from command: {1}, retrying", secondsElapsed, command.Command));
                                }
                                else
                                    throw;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Clearing the client and stream here makes the next pass of the loop
                    // reconnect, and makes senders see the link as down.
                    if (_tcpClient != null && _tcpClient.Connected)
                    {
                        try
                        {
                            _tcpClient.Close();
                        }
                        catch (Exception ex2)
                        {
                            _logger.Warn("Could not close connection", ex2);
                        }
                    }
                    _tcpClient = null;
                    _stream = null;

                    _logger.Error("Command thread failed on command: ", ex);
                }

                Thread.Sleep(10);
            } while (_run);
        }

        /// <summary>
        /// Reads the response to the robot command into the _receiveBuffer.
        /// </summary>
        /// <returns>the response text</returns>
        private string ReadResponse()
        {
            int bytes;
            var numBytes = 0;
            var len = _receiveBuffer.Length;
            // Reads stop as soon as no more data is waiting, so one call returns whatever has
            // arrived, which may be part of a reply or several replies.
            while ((bytes = _stream.Read(_receiveBuffer, numBytes, len)) > 0 && numBytes < _receiveBuffer.Length)
            {
                numBytes += bytes;
                len = _receiveBuffer.Length - numBytes;

                // NOTE: We have to do this because the Epson server uses the same connection for responses/results
                //       and for status info, and invoking the status via other TCP/IP connections causes problems in that code path.
                if (!_stream.DataAvailable)
                    break;
            }

            // A full 2048-byte buffer is treated as overflow rather than returned, since the reply
            // may have been cut off.
            if (numBytes >= _receiveBuffer.Length)
                throw new RobotException("Buffer size is not sufficient.");

            if (numBytes == 0)
                throw new RobotException("No data was available from the tcp client stream");

            return Encoding.ASCII.GetString(_receiveBuffer, 0, numBytes);
        }

        private TcpClient TryGetClient()
        {
            try
            {
                _logger.Info("Trying to connect to robot");

                // ReSharper disable once UseObjectOrCollectionInitializer
                var tcpClient = new TcpClient();

                // Five-second timeouts make a silent robot surface as IOException in the read
                // loop, where it is retried.
                tcpClient.SendTimeout = 5000;
                tcpClient.ReceiveTimeout = 5000;

                try
                {
                    // Try two times to get the TCP/IP connection...
                    tcpClient.Connect(_ipEndPoint);
                }
                catch (SocketException ex)
                {
                    if (ex.SocketErrorCode != SocketError.ConnectionRefused)
                        throw;

                    // If we got the ConnectionRefused, it probably means that the server didn't have its listener socket
                    // going, so we are waiting a little bit and then trying once more to get that socket going.
                    Thread.Sleep(_networkDelayInterval);
                    tcpClient.Connect(_ipEndPoint);
                }

                // However, as soon as the TCP/IP connection is setup, the EPSON side does not immediately have a socket listening
                // handler setup on the other side, so if we don't take this wait almost always means the server connection will fail
                tcpClient.GetStream().Read(_receiveBuffer, 0, _receiveBuffer.Length);

                _networkWarningLowWaterMark = DateTime.MinValue;

                _logger.Info("May have connected to robot");
                return tcpClient;
            }
            catch (Exception ex)
            {
                // Failures are logged at most once per warning interval, and the mark is reset on
                // success so the next failure is always logged.
                if (DateTime.Now.Subtract(_networkWarningLowWaterMark) >= _networkWarningInterval)
                {
                    _logger.Warn("Could not connect to robot", ex);
                    _networkWarningLowWaterMark = DateTime.Now;
                }
                Thread.Sleep(_networkDelayInterval);

                return null;
            }
        }
    }
}
