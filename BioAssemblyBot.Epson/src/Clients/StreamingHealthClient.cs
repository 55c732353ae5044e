/*
 * Keeps a background connection to the robot's health stream and turns each received text line
 * into a list of RobotHealth readings, which callers copy out with GetHealth. The constructor
 * starts one worker thread that connects, reads line by line through a ResponseBuffer, and parses
 * each line. On a read failure, a parse failure or a closed socket, the worker drops the
 * connection and connects again with a cleared buffer. The readings list is shared between the
 * worker and GetHealth under one lock. Stop ends the worker by clearing the run flag and aborting
 * the thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using BioAssemblyBot.Core.Physical.Robots;
using log4net;

namespace BioAssemblyBot.Epson.Clients
{
    public class StreamingHealthClient
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(StreamingHealthClient));

        private readonly IPEndPoint _ipEndPoint;

        private bool _run;

        private readonly Thread _thread;

        private readonly TimeSpan _networkDelayInterval = TimeSpan.FromSeconds(1);
        private readonly TimeSpan _networkWarningInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Time of the last logged connect failure. Failures are logged at most once per
        /// _networkWarningInterval, and a successful connect resets this to MinValue so the next
        /// failure is logged at once.
        /// </summary>
        private DateTime _networkWarningLowWaterMark = DateTime.MinValue;

        private readonly ResponseBuffer _responseBuffer = new ResponseBuffer();

        private readonly object _healthSessionSync = new object();

        /// <summary>
        /// Holds the readings from the most recently parsed line only. It is emptied for every line
        /// and is only read or written under _healthSessionSync.
        /// </summary>
        private List<RobotHealth> _healths = new List<RobotHealth>();

        /// <summary>
        /// Finds each reading in a line: a type word, then " =", then optionally six signed
        /// decimals. The six values match all together or not at all, so a type followed by fewer
        /// numbers still matches, but with empty value groups.
        /// </summary>
        private readonly Regex _healthRegex = new Regex(@"(?<type>Health|UTCosts|aTCosts|uTCosts|aTCost|uTCost) =(?: (?<value1>-?\d+(\.\d+)?) (?<value2>-?\d+(\.\d+)?) (?<value3>-?\d+(\.\d+)?) (?<value4>-?\d+(\.\d+)?) (?<value5>-?\d+(\.\d+)?) (?<value6>-?\d+(\.\d+)?))?",
            RegexOptions.Compiled);

        public StreamingHealthClient(IPEndPoint ipEndPoint)
        {
            _ipEndPoint = ipEndPoint ?? throw new ArgumentNullException(nameof(ipEndPoint));

            _run = true;

            _thread = new Thread(ThreadWorker) {Name = "HealthClientThread"};
            _thread.Start();
        }

        public void Stop()
        {
            _run = false;
            try
            {
                // Abort raises ThreadAbortException in the worker, which catches it to log and
                // end.
                _thread.Abort();
            }
            catch (Exception ex)
            {
                _logger.Warn("Could not abort thread", ex);
            }
        }

        /// <summary>
        /// Since we are a streaming update client, we asynchronously dump health info as we receive it, so
        /// we need to manage this accordingly.
        /// </summary>
        private void ThreadWorker()
        {
            _run = true;

            try
            {
                while (_run)
                {
                    // Disposing the client at the end of each pass closes the connection before
                    // the next connect.
                    using (var tcpClient = SetupTcpClient())
                    {
                        if (tcpClient == null)
                            continue;

                        while (_run)
                        {
                            // A false result means the read failed, the socket closed or a line
                            // could not be parsed; each of these leads to a fresh connection.
                            if (!ReadHealthResponse(tcpClient))
                                break;
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                _logger.Info("Socket Closed");
            }
        }

        /// <summary>
        /// Sets up socket and opens a client, TCP. Note that health status requires a different port.
        /// </summary>
        private TcpClient SetupTcpClient()
        {
            try
            {
                _responseBuffer.Clear();
                
                // 600000 ms is ten minutes: a read that gets no data for that long throws, and
                // ReadHealthResponse turns that into a reconnect.
                var tcpClient = new TcpClient {ReceiveTimeout = 600000};

                tcpClient.Connect(_ipEndPoint);
                
                _networkWarningLowWaterMark = DateTime.MinValue;

                _logger.Info("May have connected to robot");
                return tcpClient;
            }
            catch (ThreadAbortException)
            {
                // The runtime raises ThreadAbortException again at the end of this catch, so the
                // worker's own handler still ends the thread.
                _logger.Info("Socket Closed");
                return null;
            }
            catch (Exception ex)
            {
                if (DateTime.Now.Subtract(_networkWarningLowWaterMark) >= _networkWarningInterval)
                {
                    _logger.Warn("Could not connect to health client", ex);
                    _networkWarningLowWaterMark = DateTime.Now;
                }
                Thread.Sleep(_networkDelayInterval);
                return null;
            }
        }

        private bool ReadHealthResponse(TcpClient tcpClient)
        {
            string healthStreamName;
            try
            {
                // Blocks until data arrives or the receive timeout passes. A timeout or socket
                // error lands in the outer catch.
                _responseBuffer.ReadFrom(tcpClient.GetStream());

                var buffer = _responseBuffer.GetLine();

                lock (_healthSessionSync)
                {
                    // An empty line, or no complete line in the buffer yet, returns true and keeps
                    // the previous readings, so reading continues on this connection until the
                    // robot closes it.
                    if (string.IsNullOrWhiteSpace(buffer))
                    {
                        _logger.Warn("Could not update health stream. No data available (though we received a reply).");
                        // Poll reporting readable with nothing available is the usual sign that
                        // the peer closed the socket, and only then is false returned. A partial
                        // line simply waits for the next read.
                        return !(tcpClient.Client.Poll(0, SelectMode.SelectRead) && tcpClient.Available == 0);
                    }

                    // The list is emptied before parsing, so after a malformed line
                    // GetHealth returns nothing, or only the entries parsed before the failure.
                    _healths.Clear();

                    var matchCollection = _healthRegex.Matches(buffer);
                    try
                    {
                        foreach (Match match in matchCollection)
                        {
                            healthStreamName = match.Groups["type"].Value;
                            RobotPart robotPart;
                            // Both aTCost and uTCost map to Tool, so a line carrying both yields
                            // two Tool entries.
                            switch (healthStreamName)
                            {
                                case "Health":
                                    robotPart = RobotPart.A;
                                    break;
                                case "UTCosts":
                                    robotPart = RobotPart.U;
                                    break;
                                case "aTCosts":
                                    robotPart = RobotPart.V;
                                    break;
                                case "uTCosts":
                                    robotPart = RobotPart.W;
                                    break;
                                case "aTCost":
                                case "uTCost":
                                    robotPart = RobotPart.Tool;
                                    break;
                                default:
                                    throw new NotSupportedException("health client didn't recognize this stream type: " + healthStreamName);
                            }

                            if (healthStreamName == "uTCost" || healthStreamName == "aTCost")
                            {
                                // ParseFigure returns an int, so this is integer division: 12.4
                                // rounds to 12, 12 / 6 = 2, giving 200. A value of 9 gives 100,
                                // and 0 to 5 give 0.
                                var value = ParseFigure(match.Groups["value1"].Value) / 6 * 100;
                                var health = new RobotHealth(robotPart, value);
                                _healths.Add(health);
                            }

                            // Health stores 100 minus the rounded first value, for example 12.6
                            // rounds to 13, giving 87; its other five values are ignored.
                            if (healthStreamName == "Health")
                            {
                                // A Health line without its numbers makes parsing fail on the
                                // empty group, and the failure is caught below.
                                var value = 100 - ParseFigure(match.Groups["value1"].Value);
                                var health = new RobotHealth(robotPart, value);
                                _healths.Add(health);
                            }

                            // For U, V, or W
                            else if (healthStreamName == "UTCosts" || healthStreamName == "aTCosts" || healthStreamName == "uTCosts")
                            {
                                // Each of the six values becomes 100 minus its rounded figure. For
                                // example, 2.5 rounds to 2 under Math.Round's default half-to-even
                                // rule, giving 98.
                                var value1 = 100 - ParseFigure(match.Groups["value1"].Value);
                                var value2 = 100 - ParseFigure(match.Groups["value2"].Value);
                                var value3 = 100 - ParseFigure(match.Groups["value3"].Value);
                                var value4 = 100 - ParseFigure(match.Groups["value4"].Value);
                                var value5 = 100 - ParseFigure(match.Groups["value5"].Value);
                                var value6 = 100 - ParseFigure(match.Groups["value6"].Value);
                                var health = new RobotHealthJoint(robotPart, value1, value2, value3, value4, value5, value6);
                                _healths.Add(health);
                            }
                        }

                        // A line with no matches also returns true, leaving the list empty.
                        return true;
                    }

                    catch (Exception ex)
                    {
                        _logger.Warn("Failure to process health stream " + buffer, ex);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Failure to receive health stream", ex);
                return false;
            }
        }

        private static int ParseFigure(string text)
        {
            // Parses with the invariant culture, so "." is the decimal mark on any machine, then
            // rounds half to even: 3.5 gives 4 and 4.5 gives 4.
            return (int)Math.Round(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture));
        }

        public List<RobotHealth> GetHealth()
        {
            lock (_healthSessionSync)
            {
                // Returns a copy, so the caller's list stays as it is when the worker next clears
                // and refills _healths.
                return _healths.ToList();
            }
        }
    }
}
