/*
 * Detects Smoothieboard-based devices through WMI and serial probing, and defines the board
 * wrapper, a simulated device and the contracts they share. QuaviDexHardwareService scans
 * Win32_PnPEntity at construction and again each time its WMI creation or deletion watchers fire.
 * Each scan keeps known boards whose COM port still appears. It adds new ports whose vendor and
 * product IDs match SmoothieBoard, whose firmware drive is found, and that answer a reset with
 * text matching "smoothie". SmoothieBoard owns one SerialPort and exchanges commands line by line,
 * reading until an "ok" reply or an error marker arrives. The service replaces its board list as a
 * whole under a lock and passes the new list to PortsChanged subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Management;
using System.IO;
using System.IO.Ports;
using System.Timers;
using System.Text;
using System.Text.RegularExpressions;

using QuaviDex;
using QuaviDex.Printing;
using Calbetor.Hardware.PlugAndPlay;

namespace QuaviDex.Basic
{
    /// <summary>
    /// Callback signatures for the events below: a plain text message, a status update carrying an
    /// operation, a progress value and text (the simulated device reports 0 to 100), and a
    /// port-change notification.
    /// </summary>
    public delegate void NewMessageEventHandler(string message);
    public delegate void StatusChangedEventHandler(QuaviDexBasicOperation operation, int progress, string message);
    public delegate void PortsChangedEventHandler(QuaviDexBasicChangedArgs args);

    /// <summary>
    /// Kind of change a PortsChanged notification reports; OnPortsChanged reports a removal as
    /// Insertion when the first known board gives the drive letter "D".
    /// </summary>
    public enum QuaviDexBasicEventType { Insertion, Removal }
    /// <summary>
    /// Operations a status event can carry; within this file only Waiting and Running are assigned,
    /// both by QuaviDexBasicTest.
    /// </summary>
    public enum QuaviDexBasicOperation
    {
        Unavailable, Waiting, Running, Error, Canceled,
        CalibrationRequired, RAxisLengthMeasured, EndstopStatesRetrieved, TipDetectorStatesRetrieved, TurretStateRetrieved
    }

    #region Public Classes
    #region QuaviDexBasicChangedArgs
    /// <summary>
    /// Payload of PortsChanged. OnPortsChanged passes the same list object it has just stored in
    /// the service, so this holds a reference to that list rather than a copy of it.
    /// </summary>
    public class QuaviDexBasicChangedArgs : EventArgs
    {
        private readonly List<IQuaviDexBasic> quaviDexBasics;
        private readonly QuaviDexBasicEventType eventType;

        //Constructor
        public QuaviDexBasicChangedArgs(QuaviDexBasicEventType eventType, List<IQuaviDexBasic> quaviDexBasics)
        {
            this.eventType = eventType;
            this.quaviDexBasics = quaviDexBasics;
        }

        //Accessors
        public List<IQuaviDexBasic> QuaviDexBasics { get { return quaviDexBasics; } }
        public QuaviDexBasicEventType EventType { get { return eventType; } }
    }
    #endregion
    #region QuaviDexBasicStatus
    public class QuaviDexBasicStatus
    {
        //Properties
        public QuaviDexBasicOperation Operation;
        public int Progress;
        public string Message;

        //Constructors
        public QuaviDexBasicStatus() { }
        /// <summary>
        /// The optional arguments put message before progress, the reverse of the field order, so
        /// positional calls must follow the parameter order.
        /// </summary>
        public QuaviDexBasicStatus(QuaviDexBasicOperation operation, string message = "", int progress = 0)
        {
            Operation = operation;
            Message = message;
            Progress = progress;
        }
    }
    #endregion
    #region QuaviDexBasicTest
    /// <summary>
    /// Simulated device for working without hardware. Run starts a 100 ms timer that adds 165 to a
    /// counter until it reaches 50000, raising StatusChanged on each tick with a percentage and the
    /// elapsed time. Movement, homing and configuration calls do nothing, and the out-parameter
    /// methods hand back zeros or an empty string.
    /// </summary>
    public class QuaviDexBasicTest : IQuaviDexBasic
    {
        //Attributes
        private QuaviDexBasicOperation state = QuaviDexBasicOperation.Waiting;
        /// <summary>
        /// Created by Run and set to null on completion or Cancel, so it is null whenever no
        /// simulated run is in progress.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// At 165 per tick, reaching 50000 takes 304 ticks (303 ticks give 49995), about 30 seconds
        /// at the 100 ms interval.
        /// </summary>
        private int currentProgress, maximumProgress = 50000;

        /// <summary>
        /// Set by Run and used to format the elapsed time in every progress and completion message.
        /// </summary>
        private DateTime startTime;

        /// <summary>
        /// Backing delegate for StatusChanged; each raise copies it to a local first, so a handler
        /// removed between the null check and the call cannot turn the call into a null invoke.
        /// </summary>
        private StatusChangedEventHandler statusChangedDelegate;

        //Events
        public event StatusChangedEventHandler StatusChanged
        {
            add { statusChangedDelegate += value; }
            remove { statusChangedDelegate -= value; }
        }
        public event NewMessageEventHandler NewMessageEvent
        {
            // Handlers added to NewMessageEvent are discarded, so this device never raises it.
            add { }
            remove { }
        }

        //Public Functions
        public void ReportStatus() { StatusChangedEventHandler del = statusChangedDelegate; if (del != null) del(state, 0, String.Empty); }

        public QuaviDexBasicTest() { }

        public void Reset() { }
        public void Cancel()
        {
            // Cancelling an idle device does nothing and raises no event, including after a run
            // has finished on its own and set the state back to Waiting.
            if (state == QuaviDexBasicOperation.Waiting)
                return;

            // The timer is stopped before the state goes back to Waiting; the "Process Cancelled"
            // event then carries progress 0.
            if (timer != null)
            {
                timer.Stop();
                timer = null;
            }
            state = QuaviDexBasicOperation.Waiting;

            StatusChangedEventHandler del = statusChangedDelegate;
            if (del != null) del(state, 0, "Process Cancelled");
        }
        public void Run(string zensazaProjectArchivePath, bool connectedHardware = true)
        {
            // A second Run while one is in progress is ignored; from any other state the counter
            // restarts at zero.
            if (state == QuaviDexBasicOperation.Running)
                return;

            currentProgress = 0;

            startTime = DateTime.Now;

            // System.Timers.Timer raises Elapsed on thread-pool threads, so StatusChanged handlers
            // for ticks run off the thread that called Run.
            timer = new Timer(100);
            timer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
            timer.Start();

            // The first event (Running, progress 0, empty message) is raised here, after the timer
            // has started; tick events follow.
            state = QuaviDexBasicOperation.Running;

            StatusChangedEventHandler del = statusChangedDelegate;
            if (del != null) del(state, 0, string.Empty);
        }
        /// <summary>
        /// Queues Run on the default task scheduler and returns without waiting for it.
        /// </summary>
        public void RunAsync(string zensazaProjectArchivePath, bool connectedHardware = true) { Task.Factory.StartNew(() => Run(zensazaProjectArchivePath, connectedHardware)); }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Example: after 100 ticks the counter is 16500, which the calculation below turns
            // into 33%.
            currentProgress += 165;
            // The tick that crosses the target (the 304th, reaching 50160) clamps the counter to
            // 50000, raises "Process Complete" with progress 100 and releases the timer.
            if (currentProgress >= maximumProgress)
            {
                state = QuaviDexBasicOperation.Waiting;
                currentProgress = maximumProgress;

                StatusChangedEventHandler del1 = statusChangedDelegate;
                // The "mm':'ss" format shows only the minutes and seconds components, so elapsed
                // times of an hour or more wrap around.
                if (del1 != null) del1(state, 100, "Process Complete (" + (DateTime.Now - startTime).ToString("mm':'ss") + ")");

                timer.Stop();
                timer = null;
            }

            // The double division is truncated by the int cast: 16500 / 50000 * 100 gives 33. This
            // also runs on the completing tick, so that tick raises a second event with state
            // Waiting, 100% and "Progress: 50000/50000".
            int percentage = (int)(((double)currentProgress / (double)maximumProgress) * 100.00);
            StatusChangedEventHandler del = statusChangedDelegate;
            if (del != null) del(state, percentage, string.Format("Progress: {0}/{1} ({2}% - {3})", currentProgress, maximumProgress, percentage, (DateTime.Now - startTime).ToString("mm':'ss")));
        }

        //Wear test methods
        public void RunWearTest(int wearTestIdentifier, int numTimesToRunTest, bool connectedHardware = true) { }
        public void RunWearTestAsync(int wearTestIdentifier, int numTimesToRunTest, bool connectedHardware = true) { }
        /// <summary>
        /// The simulated device reports every firmware update as failed.
        /// </summary>
        public bool Update(string firmwareDirectoryPath) { return false; }

        public void Reboot() { }

        public void Home() { }
        public void HomeZ() { }
        public void HomeWithoutReferenceAdjustment() { }
        public void HomeWhileMeasuringRAxisLength() { }
        public void MoveRelative(double x, double y, double z) { }
        public void MoveAbsolute(double x, double y, double z) { }
        public void MoveAbsoluteZ(double z) { }
        public void SetTipDetectorOffset(int ptIndex) { }
        public void UpdateTipDetectorOffset(int ptIndex, double x, double y, double z) { }
        public void GetCurrentPosition(out double x, out double y, out double z) { x = y = z = 0; }
        public void GetToolOffset(out double r, out double t) { r = t = 0; }
        public void GetToolOffsetRTZ(out double r, out double t, out double z) { r = t = z = 0; }
        public void SetToolOffsetRTZ(double r, double t, double z) { }
        public void ClearToolOffset() { }
        public void ToolChange(int toolIndex, bool engageTurret, bool moveOffStage) { }
        public void SetToolBarrelAngle(int toolIndex, float angle) { }
        public void SetTipDetectorPositions(float rx, float ry, float tx, float ty, float maxZ, float halfMinZ, float quarterMinZ) { }
        public void SetTipDetector2Positions(float rCenterDistance, float rCenterAngle, float tCenterDistance, float tCenterAngle, float rMax, float rMin, float tMax, float tMin, float zMax, float zMin) { }
        public void SetStageCenter(float x, float y) { }
        public void MeasureTip() { }
        public void MeasureTipForStageLeveling() { }
        public void LoadMaterials(int toolIndex) { }

        /// <summary>
        /// Reading any setting succeeds and yields default(T), for example 0 for int or null for
        /// string; writing is accepted and ignored.
        /// </summary>
        public bool GetConfigurationSetting<T>(string setting, out T value) { value = default(T); return true; }
        public bool SetConfigurationSetting<T>(string setting, T value, bool reset = true) { return true; }

        public void MoveToStageEdgeCalibrationPosition() { }
        public void SetStageEdgeCalibrationValues(double radiusTravelDistance) { }

        public void GetDriveLetter(out string driveLetter) { driveLetter = string.Empty; }

        public void GetEndstopStates() { }
        public void GetTipDetectorStates() { }
        public void GetTurretState() { }
    }
    #endregion
    #region QuaviDexHardwareService
    /// <summary>
    /// Tracks the connected boards. The constructor scans once and then starts two WMI watchers;
    /// after that, every Win32_PnPEntity creation or deletion triggers a full rescan through
    /// OnPortsChanged. Callers read QuaviDexBasics, wait for a board with GetQuaviDexBasic or
    /// subscribe to PortsChanged, and CleanUp stops the watchers.
    /// </summary>
    public class QuaviDexHardwareService : IDisposable
    {
        //Attributes
        private readonly static Regex firmwareMessageReceivedRegex = new Regex("smoothie", RegexOptions.None);
        /// <summary>
        /// Replaced as a whole on each change and never edited in place; the Cast calls below
        /// require every entry to be a QuaviDexBasic.
        /// </summary>
        private List<IQuaviDexBasic> quaviDexBasics;
        private ManagementEventWatcher insertionWatcher, removalWatcher;
        private PortsChangedEventHandler portsChangedDelegate;
        /// <summary>
        /// Lock object used only by OnPortsChanged.
        /// </summary>
        private readonly object portsChangedLock = new object();

        //Constructor
        public QuaviDexHardwareService()
        {
            // The list must be filled before the watchers start, because OnPortsChanged reads
            // QuaviDexBasics.Count. During this first scan GetQuaviDexBasicsInstant returns null,
            // so every matching device is probed as new.
            QuaviDexBasics = ScanForQuaviDexBasics();
            SetupPortsChangedPortWatchers();
        }

        //Accessors
        public List<IQuaviDexBasic> QuaviDexBasics { get { return quaviDexBasics; } private set { quaviDexBasics = value; } }

        //Events
        public event PortsChangedEventHandler PortsChanged
        {
            add { portsChangedDelegate += value; }
            remove { portsChangedDelegate -= value; }
        }

        //Public Functions
        public void Dispose() { CleanUp(); }
        /// <summary>
        /// Stops both watchers so no further rescans start; Dispose only calls this.
        /// </summary>
        public void CleanUp()
        {
            insertionWatcher.Stop();
            removalWatcher.Stop();
        }

        //Private Functions
        private void SetupPortsChangedPortWatchers()
        {
            // WITHIN sets the WMI polling interval in seconds: creations are checked every 2
            // seconds and deletions every 3. Any Plug and Play device fires these queries, and the
            // rescan decides whether anything relevant changed.
            WqlEventQuery insertionQuery = new WqlEventQuery(string.Format("SELECT * FROM __InstanceCreationEvent WITHIN {0} WHERE TargetInstance ISA 'Win32_PnPEntity'", 2));
            WqlEventQuery removalQuery = new WqlEventQuery(string.Format("SELECT * FROM __InstanceDeletionEvent WITHIN {0} WHERE TargetInstance ISA 'Win32_PnPEntity'", 3));

            insertionWatcher = new ManagementEventWatcher(insertionQuery);
            removalWatcher = new ManagementEventWatcher(removalQuery);

            insertionWatcher.EventArrived += new EventArrivedEventHandler(InsertionWatcher_EventArrived);
            removalWatcher.EventArrived += new EventArrivedEventHandler(RemovalWatcher_EventArrived);

            // From here on, EventArrived handlers run on WMI threads and can call OnPortsChanged
            // at the same time.
            insertionWatcher.Start();
            removalWatcher.Start();
        }
        /// <summary>
        /// Rescans and decides whether to notify. The first board's drive letter is read before the
        /// scan. If it is "D", the unchanged-set shortcut is skipped and a removal is reported as
        /// Insertion; otherwise a rescan that finds the same boards raises nothing.
        /// </summary>
        private void OnPortsChanged(QuaviDexBasicEventType eventType)
        {
            // Both watchers can fire on their own threads, so the lock keeps a scan and the list
            // swap from running at the same time. The lock is taken on a fixed object, not on the
            // list that is then replaced, so every caller locks the same one.
            lock (portsChangedLock)
            {
                string driveLetterTmp = string.Empty;
                // With no known boards the drive letter stays empty.
                if (0 < QuaviDexBasics.Count)
                   QuaviDexBasics.First().GetDriveLetter(out driveLetterTmp);

                List<IQuaviDexBasic> changedQuaviDexBasics = ScanForQuaviDexBasics();
                // Containment is checked in both directions, so a reordered list counts as
                // unchanged. The shortcut needs at least one known board, so going from none to
                // none falls through to the switch below.
                if ((0 < QuaviDexBasics.Count) && (QuaviDexBasics.All(p => changedQuaviDexBasics.Contains(p)) && changedQuaviDexBasics.All(p => QuaviDexBasics.Contains(p))) && driveLetterTmp != "D")
                    return;

                switch (eventType)
                {
                    case QuaviDexBasicEventType.Insertion:
                        // An insertion whose rescan found no boards leaves the list unchanged and
                        // raises nothing, even if the old list held boards.
                        if (changedQuaviDexBasics.Count == 0) 
                            return;
                        break;
                    case QuaviDexBasicEventType.Removal:
                        // A removal with no known boards is ignored. Otherwise every old board is
                        // flagged IsMarkedForDeletion before the list is replaced, unless the
                        // first board reported "D"; in that case nothing is flagged and the change
                        // goes out as Insertion.
                        if (QuaviDexBasics.Count == 0) 
                            return;
                        else if (driveLetterTmp == "D")
                            eventType = QuaviDexBasicEventType.Insertion;
                        else
                            QuaviDexBasics.ForEach(p => { ((QuaviDexBasic)p).IsMarkedForDeletion = true; });
                        break;
                }

                QuaviDexBasics = changedQuaviDexBasics;

                // Subscribers run while the lock is held, so a slow handler delays processing of
                // the next device event.
                PortsChangedEventHandler del = portsChangedDelegate;
                if (del != null) del(new QuaviDexBasicChangedArgs(eventType, QuaviDexBasics));
            }
        }
        /// <summary>
        /// Builds the new list in two passes over one WMI snapshot of Win32_PnPEntity. The first
        /// pass keeps known boards whose COM port still appears; the second probes every other port
        /// whose vendor and product IDs match. New boards are opened and reset here, so a scan
        /// talks to the hardware and can wait on serial reads.
        /// </summary>
        private List<IQuaviDexBasic> ScanForQuaviDexBasics()
        {
            // Sorted by QuaviDexNumber; null on the first scan from the constructor.
            IList<QuaviDexBasic> currentQuaviDexBasics = GetQuaviDexBasicsInstant();
            List<QuaviDexBasic> existingQuaviDexBasics = new List<QuaviDexBasic>();
            string existingSmoothieBoardDriveLetter = null;

            // grab all active boards
            List<ManagementBaseObject> hardwareDevices;
            // ToList reads all results before the searcher is disposed at the end of the using
            // statement.
            using (ManagementObjectSearcher hardwareDevicesSearcher = new ManagementObjectSearcher("select * from Win32_PnPEntity"))
                hardwareDevices = hardwareDevicesSearcher.Get().Cast<ManagementBaseObject>().ToList();

            if (currentQuaviDexBasics != null)
            {
                // for each board currently bound within program, check that they are plugged in and store if they are
                foreach (QuaviDexBasic quaviDex in currentQuaviDexBasics)
                {
                    string driveLetter;
                    quaviDex.GetDriveLetter(out driveLetter);
                    // A known board reporting "D" ends this pass. It and every known board sorted
                    // after it are left out of the kept list, so their ports are probed again as
                    // new below.
                    if (driveLetter == "D")
                    {
                        break;
                    }
                    bool found = false;
                    // check if this existing board is in the current list, requires checking uniquely-identifying attribute such as comport
                    foreach (ManagementBaseObject device in hardwareDevices)
                    {
                        string handledComPortName = device.GetComPortName();
                        // Boards are matched only by COM port name, so a device seen on the same
                        // port name in two scans is treated as the same board.
                        if (quaviDex.QuaviDexHardware.ComPortName == handledComPortName)
                        {
                            // the boards match
                            found = true;
                            break;
                        }
                    }
                    if (found)
                    {
                        existingQuaviDexBasics.Add(quaviDex);
                    }
                }
            }

            List<SmoothieBoard> newSmoothieBoards = new List<SmoothieBoard>();

            // go through hardware devices to find any new smoothie boards that don't exist in program
            foreach (ManagementBaseObject device in hardwareDevices)
            {
                // try and identify some board potentially
                string potentialSmoothieComport = device.GetComPortName();
                // Ports already kept in the first pass are skipped, so an open board is not opened
                // a second time.
                if (existingQuaviDexBasics != null && existingQuaviDexBasics.Any(ec => ec.QuaviDexHardware.ComPortName == potentialSmoothieComport))
                {
                    // board already exists in program, continue
                    continue;
                }


                // test to see if it's actually a smoothieboard
                string vid, pid, deviceId;
                // Devices with no COM port name, or whose hardware identifiers cannot be read, are
                // passed over without any message.
                if (!string.IsNullOrEmpty(potentialSmoothieComport) && device.GetHardwareIdentifiers(out vid, out pid, out deviceId))
                {
                    if (vid != SmoothieBoard.VendorId || pid != SmoothieBoard.ProductId)
                        continue;

                    string smoothieDriveLetter;
                    // The mass-storage lookup and the drive search run again for every matching
                    // port. With two boards attached, each probe sees both firmware drives and
                    // gets "D".
                    if (TryGetSmoothieboardMassStorageDevice(out existingSmoothieBoardDriveLetter))
                    {
                        if (TryGetSmoothieboardDriveLetter(existingSmoothieBoardDriveLetter, out smoothieDriveLetter))
                        {
                            if (smoothieDriveLetter == "D")
                            {
                                // For "D" the board is built with an empty port name, so its
                                // constructor returns before opening any port and ComPortNumber
                                // stays null.
                                SmoothieBoard board = new SmoothieBoard(string.Empty, smoothieDriveLetter);
                                newSmoothieBoards.Add(board);
                            }
                            else
                            {
                                // no errors so this is a smoothie board, register it
                                SmoothieBoard board;
                                // The constructor throws ArgumentException when the drive path is
                                // missing or the port fails the "ok" handshake.
                                // ArgumentNullException derives from ArgumentException, so a blank
                                // drive letter is also caught here, and in each case the port is
                                // skipped.
                                try
                                {
                                    board = new SmoothieBoard(potentialSmoothieComport, smoothieDriveLetter);
                                    newSmoothieBoards.Add(board);
                                }
                                catch (ArgumentException)
                                {
                                    continue;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without a matching mass-storage device the port is not treated as a
                        // board.
                        continue;
                    }
                }
            }
            
            // Kept boards come first, in QuaviDexNumber order, followed by new boards in discovery
            // order.
            List<IQuaviDexBasic> boards = new List<IQuaviDexBasic>();

            // add the existing bioBots
            if (existingQuaviDexBasics != null)
                boards.AddRange(existingQuaviDexBasics);

            // get new bioBots from the identified smoothieboards
            foreach (SmoothieBoard boardCandidate in newSmoothieBoards)
            {
                // Boards built for "D" have no open port, so they are added without the reset
                // handshake.
                if (boardCandidate.DriveLetter == "D")
                {
                    boards.Add(new QuaviDexBasic(boardCandidate));
                }
                else
                {
                    string resetResponse;
                    // A new board is kept only when the reset command succeeds and its reply
                    // matches the firmware regex; otherwise its port is closed and it is left out
                    // of the list.
                    if (boardCandidate.Execute(SmoothieboardCommandCodes.RESET, out resetResponse) && firmwareMessageReceivedRegex.Match(resetResponse).Success)
                    {
                        boards.Add(new QuaviDexBasic(boardCandidate));
                    }
                    else
                    {
                        // Disposing closes the port the constructor opened, so a rejected
                        // candidate does not keep it open.
                        boardCandidate.Dispose();
                    }
                }
            }

            return boards;
        }
        /// <summary>
        /// Finds the first Win32_DiskDrive with the board's vendor and product IDs. It then follows
        /// that drive through Win32_DiskPartition and Win32_LogicalDiskToPartition to a logical
        /// disk and returns that disk's DeviceID. Returns false when no such path exists, or when
        /// any exception is thrown while walking the partitions.
        /// </summary>
        private static bool TryGetSmoothieboardMassStorageDevice(out string diskDrive)
        {
            diskDrive = string.Empty;

            using (ManagementObjectSearcher hardDisks = new ManagementObjectSearcher("select * from Win32_DiskDrive"))
            {
                foreach (ManagementObject hd in hardDisks.Get().Cast<ManagementObject>().ToList())
                {
                    string vid, pid, deviceId;
                    if (hd.GetHardwareIdentifiers(out vid, out pid, out deviceId))
                    {
                        if (vid != SmoothieBoard.VendorId || pid != SmoothieBoard.ProductId)
                            continue;

                        try
                        {
                            foreach (ManagementBaseObject diskPartition in hd.GetRelated("Win32_DiskPartition"))
                            {
                                // The partition's DeviceID is placed in an ASSOCIATORS OF query to
                                // reach the logical disks mapped onto that partition.
                                using (ManagementObjectSearcher diskDrives = new ManagementObjectSearcher(
                                  "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + diskPartition["DeviceID"] + "'} "
                                  + "WHERE AssocClass = Win32_LogicalDiskToPartition"))
                                {
                                    foreach (ManagementBaseObject drive in diskDrives.Get().Cast<ManagementBaseObject>().ToList())
                                    {
                                        if (drive.ToString().Contains("Win32_LogicalDisk"))
                                        {
                                            // The first logical disk found ends the whole search,
                                            // so with several matching drives only the first is
                                            // reported.
                                            diskDrive = drive["DeviceID"].ToString();
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            return false;
                        }
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Identifies the firmware drive by its contents: any ready drive whose root holds both
        /// firmware.cur and firmware.bin counts. Exactly one such drive yields its DriveInfo.Name,
        /// such as "E:\"; two or more yield "D"; none yields false with an empty letter.
        /// </summary>
        private static bool TryGetSmoothieboardDriveLetter(string diskDrive, out string driveLetter)
        {
            driveLetter = string.Empty;
            List<string> drives = new List<string>();

            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // Drives that are not ready are skipped before their files are listed, since
                // listing them would fail.
                if (drive.IsReady)
                {
                    FileInfo[] files = drive.RootDirectory.GetFiles();

                    if (files.Any(f => f.Name == "firmware.cur") && files.Any(f => f.Name == "firmware.bin"))
                    {
                        drives.Add(drive.Name);
                    }
                }
            }

            if (drives.Count == 1)
            {
                driveLetter = drives[0];
                return true;
            }
            else if (drives.Count > 1)
            {
                driveLetter = "D";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the board with the lowest QuaviDexNumber, or null when the list is empty.
        /// </summary>
        private QuaviDexBasic FindFirstValidQuaviDex() { return QuaviDexBasics.Cast<QuaviDexBasic>().OrderBy(p => p.QuaviDexNumber).FirstOrDefault(); }
        /// <summary>
        /// Blocks the caller, polling FindFirstValidQuaviDex every 100 ms until a board appears or
        /// timeout seconds pass, and returns null on timeout. Because the watchers replace the
        /// list, a board plugged in while the caller waits is picked up. Each pass sleeps even
        /// after a board is found, so a successful call takes at least 100 ms.
        /// </summary>
        public QuaviDexBasic GetQuaviDexBasic(int timeout = 60)
        {
            QuaviDexBasic quaviDex = null;

            DateTime startTime = DateTime.UtcNow;
            while (quaviDex == null && ((DateTime.UtcNow - startTime).TotalSeconds <= timeout))
            {
                quaviDex = FindFirstValidQuaviDex();
                System.Threading.Thread.Sleep(100);
            }

            return quaviDex;
        }
        /// <summary>
        /// Returns null when the list is unset, otherwise a copy sorted by QuaviDexNumber; every
        /// entry is cast to QuaviDexBasic.
        /// </summary>
        public IList<QuaviDexBasic> GetQuaviDexBasicsInstant()
        {
            // The property is read once into a local, so a concurrent swap by OnPortsChanged
            // cannot replace the list between the null check and the sort.
            List<IQuaviDexBasic> foundBioBots = QuaviDexBasics;

            return foundBioBots == null ? null
              : foundBioBots.Cast<QuaviDexBasic>().OrderBy(p => p.QuaviDexNumber).ToList();
        }

        //Event Delegates
        private void InsertionWatcher_EventArrived(object sender, EventArrivedEventArgs e) { OnPortsChanged(QuaviDexBasicEventType.Insertion); }
        /// <summary>
        /// Both handlers only forward the event kind; the rescan decides what actually changed.
        /// </summary>
        private void RemovalWatcher_EventArrived(object sender, EventArrivedEventArgs e) { OnPortsChanged(QuaviDexBasicEventType.Removal); }
    }
    #endregion
    #region SmoothieBoard2
    /// <summary>
    /// Wraps one board's serial link. Construction validates the drive letter and opens the port
    /// with a handshake; Execute then sends one command line and reads until a reply with "ok" or
    /// an error marker arrives. An instance built with an empty port name holds no port, so Execute
    /// on it returns false.
    /// </summary>
    public class SmoothieBoard : IGCodeInterpreter, IDisposable
    {
        //Attributes
        private readonly string comPortName, driveLetter;
        /// <summary>
        /// Derived from the port name by GetComPortId; null when the port name is empty.
        /// </summary>
        private readonly int? comPortNumber;
        /// <summary>
        /// Matches "ok" anywhere in a reply, not only as a separate word.
        /// </summary>
        private readonly Regex okMessageReceivedRegex = new Regex("ok", RegexOptions.Compiled);

        private EventHandler<string> sentMessageDelegate, receivedMessageDelegate;
        /// <summary>
        /// Created by OpenConnection and closed by a failed handshake, Reset or Dispose; null when
        /// the port name was empty or after Dispose.
        /// </summary>
        private SerialPort port;

        //vid and pid for the smoothieboard on windows
        public const string VendorId = "1D50";
        /// <summary>
        /// Compared as strings with the identifiers GetHardwareIdentifiers reads from WMI in
        /// QuaviDexHardwareService.
        /// </summary>
        public const string ProductId = "6015";

        //Events
        public event EventHandler<string> SentMessageEvent
        {
            add { sentMessageDelegate += value; }
            remove { sentMessageDelegate -= value; }
        }
        public event EventHandler<string> ReceivedMessageEvent
        {
            add { receivedMessageDelegate += value; }
            remove { receivedMessageDelegate -= value; }
        }

        //Public Properties (All read-only)
        public string ComPortName { get { return comPortName; } }
        public int? ComPortNumber { get { return comPortNumber; } }
        public string DriveLetter { get { return driveLetter; } }

        /// <summary>
        /// Constructor for the smoothie board interaction(must provide comport name, drive letter)
        /// </summary>
        /// <param name="comPortName"></param>
        /// <param name="driveLetter"></param>
        public SmoothieBoard(string comPortName, string driveLetter)
        {
            // The checks run in a fixed order. An empty port name stops construction here with no
            // port. Otherwise a blank drive letter throws ArgumentNullException, a drive other
            // than "D" must exist as a directory, and a failed OpenConnection throws
            // ArgumentException with the port already closed.
            this.comPortName = comPortName;
            this.driveLetter = driveLetter;

            //If there isn't a port name, just ignore the request
            if (ComPortName == string.Empty)
                return;

            // strip the com port from the factory com port name
            this.comPortNumber = comPortName.GetComPortId();

            //Drive letter is null or whitespace, throw exception
            if (string.IsNullOrWhiteSpace(DriveLetter))
                throw new ArgumentNullException("DriveLetter");
            // Only the value "D" skips the existence check; a drive name such as "E:\" must exist
            // as a directory.
            if (driveLetter != "D")
            {
                //Drive letter does not exist, throw exception
                if (!(new DirectoryInfo(DriveLetter).Exists))
                    throw new ArgumentException("SmoothieBoard instance cannot be bound until after the magic chef is assigned a drive letter, try connecting to a USB port", "driveLetter");
            }

            //Attempt to connect to the com port
            if (!OpenConnection())
                throw new ArgumentException("Port might be invalid or unable to connect to, because it does not respond to smoothie board firmware query.", "driveLetter");
        }

        //Initiate port connection
        private bool OpenConnection()
        {
            //Grab port with given name (com3 or whatever) with general species port characteristic like baud rate
            port = new SerialPort(ComPortName, 19200, Parity.None, 8, StopBits.One)
            { WriteTimeout = -1, ReadTimeout = -1 };
            // The port runs at 19200 baud, 8 data bits, no parity and one stop bit. Read and write
            // timeouts of -1 mean no time limit, and serial errors are only written to the trace.
            port.ErrorReceived += ErrorReceiver;

            try
            {
                //Open port, send new line, read response
                port.Open();
                // Writing an empty string sends just the newline as a probe. With no read timeout,
                // the first Read blocks until at least one byte arrives, so a device that never
                // answers leaves the constructor waiting.
                port.WriteLine(string.Empty);

                byte[] buffer = new byte[128];
                string response = string.Empty;

                // Reading stops as soon as nothing is left in the buffer, so only the bytes that
                // have arrived by then are checked for "ok".
                do
                {
                    int bytesRead = port.Read(buffer, 0, 128);
                    if (bytesRead > 0)
                    {
                        response += Encoding.ASCII.GetString(buffer, 0, bytesRead);
                    }
                } while (port.BytesToRead > 0);

                //If the response includes ok, the board answered
                if (response.Contains("ok"))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }

            // A board that did not answer is not kept, so its port is closed again.
            port.Close();
            return false;
        }
        /// <summary>
        /// Succeeds only when TryWriteLine returned a reply free of error markers and that reply
        /// contains "ok"; the second test also rejects a reply equal to "unknown command" in any
        /// letter case. A TryWriteLine failure returns at once. A reply rejected here is reported
        /// through ReceivedMessageEvent.
        /// </summary>
        public bool Execute(string command, out string response)
        {
            if (!TryWriteLine(command, out response))
                return false;

            //The response must match ok and must not be an unknown command
            bool processSuccess = okMessageReceivedRegex.Match(response).Success && string.Compare(response, "unknown command", StringComparison.CurrentCultureIgnoreCase) != 0;
            if (!processSuccess)
            {
                receivedMessageDelegate?.Invoke(this, "Invalid Response: (Response: " + response + "ok not found)");
            }

            //return processSuccess, which is whether or not the response included ok
            return processSuccess;
        }

        //Writes a command to the port and reads its response
        private bool TryWriteLine(string message, out string response)
        {
            // Returns false with a null response when the port is missing or closed, or the
            // command is empty. Otherwise it drains stale bytes so an earlier reply cannot be read
            // as this one, writes the command with a newline and reads until an error marker or a
            // finished "ok" appears.
            response = null;

            //catch an arbitrary error on the port, and return false because an exception was thrown
            try
            {
                //if the port has not connected, return false
                if (port == null || !port.IsOpen)
                    return false;

                //if the command is null or empty, return false
                if (string.IsNullOrEmpty(message))
                    return false;

                //clear out the read buffer
                var bytes = new byte[128];
                while (port.BytesToRead > 0)
                {
                    //read into a byte array, clearing it out
                    port.Read(bytes, 0, bytes.Length);
                }

                string sentMsg = "Sent: " + message;
                Trace.WriteLine(sentMsg);

                port.WriteLine(message);
                
                // The sent event fires after the write and carries the same "Sent: " text written
                // to the trace.
                sentMessageDelegate?.Invoke(this, sentMsg);

                // With ReadTimeout -1 this loop waits for as long as the board stays silent; it
                // ends only through one of the two exits below or an exception, which the catch
                // turns into false.
                while (true)
                {
                    //wait until at least one byte has returned
                    int bytesRead = port.Read(bytes, 0, 128);
                    if (bytesRead > 0)
                    {
                        response += Encoding.ASCII.GetString(bytes, 0, bytesRead);
                        // "rror" matches both "Error" and "error". The test runs on the whole
                        // accumulated text after every chunk, so a marker split across two reads
                        // is still found.
                        if (response.Contains("rror") || response.Contains("unknown command") || response.Contains("ALARM"))
                        {
                            string recvMsg = "Recv: " + response;
                            Trace.WriteLine(recvMsg);

                            receivedMessageDelegate?.Invoke(this, recvMsg);
                            return false;
                        }

                        // "ok" must be followed by a space or a newline, and no bytes may be
                        // waiting. Example: chunks "o" and then "k\n" complete on the second read,
                        // while a bare "ok" keeps the loop reading.
                        if ((response.Contains("ok ") || response.Contains("ok\n")) && port.BytesToRead == 0)
                        {
                            break;
                        }
                    }
                }

                string recMsg = "Recv: " + response;
                Trace.WriteLine(recMsg);

                // The trace and the event get the reply with a "Recv: " prefix, while the caller
                // gets the text without it in response.
                receivedMessageDelegate?.Invoke(this, recMsg);
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return false;
            }
        }

        /// <summary>
        /// Sends the reset command, closes the port whatever the result, and blocks the calling
        /// thread for 40 seconds before returning. The port stays closed afterwards, so later
        /// Execute calls on this instance return false.
        /// </summary>
        public bool Reset(out string response)
        {
            bool success = Execute(SmoothieboardCommandCodes.RESET, out response);
            port.Close();
            System.Threading.Thread.Sleep(40000);

            return success;
        }

        /// <summary>
        /// Close the inner serial port
        /// </summary>
        public void Dispose()
        {
            // Calls after the first do nothing, because the port is then null.
            if (port != null)
                port.Close();
            port = null;
        }

        /// <summary>
        /// Writes to the trace when the port has an error.
        /// </summary>
        void ErrorReceiver(object sender, SerialErrorReceivedEventArgs e) { Trace.WriteLine(e); }
    }
    #endregion
    #endregion
    #region Public Interfaces
    /// <summary>
    /// Line-based command channel to a board; SmoothieBoard is its implementation in this file.
    /// </summary>
    public interface IGCodeInterpreter
    {
        event EventHandler<string> SentMessageEvent;
        event EventHandler<string> ReceivedMessageEvent;

        bool Execute(string command, out string response);
        bool Reset(out string response);

        string DriveLetter { get; }
        string ComPortName { get; }
        int? ComPortNumber { get; }
    }
    /// <summary>
    /// Operations a device exposes to callers. QuaviDexBasicTest implements them without hardware,
    /// and the hardware service stores QuaviDexBasic instances behind this interface.
    /// </summary>
    public interface IQuaviDexBasic
    {
        event StatusChangedEventHandler StatusChanged;
        event NewMessageEventHandler NewMessageEvent;
        void ReportStatus();
        void Reset();
        void Run(string zensazaProjectArchivePath, bool connectedHardware = true);
        void RunAsync(string zensazaProjectArchivePath, bool connectedHardware = true);
        void Cancel();
        bool Update(string firmwareDirectoryPath);
        void Reboot();
        void Home();
        void HomeZ();
        void HomeWithoutReferenceAdjustment();
        void HomeWhileMeasuringRAxisLength();
        void MoveRelative(double x, double y, double z);
        void MoveAbsolute(double x, double y, double z);
        void MoveAbsoluteZ(double z);
        void SetTipDetectorOffset(int ptIndex);
        void UpdateTipDetectorOffset(int ptIndex, double x, double y, double z);
        void GetCurrentPosition(out double x, out double y, out double z);
        void GetToolOffset(out double r, out double t);
        void GetToolOffsetRTZ(out double r, out double t, out double z);
        void SetToolOffsetRTZ(double r, double t, double z);
        void ClearToolOffset();
        void SetToolBarrelAngle(int toolIndex, float angle);
        void SetTipDetectorPositions(float rx, float ry, float tx, float ty, float maxZ, float halfMinZ, float quarterMinZ);
        void SetTipDetector2Positions(float rCenterDistance, float rCenterAngle, float tCenterDistance, float tCenterAngle, float rMax, float rMin, float tMax, float tMin, float zMax, float zMin);
        void SetStageCenter(float x, float y);
        void MeasureTip();
        void MeasureTipForStageLeveling();
        /// <summary>
        /// These default values apply only to calls made through the interface type;
        /// QuaviDexBasicTest's own ToolChange declares no defaults for the last two arguments.
        /// </summary>
        void ToolChange(int toolIndex, bool engageTurret = true, bool moveOffStage = true);
        void LoadMaterials(int toolIndex = 0);

        //Wear test methods
        void RunWearTest(int wearTestIdentifier, int numTimesToRunTest, bool connectedHardware = true);
        void RunWearTestAsync(int wearTestIdentifier, int numTimesToRunTest, bool connectedHardware = true);

        bool GetConfigurationSetting<T>(string setting, out T value);
        bool SetConfigurationSetting<T>(string setting, T value, bool reset = true);

        void MoveToStageEdgeCalibrationPosition();
        void SetStageEdgeCalibrationValues(double radiusTravelDistance);

        void GetDriveLetter(out string driveLetter);

        void GetEndstopStates();
        void GetTipDetectorStates();
        void GetTurretState();
    }
    #endregion
}

namespace QuaviDex.Basic.Automation
{
    public enum AutomationState { Idle, Error, InProgress }
}
