/*
 * Keeps a background connection to the robot's status stream, parses each received line into one
 * shared StreamingStatus, and hands callers a copied snapshot through Status. The constructor
 * starts a worker thread that connects, reads lines through a ResponseBuffer, and updates the
 * shared record under a lock. A missing, unmatched or unparseable line closes the connection, and
 * the worker connects again with a cleared buffer. Stop clears the run flag and aborts the thread.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using CALBETOR.Core.Geometry;
using log4net;

namespace BioAssemblyBot.Epson.Clients
{
    /// <summary>
    /// Represents a freezed snapshot of the robot state
    /// </summary>
    public class StreamingStatus
    {
        /// <summary>
        /// The setters are internal, so outside this assembly a snapshot cannot be changed after
        /// Status returns it.
        /// </summary>
        public bool EmergencyStop { get; private set; }
        public bool Safety { get; private set; }
        public int Error { get; private set; }
        public bool Pause { get; private set; }
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
        public double U { get; private set; }
        public double V { get; private set; }
        public double W { get; private set; }
        public double Velocity { get; private set; }
        /// <summary>
        /// Goes up by one for each parsed line, so two snapshots with the same count came from the
        /// same parsed line.
        /// </summary>
        public ulong MessageCount { get; private set; }
        /// <summary>
        /// Set to Righty only when a line carries Arm=2; every other parsed line sets Lefty.
        /// </summary>
        public RobotPartArm Arm { get; private set; }

        internal void SetEmergencyStop(bool emergencyStop) => EmergencyStop = emergencyStop;
        internal void SetSafety(bool safety) => Safety = safety;
        internal void SetError(int error) => Error = error;
        internal void SetPause(bool pause) => Pause = pause;
        internal void SetX(double x) => X = x;
        internal void SetY(double y) => Y = y;
        internal void SetZ(double z) => Z = z;
        internal void SetU(double u) => U = u;
        internal void SetV(double v) => V = v;
        internal void SetW(double w) => W = w;
        internal void SetVelocity(double velocity) => Velocity = velocity;
        internal void SetMessageCount(ulong messageCount) => MessageCount = messageCount;
        internal void SetArm(RobotPartArm arm) => Arm = arm;
    }

    public class StreamingStatusClient
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(StreamingStatusClient));

        private readonly IPEndPoint _ipEndPoint;

        private bool _run;

        private readonly TimeSpan _networkDelayInterval = TimeSpan.FromSeconds(1);
        private readonly TimeSpan _networkWarningInterval = TimeSpan.FromMinutes(1);

        private readonly Thread _thread;

        private readonly object _statusSessionSync = new object();

        /// <summary>
        /// Time of the last logged connect failure. Failures are logged at most once a minute, and
        /// a successful connect resets this to MinValue so the next failure is logged at once.
        /// </summary>
        private DateTime _networkWarningLowWaterMark = DateTime.MinValue;

        private readonly ResponseBuffer _responseBuffer = new ResponseBuffer();

        /// <summary>
        /// The single record the worker updates. It is only read or written under
        /// _statusSessionSync and is never handed out directly.
        /// </summary>
        private readonly StreamingStatus _status = new StreamingStatus();

        /// <summary>
        /// The fields must appear in this order: motor state, Eact, optional Safety, Error Code,
        /// Pause, then six position values after Movemdlg or MCalcRslt, then optional Arm (0 to 2)
        /// and optional Vel. The match may start anywhere in the line.
        /// </summary>
        private readonly Regex _statusRegex = new Regex(@"Motor(?: Arm)?=(?<motor>On|Off) Eact=(?<emergency>On|Off) (?:Safety=(?<safety>On|Off) )?Error Code=(?<error>\d+) Pause=(?<pause>On|Off) (?:Movemdlg|MCalcRslt)=(?<x>-?\d+(\.\d+)?) (?<y>-?\d+(\.\d+)?) (?<z>-?\d+(\.\d+)?) (?<u>-?\d+(\.\d+)?) (?<v>-?\d+(\.\d+)?) (?<w>-?\d+(\.\d+)?)(?: Arm=(?<arm>0|1|2))?(?: Vel=(?<vel>-?\d+(\.\d+)?))?", RegexOptions.Compiled);

        public StreamingStatusClient(IPEndPoint ipEndPoint)
        {
            _ipEndPoint = ipEndPoint ?? throw new ArgumentNullException(nameof(ipEndPoint));
            _run = true;

            _thread = new Thread(ThreadWorker) { Name = "StatusClientThread" };
            _thread.Start();
        }

        public StreamingStatus Status
        {
            get
            {
                // Copies every field under the lock, so a caller never receives a record in the
                // middle of an update, and later lines do not change the returned object.
                lock (_statusSessionSync)
                {
                    var status = new StreamingStatus();
                    status.SetEmergencyStop(_status.EmergencyStop);
                    status.SetError(_status.Error);
                    status.SetMessageCount(_status.MessageCount);
                    status.SetPause(_status.Pause);
                    status.SetSafety(_status.Safety);
                    status.SetU(_status.U);
                    status.SetV(_status.V);
                    status.SetVelocity(_status.Velocity);
                    status.SetW(_status.W);
                    status.SetX(_status.X);
                    status.SetY(_status.Y);
                    status.SetZ(_status.Z);
                    status.SetArm(_status.Arm);
                    return status;
                }
            }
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
        /// Worker fc to sniff at the status port for statusResponses
        /// </summary>
        private void ThreadWorker()
        {
            _run = true;

            try
            {
                while(_run)
                {
                    using(var tcpClient = SetupTcpClient())
                    {
                        if(tcpClient == null)
                            continue;

                        // The stream and then the client are disposed at the end of each pass,
                        // closing the connection before the next connect.
                        using(var networkStream = tcpClient.GetStream())
                        {
                            while(_run)
                            {
                                // A false result means no complete line, an unmatched or
                                // unparseable line, or a read failure; each of these leads to a
                                // fresh connection.
                                if(!ReadStatusResponse(networkStream))
                                    break;
                            }
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                _logger.Info("Socket closed");
            }
        }

        /// <summary>
        /// Sets up socket and opens a client, TCP. Note that status requires a differnt port than spel.
        /// </summary>
        private TcpClient SetupTcpClient()
        {
            try
            {
                _responseBuffer.Clear();
                
                // ReSharper disable once UseObjectOrCollectionInitializer
                var tcpClient = new TcpClient();

                // 10000 ms: ten seconds without data makes the read throw, and ReadStatusResponse
                // turns that into a reconnect.
                tcpClient.ReceiveTimeout = 10000;

                tcpClient.Connect(_ipEndPoint);

                _networkWarningLowWaterMark = DateTime.MinValue;

                _logger.Info("May have connected to robot");
                return tcpClient;
            }
            catch (ThreadAbortException)
            { 
                // The runtime raises ThreadAbortException again at the end of this catch, so the
                // worker's own handler still ends the thread.
                _logger.Info("Socket closed");
                return null;
            }
            catch (Exception ex)
            {
                if (DateTime.Now.Subtract(_networkWarningLowWaterMark) >= _networkWarningInterval)
                {
                    _logger.Warn("Could not connect to status client", ex);
                    _networkWarningLowWaterMark = DateTime.Now;
                }
                Thread.Sleep(_networkDelayInterval);
                return null;
            }
        }

        private bool ReadStatusResponse(System.Net.Sockets.NetworkStream networkStream)
        {
            try
            {
                _responseBuffer.ReadFrom(networkStream);

                var buffer = _responseBuffer.GetLine();

                // Unlike the health reader, a read that leaves no complete line ends the
                // connection at once. Reconnecting clears the buffer, so any partial line is
                // dropped.
                if (string.IsNullOrWhiteSpace(buffer))
                {
                    _logger.Warn("Response from robot was not available");
                    return false;
                }

                var match = _statusRegex.Match(buffer);
                if(match.Success)
                {
                    try
                    {
                        lock (_statusSessionSync)
                        {
                            _status.SetEmergencyStop(match.Groups["emergency"].Value == "On");
                            // Safety is optional in the line; when it is absent the group value is
                            // empty, and Safety is set to false.
                            _status.SetSafety(match.Groups["safety"].Value == "On");
                            // The error code is digits only, but a value too large for an int
                            // throws, and the line is treated as a failure.
                            _status.SetError(int.Parse(match.Groups["error"].Value));
                            _status.SetPause(match.Groups["pause"].Value == "On");
                            // The invariant culture keeps "." as the decimal mark whatever the
                            // machine's locale.
                            _status.SetX(double.Parse(match.Groups["x"].Value, CultureInfo.InvariantCulture));
                            _status.SetY(double.Parse(match.Groups["y"].Value, CultureInfo.InvariantCulture));
                            _status.SetZ(double.Parse(match.Groups["z"].Value, CultureInfo.InvariantCulture));
                            _status.SetU(double.Parse(match.Groups["u"].Value, CultureInfo.InvariantCulture));
                            _status.SetV(double.Parse(match.Groups["v"].Value, CultureInfo.InvariantCulture));
                            _status.SetW(double.Parse(match.Groups["w"].Value, CultureInfo.InvariantCulture));
                            // Velocity is optional at the end of the line; without it the last value is kept.
                            if (match.Groups["vel"].Success)
                                _status.SetVelocity(double.Parse(match.Groups["vel"].Value, CultureInfo.InvariantCulture));
                            if (!string.IsNullOrEmpty(match.Groups["arm"].Value))
                            {
                                // The pattern allows only 0, 1 or 2, so the default case covers 0.
                                switch (int.Parse(match.Groups["arm"].Value))
                                {
                                    case 1:
                                        _status.SetArm(RobotPartArm.Lefty);
                                        break;
                                    case 2:
                                        _status.SetArm(RobotPartArm.Righty);
                                        break;
                                    default:
                                        _status.SetArm(RobotPartArm.Lefty);
                                        break;
                                }
                            }
                            else
                                _status.SetArm(RobotPartArm.Lefty);
                            // Incremented only after every field of this line has been set.
                            _status.SetMessageCount(_status.MessageCount + 1);
                        }
                        return true;
                    }
                    catch(Exception ex)
                    {
                        _logger.Warn("Failure to process status stream " + buffer, ex);
                        return false;
                    }
                }

                // A line that does not match the pattern is logged, then falls through to return
                // false, which ends the connection.
                _logger.Warn("Failure to process status stream " + buffer);
            }
            catch(Exception ex)
            {
                _logger.Warn("Failure to receive status stream", ex);
            }

            return false;
        }
    }
}
