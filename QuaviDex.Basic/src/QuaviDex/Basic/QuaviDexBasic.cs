namespace QuaviDex.Basic
{
    using CALBETOR.Core.Geometry;
    using BAB_Service_Lib;
    using BAB_Service_Lib.Print.GCode;
    using BAB_Service_Lib.ServiceMethodImplementations;
    using BioAssemblyBot.Core;
    using BioAssemblyBot.Core.Action.Parameters;
    using BioAssemblyBot.Printing;
    using BioAssemblyBot.Printing.GCode;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    ///     Contains all tasks that can be completed by the Basic version of the machine.
    /// </summary>
    public sealed partial class QuaviDexBasic : IQuaviDexBasic
    {
        #region Fields

        /// <summary>
        /// Milliseconds that Run sleeps after reporting a command-generation exception. The
        /// Canceled status carrying the exception message therefore stays current for ten seconds
        /// before the cleanup step reports progress again.
        /// </summary>
        private const int ErrorMessageDisplayTime = 10000;

        /// <summary>
        /// Passed both to SliceProvider.Initialize and to the archive G-code generator; the code
        /// here does no arithmetic with it.
        /// </summary>
        private const float RobotRepeatability = 0.005f;

        /// <summary>
        /// Handed to every G-code generator. It is also the multiplier that turns a 0 to 1 fraction
        /// into the 0 to 100 progress value in Run and SendGCode, so a slicing fraction of 0.42 is
        /// reported as 42.
        /// </summary>
        private const float RobotMaximumSpeedInZ = 100f;

        /// <summary>
        /// Passed unchanged to the archive, wear-test and stage-level G-code generators as the Z
        /// stroke limit.
        /// </summary>
        private const float RobotMaximumStrokeLengthInZ = 25f;

        /// <summary>
        /// Five tools; ToolChange checks the matching index range 0 through 4 with its own literal
        /// bounds.
        /// </summary>
        private const int MaximumNumberOfTools = 5;

        private const string LevelingDataFileName = "leveling-data.json";

        /// <summary>
        /// Used only on the archive path in Run, where the project is added, its print job is
        /// started and the material load message is sent, in that order.
        /// </summary>
        private readonly QuaviDexBasicService _quaviDexService;

        /// <summary>
        /// Captures the run of digits, spaces, colons and slashes that follows "Build Date: " in
        /// the reply to the version command. GetCurrentBuildDate parses group 1, and an empty
        /// capture makes that parse throw.
        /// </summary>
        private readonly Regex _buildDateRegex = new Regex("Build Date: ([0-9 :/]*)", RegexOptions.Compiled);

        /// <summary>
        /// Applied to M114 replies. Callers read groups 1, 2 and 3 as X, Y and Z and parse each
        /// with double.Parse.
        /// </summary>
        private readonly Regex _posRegex = new Regex(StringTable.bq(1720848151), RegexOptions.Compiled);

        /// <summary>
        /// Applied to the M192 reply in GetToolOffset, where groups 1 and 2 become the two returned
        /// offsets after Match.Success is checked.
        /// </summary>
        private readonly Regex _toolOffsetRegex = new Regex(StringTable.bq(1720848071), RegexOptions.Compiled);

        /// <summary>
        /// Applied to the "M192 R0" reply in GetToolOffsetRTZ. Groups 1 to 3 are parsed as R, T and
        /// Z.
        /// </summary>
        private readonly Regex _toolOffsetRegexRTZ = new Regex(StringTable.bq(1720848101), RegexOptions.Compiled);

        /// <summary>
        /// Token of the source created for the latest task. Every blocking Wait uses it, so
        /// cancelling makes a pending Wait throw OperationCanceledException instead of blocking
        /// until the task ends.
        /// </summary>
        private CancellationToken _cancellationToken;

        /// <summary>
        /// Created once here so that Cancel has a source even before any task runs. StartPrintTask
        /// swaps in a fresh one for each task, so Cancel only ever signals the current operation.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// The single background operation in flight. IsHardwareBusy inspects it, and
        /// StartPrintTask refuses new work while it has not reached a final state.
        /// </summary>
        private Task _printTask;

        /// <summary>
        /// Shared between calling threads and the task. Most code replaces the whole object, while
        /// SetStatus edits its Operation and Message in place; Cancel and the finally blocks branch
        /// on its Operation.
        /// </summary>
        private QuaviDexBasicStatus _currentStatus;

        #endregion Fields

        /// <summary>
        ///     Initializes a new instance of the <see cref="QuaviDexBasic" /> class.
        /// </summary>
        /// <param name="gCodeInterpreter">The hardware that the Basic device will communicate with.</param>
        public QuaviDexBasic(IGCodeInterpreter gCodeInterpreter)
        {
            //Set initial state
            _cancellationToken = _cancellationTokenSource.Token;
            // Kept for the lifetime of this instance, so projects added by successive runs all go
            // to the same service object.
            _quaviDexService = new QuaviDexBasicService();

            //Set printer hardware
            QuaviDexHardware = gCodeInterpreter;

            //Wire up for GCode communication to interface
            QuaviDexHardware.SentMessageEvent += (o, s) => NewMessageEvent?.Invoke(s);
            // Both directions of hardware traffic reach the same NewMessageEvent. Subscribers see
            // commands sent and replies received interleaved in one stream, as plain strings,
            // without the sender.
            QuaviDexHardware.ReceivedMessageEvent += (o, s) => NewMessageEvent?.Invoke(s);

            //Determine initial status
            _currentStatus = QuaviDexHardware != null
                ? new QuaviDexBasicStatus(QuaviDexBasicOperation.Waiting, "Ready", 0)
                : new QuaviDexBasicStatus(
                    QuaviDexBasicOperation.Error,
                    string.Format(
                        "Contoso White Box is not connected to the computer.\nMake sure the COM port specified is {0} and the drive letter specified is {1} and try turning the device off and on again.",
                        gCodeInterpreter.ComPortNumber,
                        gCodeInterpreter.DriveLetter),
                    0);
            // Publishes the initial status chosen above through StatusChanged, provided a handler
            // is attached.
            ReportStatus();
        }

        #region Event Handlers

        /// <summary>
        ///     Handles updates to status.
        /// </summary>
        public event StatusChangedEventHandler StatusChanged;

        /// <summary>
        ///     Handles outgoing messages.
        /// </summary>
        public event NewMessageEventHandler NewMessageEvent;

        #endregion Event Handlers

        #region Properties

        /// <summary>
        ///     Gets the hardware.
        /// </summary>
        public IGCodeInterpreter QuaviDexHardware { get; }

        /// <summary>
        ///     Gets a value indicating whether or not hardware is available.
        /// </summary>
        public bool IsHardwareAvailable => QuaviDexHardware != null;

        /// <summary>
        ///     Gets a value indicating whether or not hardware is currently doing something.
        /// </summary>
        public bool IsHardwareBusy => _printTask != null && !_printTask.IsCompleted && !_printTask.IsCanceled && !_printTask.IsFaulted;

        #endregion

        #region Other Methods

        /// <summary>
        ///     Sets the operation and message of the current status and reports it.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <param name="message">The message.</param>
        public void SetStatus(QuaviDexBasicOperation operation, string message)
        {
            // With no status object there is nothing to edit, and SetStatus never creates one.
            if (_currentStatus == null)
            {
                return;
            }

            // The existing status object is changed in place rather than replaced, so Progress
            // keeps whatever value it had before.
            _currentStatus.Operation = operation;
            _currentStatus.Message = message;
            ReportStatus();
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            // Two instances are equal when their hardware reports the same COM port number,
            // whatever operation each is running. GetHashCode follows the same port number, so
            // equal instances hash alike.
            if (obj is QuaviDexBasic basic)
            {
                return basic.QuaviDexHardware.ComPortNumber == QuaviDexHardware.ComPortNumber;
            }

            // Any object that is not a QuaviDexBasic falls back to reference equality.
            return base.Equals(obj);
        }

        /// <inheritdoc />
        public override int GetHashCode() => QuaviDexHardware?.ComPortNumber == null ? 0 : QuaviDexHardware.ComPortNumber.Value;

        /// <summary>
        ///     Cancels current operation.
        /// </summary>
        public void Cancel()
        {
            // Canceled, Waiting and Unavailable mean there is nothing running to stop, so the call
            // is ignored.
            if (_currentStatus.Operation == QuaviDexBasicOperation.Canceled ||
                _currentStatus.Operation == QuaviDexBasicOperation.Waiting ||
                _currentStatus.Operation == QuaviDexBasicOperation.Unavailable)
            {
                return;
            }

            // An error is cleared rather than cancelled. ResetStatus picks Unavailable, Running or
            // Waiting "Ready" from the hardware state and reports it.
            if (_currentStatus.Operation == QuaviDexBasicOperation.Error)
            {
                ResetStatus();
                return;
            }

            // Only a Running status signals the token. Any other operation, such as
            // CalibrationRequired or one of the ...Retrieved states, falls through with no change.
            if (_currentStatus.Operation == QuaviDexBasicOperation.Running)
            {
                // Signals the current task's token. SendGCode checks it before each command and
                // then sends the end sequence, and a caller blocked in Wait on the same token is
                // released with OperationCanceledException.
                _cancellationTokenSource?.Cancel();
                // The status switches to Canceled at once, before the task has actually stopped.
                // SendGCode later replaces it with Waiting and a cancel message.
                _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Canceled, "Attempting to cancel what the device is doing", 0);
                ReportStatus();
            }
        }

        /// <summary>
        ///     Notify any interested subscribers of an update to the status.
        /// </summary>
        public void ReportStatus()
        {
            // With no subscriber or no status there is nothing to raise, so the method returns
            // without effect.
            if (_currentStatus == null || StatusChanged == null)
            {
                return;
            }

            // Subscribers receive the three parts separately, in the order operation, progress,
            // message, and never the status object itself.
            StatusChanged.Invoke(_currentStatus.Operation, _currentStatus.Progress, _currentStatus.Message);
        }

        /// <summary>
        ///     Sends a stop and reset command to the device.
        /// </summary>
        public void Reset()
        {
            // The reset runs as the print task. It is refused with an Error while another
            // operation is busy, and reported as Unavailable when no hardware exists.
            StartPrintTask(
                () =>
                {
                    _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Resetting device", 0);
                    ReportStatus();

                    var resetCommandBuilder = new StringBuilder();
                    // GCodes.Reset appends the command text to the builder. The whole text goes to
                    // the hardware in one Execute call, and its reply is discarded.
                    GCodes.Reset(resetCommandBuilder);
                    QuaviDexHardware.Execute(resetCommandBuilder.ToString(), out _);
                });

            // Blocks the caller until the reset task finishes. Cancelling the current token ends
            // the wait early with OperationCanceledException.
            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        ///     Starts the provided action as the device's print task.
        /// </summary>
        /// <param name="printTask">The action to run.</param>
        private void StartPrintTask(Action printTask)
        {
            // Without hardware no task is created, and the status becomes Unavailable with a
            // message from the string table.
            if (!IsHardwareAvailable)
            {
                _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Unavailable, StringTable.bq(1720847891), 0);
                ReportStatus();
                return;
            }

            // Only one operation may run at a time. A second request while the task is live is not
            // queued; it turns the status into Error instead.
            if (IsHardwareBusy)
            {
                _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Error, StringTable.bq(1720847811), 0);
                ReportStatus();
                return;
            }

            // A new source per task means that a cancel aimed at an earlier operation cannot reach
            // this one. The token field is updated before StartNew, so the caller's following Wait
            // observes the same token the task was started with.
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;
            // StartNew queues the action on the thread pool and returns at once. Callers that need
            // the result wait on _printTask themselves.
            _printTask = Task.Factory.StartNew(printTask, _cancellationToken);
        }

        /// <summary>
        ///     Runs the provided zensaza project archive.
        /// </summary>
        /// <param name="zensazaProjectArchivePath">Path to the zensaza archive.</param>
        /// <param name="connectedHardware">True if hardware is connected.</param>
        public void Run(string zensazaProjectArchivePath, bool connectedHardware = true)
        {
            // When called from RunAsync this runs on the task thread. The status text is a
            // string-table prefix followed by the archive path.
            _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, StringTable.bq(1720847837) + zensazaProjectArchivePath, 0);
            ReportStatus();

            //Determine filename
            var archiveBytes = File.ReadAllBytes(zensazaProjectArchivePath);
            ZensazaProjectArchive project;
            // Offline runs build the project with CreateProjectFromMetadata over a memory stream
            // of the bytes. Connected runs hand the raw bytes to the constructor.
            if (!connectedHardware)
            {
                using (var archiveStream = new MemoryStream(archiveBytes))
                {
                    // The stream is disposed as soon as this call returns, because the using block
                    // ends here.
                    project = ZensazaProjectArchive.CreateProjectFromMetadata(archiveStream, false, string.Empty);
                }
            }
            else
            {
                // The same bytes read above are used, so the archive file is read from disk only
                // once per run.
                project = new ZensazaProjectArchive(archiveBytes, string.Empty, false, string.Empty);
            }

            //The archive might be corrupted in some way
            if (project == null)
            {
                // A null project is reported as corruption. ResetStatus then replaces the Error
                // with the idle status that matches the hardware, so subscribers receive both
                // reports in turn.
                _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Error, "The requested model " + zensazaProjectArchivePath + " was corrupted", 0);
                ReportStatus();
                ResetStatus();
                return;
            }

            var projectName = project.ProjectName;

            // GetStagePointList reports its own Error when the device has no usable calibration
            // points. The run simply stops here, before any slicing.
            var stagePointList = GetStagePointList();
            if (stagePointList == null)
            {
                return;
            }

            //Initialize the slicer
            var sliceProvider = new SliceProvider();
            // The slicer works in the archive's own directory. A failed initialisation stops the
            // run with an Error before any slice is requested.
            if (!sliceProvider.Initialize(RobotRepeatability, Path.GetDirectoryName(zensazaProjectArchivePath)))
            {
                _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Error, "Unable to print " + zensazaProjectArchivePath + " because the slicer could not be initialized", 0);
                ReportStatus();
                ResetStatus();
                return;
            }

            // The same progress message is reused for every polling report below, while only the
            // percentage changes.
            var progressMessage = "Generating slices for " + projectName + "...";
            _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, progressMessage, 0);
            ReportStatus();

            //Slice
            if (project.Solids.Count > 0)
            {
                // Slicing is requested only when the archive holds solids; an archive without
                // solids goes straight to the service calls. A failed request reports an Error and
                // ends the run.
                if (!sliceProvider.RequestSlice(project.ProjectName, project.Id, project.ReceivedAt, project.FabricatedEntities, project.MaterialProperties, project.Solids, project.PrintContinuity, null))
                {
                    _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Error, "Unable to print " + zensazaProjectArchivePath + " because the slicer failed to process the 3D model", 0);
                    ReportStatus();
                    ResetStatus();
                    return;
                }

                // Polls until IsComplete returns true for this project name. The slicer is
                // identified by the project name, both here and in DeleteSlices.
                while (!sliceProvider.IsComplete(project.ProjectName))
                {
                    // Item1 of the progress tuple is a fraction scaled by 100, and the int cast
                    // truncates. For example 0.375 becomes 37.
                    var progressAsInt = (int)(RobotMaximumSpeedInZ * sliceProvider.GenerationProgress(project.ProjectName).Item1);
                    // Reports only when the progress rises, so repeated polls at the same
                    // percentage raise no event. If the status were null the lifted comparison
                    // would be false and nothing would be reported.
                    if (_currentStatus?.Progress < progressAsInt)
                    {
                        _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, progressMessage, progressAsInt);
                        ReportStatus();
                    }

                    // One poll per second.
                    Thread.Sleep(1000);
                }
            }

            // The project is registered with the service first. A print job is then started for
            // its Id with default reuse and combine options, and the material load message
            // follows.
            _quaviDexService.AddProject(project);
            _quaviDexService.StartPrintJob(project.Id, default(TipMeasurementReuse), default(CombineMaterialAssignments), string.Empty);
            _quaviDexService.SendMaterialLoadMessage(default(TipMeasurementReuse), default(CombineMaterialAssignments));

            // Computed from the device configuration before generation, because the generator
            // takes it as an input. It is 0 when the first tip detector coordinate or the second
            // one cannot be read.
            var tipDetectorAngleOffset = CalculateTipDetectorAngleOffset(project);

            //Generate
            progressMessage = "Generating commands for " + projectName + "...";
            _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, progressMessage, 0);
            ReportStatus();
            List<string> commandList = null;
            try
            {
                // The slicer is passed in, so deleting its slices and shutting it down both wait
                // until this call has returned.
                commandList = ZensazaProjectArchiveGCodeGenerator.Generate(project, sliceProvider, RobotRepeatability, RobotMaximumSpeedInZ, RobotMaximumStrokeLengthInZ, stagePointList, tipDetectorAngleOffset);
                // Generation is reported at 100. A fresh 0 is then reported under the completion
                // message, so the sending phase starts from a clean value.
                _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, progressMessage, 100);
                ReportStatus();

                // The progress message variable is not used here; the text is fixed.
                _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Command generation complete", 0);
                ReportStatus();
            }
            catch (Exception e)
            {
                // A generation failure is reported as Canceled rather than Error. commandList
                // stays null, so the final Run call sends nothing.
                _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Canceled, e.Message, 0);
                ReportStatus();

                // Holds this thread for ErrorMessageDisplayTime, so the message stays current
                // before the cleanup step overwrites it.
                Thread.Sleep(ErrorMessageDisplayTime);
            }

            //Cleanup
            try
            {
                // Deletes this project's slices and then the archive file itself, so the input
                // path no longer exists after a run. If a delete throws, the finally still reports
                // completion, but the exception then leaves Run before any command is sent.
                sliceProvider.DeleteSlices(project.ProjectName);
                File.Delete(zensazaProjectArchivePath);
            }
            finally
            {
                // Reported whether or not generation succeeded, with progress 100.
                _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Command generation complete", 100);
                ReportStatus();
            }

            // Shutdown comes after cleanup, so DeleteSlices still has a running slicer to talk to.
            sliceProvider.Shutdown();

            // Hands the list to the private overload. That overload strips endless commands for
            // offline runs and streams the rest to the hardware on this same thread.
            Run(commandList, projectName, connectedHardware);
        }

        /// <summary>
        ///     Calculates the tip detector angle offset of the device relative to the project.
        /// </summary>
        /// <param name="project">The project being printed.</param>
        /// <returns>The angle offset in degrees, or 0 if the configuration could not be read.</returns>
        private float CalculateTipDetectorAngleOffset(ZensazaProjectArchive project)
        {
            // The || short-circuits: if the first setting cannot be read, the second is never read
            // and the offset is 0. A setting that is simply absent still counts as read, with
            // value 0.
            if (!GetConfigurationSetting(StringTable.bq(1720847551), out float tipDetectorX) ||
                !GetConfigurationSetting(StringTable.bq(1720847433), out float tipDetectorY))
            {
                return 0f;
            }

            // The tip detector's polar angle in degrees, minus the project's stage angle. X 0 and
            // Y 50 give an atan2 of 90°, and a project angle of 30 leaves 60. Atan2 yields −180°
            // to 180° before the subtraction.
            return (float)(Math.Atan2(tipDetectorY, tipDetectorX) * (180.0 / Math.PI) - project.PolarStageRadiusTipDetectorAngle);
        }

        /// <summary>
        ///     Runs the provided zensaza project archive.
        /// </summary>
        /// <param name="zensazaProjectArchivePath">Path to the zensaza archive.</param>
        /// <param name="connectedHardware">True if hardware is connected.</param>
        public void RunAsync(string zensazaProjectArchivePath, bool connectedHardware = true)
        {
            //Don't even bother trying if a file name hasn't been supplied.
            if (string.IsNullOrEmpty(zensazaProjectArchivePath))
            {
                // Each early check reports an Error and then calls ResetStatus, so subscribers get
                // the reason followed by the idle status that fits the hardware.
                _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Error, "A zensaza project archive path was not supplied.", 0);
                ReportStatus();
                ResetStatus();
                return;
            }

            //If the file does not exist then stop and provide a progress update that something went wrong
            if (!File.Exists(zensazaProjectArchivePath))
            {
                // This check runs on the caller thread before any task is started, so a missing
                // file never occupies the device.
                _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Error, "The requested model " + zensazaProjectArchivePath + " does not exist", 0);
                ReportStatus();
                ResetStatus();
                return;
            }

            // Run executes on the background task. RunAsync returns without waiting, and results
            // arrive only through StatusChanged.
            StartPrintTask(() => Run(zensazaProjectArchivePath, connectedHardware));
        }

        /// <summary>
        ///     Waits for all tasks to complete, reporting progress at least once a second.
        /// </summary>
        /// <param name="tasks">The tasks to wait for.</param>
        /// <param name="progressAction">The action invoked to report progress.</param>
        public static async Task WhenAllShowProgress(ICollection<Task> tasks, Action<ICollection<Task>> progressAction)
        {
            // WhenAll over the collection completes once every task has finished, whether it ran
            // to completion, faulted or was cancelled.
            var allTasks = Task.WhenAll(tasks);
            // progressAction runs at least once, even for an empty collection, and runs again
            // after each wake-up.
            while (true)
            {
                progressAction(tasks);
                // Completion is checked after reporting, so the last report reflects the finished
                // state. The method returns normally even when some tasks faulted, because
                // allTasks itself is never awaited.
                if (allTasks.IsCompleted)
                {
                    return;
                }

                // Wakes when all tasks finish or after one second, whichever comes first, so
                // reports come at most about a second apart.
                await Task.WhenAny(allTasks, Task.Delay(1000));
            }
        }

        /// <summary>
        ///     Get a list of the current stage point list.
        /// </summary>
        public List<SixAxisPoint> GetStagePointList()
        {
            // Built up in the same order as the offsets are returned by ReadTipDetectorOffset.
            var points = new List<SixAxisPoint>();

            // The try covers both reading and converting. Any exception, including the
            // NotSupportedException raised for zero offsets, becomes the "not calibrated" Error
            // and a null result.
            try
            {
                //populate the stage point list.
                var tipDetectorPoints = ReadTipDetectorOffset();

                foreach (var point in tipDetectorPoints)
                {
                    // Each offset triple becomes the XYZ part. UVW starts at zero, and only W is
                    // set below.
                    var stagePoint = new SixAxisPoint(new Point3d(point[0], point[1], point[2]), new PointUVW(0, 0, 0));
                    // W is the point's polar angle in radians, shifted by π into the range 0 to
                    // 2π. A point at X 0, Y −10 has an atan2 of −π/2, so W becomes π/2.
                    stagePoint.UVW.W = (float)(Math.Atan2(stagePoint.XYZ.Y, stagePoint.XYZ.X) + Math.PI);
                    points.Add(stagePoint);
                }
            }
            catch
            {
                // Callers treat null as already reported and return without changing the status
                // again.
                _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Error, "Your device is not calibrated!", 0);
                ReportStatus();
                return null;
            }

            return points;
        }

        /// <summary>
        ///     Runs the wear test.
        /// </summary>
        /// <param name="wearTestIdentifier">WearTestEnum.</param>
        /// <param name="numTimesToRunTest">Number of times to run the test.</param>
        /// <param name="connectedHardware">True if hardware is connected.</param>
        public void RunWearTest(int wearTestIdentifier, int numTimesToRunTest, bool connectedHardware = true)
        {
            //Determine what this is and stop if the identifier provided is not valid
            if (!Enum.TryParse(wearTestIdentifier.ToString(), out WearTestEnum wearTestEnum) || !Enum.IsDefined(typeof(WearTestEnum), wearTestEnum) || wearTestEnum == WearTestEnum.Unknown || numTimesToRunTest <= 0)
            {
                // Reached when TryParse fails, when the number matches no member, when it is
                // Unknown, or when the count is zero or negative. Enum.TryParse accepts any
                // numeric string even if no member has that value, which is why IsDefined is also
                // checked.
                _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Error, $"The wear test identifier [{wearTestIdentifier}] and number of tests to run [{numTimesToRunTest}] are not valid.", 0);
                ReportStatus();
                ResetStatus();
                return;
            }

            // Reported before the stage points are read, so an uncalibrated StageLevel request
            // shows this message followed by the calibration Error.
            _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, $"Running wear test {wearTestEnum}...", 0);
            ReportStatus();

            // Only the StageLevel test needs calibration points. Every other test gets an empty
            // list, so an uncalibrated device can still run them.
            var stagePointList = new List<SixAxisPoint>();
            if (wearTestEnum == WearTestEnum.StageLevel)
            {
                // A null result means GetStagePointList has already reported the missing
                // calibration.
                stagePointList = GetStagePointList();
                if (stagePointList == null)
                {
                    return;
                }
            }

            //Generate commands
            var commands = WearTestGCodeGenerator.Generate(wearTestEnum, numTimesToRunTest, RobotMaximumSpeedInZ, RobotMaximumStrokeLengthInZ, stagePointList);

            //Determine the project name
            var projectName = $"{wearTestEnum}-{numTimesToRunTest}";
            // Names are the test name, the count and, for more than one run, "-Times". StageLevel
            // with 3 runs gives "StageLevel-3-Times", and with 1 run gives "StageLevel-1".
            if (numTimesToRunTest > 1)
            {
                projectName += "-Times";
            }

            // Runs synchronously on the current thread. RunWearTestAsync wraps this call in the
            // print task.
            Run(commands, projectName, connectedHardware);
        }

        /// <summary>
        ///     Asynchronous wear test runner.
        /// </summary>
        /// <param name="wearTestIdentifier">WearTestEnum.</param>
        /// <param name="numTimesToRunTest">Number of times to run the test.</param>
        /// <param name="connectedHardware">True if hardware is connected.</param>
        public void RunWearTestAsync(int wearTestIdentifier, int numTimesToRunTest, bool connectedHardware = true)
        {
            //Determine what this is and stop if the identifier provided is not valid
            if (!Enum.TryParse(wearTestIdentifier.ToString(), out WearTestEnum wearTestEnum) || !Enum.IsDefined(typeof(WearTestEnum), wearTestEnum) || wearTestEnum == WearTestEnum.Unknown || numTimesToRunTest <= 0)
            {
                // The same validation runs here on the caller thread, so bad input is reported
                // without starting a task. RunWearTest repeats it inside the task.
                _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Error, $"The wear test identifier [{wearTestIdentifier}] and number of tests to run [{numTimesToRunTest}] are not valid.", 0);
                ReportStatus();
                ResetStatus();
                return;
            }

            // The lambda captures the raw integer identifier, and RunWearTest parses it again.
            StartPrintTask(() => RunWearTest(wearTestIdentifier, numTimesToRunTest, connectedHardware));
        }

        /// <summary>
        ///     Runs the stage level test.
        /// </summary>
        /// <param name="stagePoints">Stage points to level against.</param>
        /// <param name="connectedHardware">True if hardware is connected.</param>
        public void RunStageLevelTest(List<SixAxisPoint> stagePoints, bool connectedHardware)
        {
            // This method does its own availability and busy checks because it does not go through
            // StartPrintTask. The commands are generated and sent on the calling thread.
            if (!IsHardwareAvailable)
            {
                _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Unavailable, "No QuaviDex Basic was available found to level.", 0);
                ReportStatus();
                return;
            }

            if (IsHardwareBusy)
            {
                // A busy device gets an Error status; the request is not queued.
                _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Error, "Devices are currently busy right now, please try leveling them.", 0);
                ReportStatus();
                return;
            }

            //Generate commands
            var commands = StageLevelTestGCodeGenerator.Generate(RobotMaximumSpeedInZ, RobotMaximumStrokeLengthInZ, stagePoints);

            // The fixed name "Stage Leveling" is what appears in the progress and cancel messages.
            Run(commands, "Stage Leveling", connectedHardware);
        }

        /// <summary>
        ///     Sends the provided commands to the device.
        /// </summary>
        /// <param name="gCodes">The commands to send.</param>
        /// <param name="projectName">The name of the project being run.</param>
        /// <param name="connectedHardware">True if hardware is connected.</param>
        private void Run(List<string> gCodes, string projectName, bool connectedHardware)
        {
            // Without connected hardware, commands that would never finish are filtered out first.
            // The null check keeps the filter from running on a null list.
            if (!connectedHardware && gCodes != null)
            {
                StripOutInfinitelyRunningCommands(ref gCodes);
            }

            // A null list comes, for example, from a failed generation on the archive path.
            // Nothing is sent and the current status is left as it is.
            if (gCodes == null)
            {
                return;
            }

            // Nothing is sent when the list is empty.
            if (!CollectionHelpers.HasItemsList(gCodes))
            {
                // An empty list, which can also result from the offline filter, returns the same
                // way.
                return;
            }

            // Uses the token of the current task, so Cancel on this instance stops the stream
            // between two commands.
            SendGCode(gCodes, QuaviDexHardware, _cancellationToken, projectName, connectedHardware);
        }

        /// <summary>
        ///     Removes the commands that would never finish without connected hardware.
        /// </summary>
        /// <param name="commandList">The command list to filter.</param>
        private static void StripOutInfinitelyRunningCommands(ref List<string> commandList)
        {
            // Builds a new list of the commands for which IsFiniteCommand returns true, in their
            // original order, and points the caller's reference at it. The list object that was
            // passed in is not modified.
            commandList = commandList.Where(IsFiniteCommand).ToList();
        }

        /// <summary>
        ///     Sends the commands one by one, reporting progress and honouring cancellation.
        /// </summary>
        /// <param name="gCodes">The commands to send.</param>
        /// <param name="hardware">The hardware to send them to.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="projectName">The name of the project being run.</param>
        /// <param name="connectedHardware">True if hardware is connected.</param>
        private void SendGCode(List<string> gCodes, IGCodeInterpreter hardware, CancellationToken cancellationToken, string projectName, bool connectedHardware)
        {
            // Guards the foreach below. The exception's parameter name comes from the string
            // table.
            if (gCodes == null)
            {
                throw new ArgumentNullException(StringTable.bq(1720846875));
            }

            // The count is fixed before the loop and only feeds the progress calculation.
            var commandCount = gCodes.Count;
            var commandIndex = 0;
            // Starts as null so that the first command always produces a report, because 0 differs
            // from null.
            int? lastReportedProgress = null;

            foreach (var command in gCodes)
            {
                // Cancellation is checked before each command, so a command that has already been
                // sent always completes. The rest of the list is abandoned.
                if (cancellationToken.IsCancellationRequested)
                {
                    // The end sequence comes from the generator base class. Offline runs strip its
                    // endless commands the same way as the main list.
                    var endCommands = GCodeGeneratorBase.GenerateEnd();
                    if (!connectedHardware)
                    {
                        StripOutInfinitelyRunningCommands(ref endCommands);
                    }

                    var endedSuccessfully = true;
                    // Every end command is sent even after an earlier one fails; the flag only
                    // selects which message is shown.
                    foreach (var endCommand in endCommands)
                    {
                        if (!hardware.Execute(endCommand, out _))
                        {
                            endedSuccessfully = false;
                        }
                    }

                    // Both messages share the string-table prefix and the project name; only the
                    // suffix differs between a clean and a failed ending.
                    var cancelMessage = endedSuccessfully
                        ? StringTable.bq(1720846894) + projectName + StringTable.bq(1720847804)
                        : StringTable.bq(1720846894) + projectName + StringTable.bq(1720846804);
                    // The status becomes Waiting rather than Canceled. A later Cancel is therefore
                    // ignored, and a new operation can start once this task finishes.
                    _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Waiting, cancelMessage, 0);
                    ReportStatus();
                    return;
                }

                // A command the hardware rejects ends the run with an Error status. No end
                // sequence is sent in this case.
                if (!hardware.Execute(command, out var response))
                {
                    _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Error, StringTable.bq(1720846839) + projectName + StringTable.bq(1720847804), 0);
                    ReportStatus();
                    return;
                }

                // Replies that begin with "<json>" carry operation parameters. The JSON is the
                // text between the opening tag and the first "</json>".
                if (response.StartsWith("<json>"))
                {
                    var jsonStart = "<json>".Length;
                    // The length is the closing tag's position minus the opening tag's length. For
                    // "<json>{}</json>" that is 8 − 6 = 2, so Substring(6, 2) yields "{}".
                    var jsonLength = response.IndexOf("</json>", StringComparison.Ordinal) - jsonStart;
                    var operationParameters = JsonConvert.DeserializeObject<OperationParameters>(response.Substring(jsonStart, jsonLength));
                    // The run stops for calibration only when the device asks for it and the
                    // measured and expected radius travel differ by more than 0.25. Expected 80.0
                    // against measured 79.6 (a gap of 0.4) stops; 79.9 (a gap of 0.1) continues.
                    if (operationParameters.IsCalibrationRequired && Math.Abs(operationParameters.ExpectedRadiusTravelDistance - operationParameters.RadiusTravelDistance) > 0.25)
                    {
                        // The measured distance itself becomes the message, formatted with the
                        // invariant culture so the decimal separator is always a period. No end
                        // sequence is sent.
                        _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.CalibrationRequired, operationParameters.RadiusTravelDistance.ToString(CultureInfo.InvariantCulture), 0);
                        ReportStatus();
                        return;
                    }
                }

                // Progress is the share of commands already completed, not counting this one,
                // times 100, with Math.Round rounding halves to even. For 400 commands, index 2
                // gives 0.5 and rounds to 0, and index 3 gives 0.75 and rounds to 1.
                var progress = (int)Math.Round((float)commandIndex / commandCount * RobotMaximumSpeedInZ);
                // Only a changed percentage is reported, so a long list raises about a hundred
                // events rather than one per command.
                if (progress != lastReportedProgress)
                {
                    _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, StringTable.bq(1720846768) + projectName + StringTable.bq(1720847804), progress);
                    ReportStatus();
                }

                // Both values advance only after a command has been sent and its reply checked.
                lastReportedProgress = progress;
                commandIndex++;
            }
        }

        /// <summary>
        ///     Resets the status according to the availability of the hardware.
        /// </summary>
        /// <param name="threadEnd">True if called at the end of the print task.</param>
        private void ResetStatus(bool threadEnd = false)
        {
            // Without hardware the status is Unavailable with an empty message, whatever threadEnd
            // says.
            if (!IsHardwareAvailable)
            {
                _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Unavailable, string.Empty, 0);
            }
            else if (IsHardwareBusy && !threadEnd)
            {
                // threadEnd lets a task reset its own status. Inside the task IsHardwareBusy is
                // still true, so without the flag a finishing task would report Running instead of
                // Ready.
                _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, string.Empty, 0);
            }
            else
            {
                // Waiting "Ready" is the idle state that Cancel ignores and that the next
                // operation starts from.
                _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Waiting, "Ready", 0);
            }

            // Always reported, even when the new status matches the old one.
            ReportStatus();
        }

        /// <summary>
        ///     Try to update the firmware.
        /// </summary>
        /// <param name="firmwareDirectoryPath">Directory containing the firmware files to update.</param>
        /// <returns>State of success.</returns>
        public bool Update(string firmwareDirectoryPath)
        {
            // Every validation and copy failure throws inside this try. Each such path ends in the
            // catch with an Error event and a false result.
            try
            {
                // Parameter Checking
                if (string.IsNullOrEmpty(firmwareDirectoryPath))
                {
                    // A null or empty path is rejected before any file system access.
                    throw new ArgumentNullException(nameof(firmwareDirectoryPath));
                }

                var firmwareDirectory = new DirectoryInfo(firmwareDirectoryPath);
                if (!firmwareDirectory.Exists)
                {
                    throw new ArgumentException("The provided firmware directory (" + firmwareDirectoryPath + ") is not accessible.", nameof(firmwareDirectoryPath));
                }

                // The directory must hold Marlin.hex, then a version.txt with a parseable date,
                // then a non-empty lights.json, checked in that order. The first missing item
                // decides the message.
                var firmwareFile = new FileInfo(Path.Combine(firmwareDirectory.FullName, "Marlin.hex"));
                if (!firmwareFile.Exists)
                {
                    throw new ArgumentException("The provided firmware directory (" + firmwareDirectoryPath + ") does not contain a Marlin.hex file.", nameof(firmwareFile));
                }

                var firmwareVersionFile = new FileInfo(Path.Combine(firmwareDirectory.FullName, "version.txt"));
                if (!firmwareVersionFile.Exists)
                {
                    throw new ArgumentException("The provided firmware directory (" + firmwareDirectoryPath + ") does not contain a version file.", nameof(firmwareVersionFile));
                }

                // The version file's whole text is parsed with the current culture's date rules
                // and compared with the device's build date below.
                if (!DateTime.TryParse(File.ReadAllText(firmwareVersionFile.FullName), out var firmwareDateTime))
                {
                    throw new ArgumentException("The version file " + firmwareVersionFile.FullName + " does not contain a valid date.", nameof(firmwareVersionFile));
                }

                var firmwareLightsFile = new FileInfo(Path.Combine(firmwareDirectory.FullName, "lights.json"));
                if (!firmwareLightsFile.Exists)
                {
                    throw new ArgumentException("The provided firmware directory (" + firmwareDirectoryPath + ") does not contain a lights.json file.", nameof(firmwareLightsFile));
                }

                var firmwareLightsContents = File.ReadAllText(firmwareLightsFile.FullName);
                // An empty lights.json is rejected. Its message and parameter name come from the
                // string table.
                if (firmwareLightsContents.Length <= 0)
                {
                    throw new ArgumentException(StringTable.bq(1720846681) + firmwareLightsFile.FullName + StringTable.bq(1720846397), StringTable.bq(1720850400));
                }

                //Ensure that we do not have the latest version already installed.
                var currentBuildDate = GetCurrentBuildDate();
                // If the installed build is as new as or newer than the files, nothing is copied
                // and no event is raised; the caller only sees false.
                if (currentBuildDate >= firmwareDateTime)
                {
                    return false;
                }

                //Determine the backup directory
                var backupDirectoryPath = Path.Combine(QuaviDexHardware.DriveLetter, "Backup", currentBuildDate.ToString("yyyy_MM_dd_HH_mm_ss"));
                // The backup folder on the device drive is named after the installed build date in
                // the pattern yyyy_MM_dd_HH_mm_ss. CreateDirectory does nothing if the folder
                // already exists.
                Directory.CreateDirectory(backupDirectoryPath);

                //Create the backup by copying the current firmware to a folder with a date of the firmware
                File.Copy(Path.Combine(QuaviDexHardware.DriveLetter, "Marlin.hex"), Path.Combine(backupDirectoryPath, "Marlin.hex"));
                // These copies do not overwrite. If a backup for the same build date already holds
                // these files, File.Copy throws, and the update stops before the firmware on the
                // device is replaced.
                File.Copy(Path.Combine(QuaviDexHardware.DriveLetter, "lights.json"), Path.Combine(backupDirectoryPath, "lights.json"));

                //Copy the new firmware file over and store the new setting
                File.Copy(firmwareFile.FullName, Path.Combine(QuaviDexHardware.DriveLetter, firmwareFile.Name), true);
                // The new lights content is stored as a configuration setting rather than copied
                // as a file. Reboot is passed as true, so the device reloads after this last step.
                SetConfigurationSetting(StringTable.bq(1720850361), firmwareLightsContents, true);
            }
            catch (Exception e)
            {
                // Raised directly on StatusChanged, so _currentStatus is left unchanged by a
                // failed update.
                StatusChanged?.Invoke(QuaviDexBasicOperation.Error, 0, e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        ///     Reads the build date of the firmware currently on the device.
        /// </summary>
        /// <returns>The build date.</returns>
        private DateTime GetCurrentBuildDate()
        {
            // The command carries its own trailing newline. A failed Execute becomes an
            // InvalidOperationException, which Update catches.
            if (!QuaviDexHardware.Execute("version\n", out var versionInformation))
            {
                throw new InvalidOperationException("Unable to check the current QuaviDex version.");
            }

            // If no build date is present, group 1 is empty and DateTime.Parse throws
            // FormatException. Parsing uses the current culture.
            return DateTime.Parse(_buildDateRegex.Match(versionInformation).Groups[1].Value);
        }

        /// <summary>
        ///     Soft reset the device and reload firmware from the most recently loaded configuration file.
        /// </summary>
        public void Reboot() => QuaviDexHardware.Reset(out _);

        /// <summary>
        ///     Home the x, y, and z axes
        /// </summary>
        public void Home()
        {
            //If we're currently re-leveling, restore the default stage center.
            ResetStageCenter();

            // ResetStageCenter has already run on the calling thread, and it may start and wait
            // for its own SetStageCenter task. That task has therefore finished before this one is
            // requested.
            StartPrintTask(
                () =>
                {
                    // The hardware step sits in a try. Its catch turns an
                    // InvalidOperationException into an Error status, and its finally resets to
                    // idle unless an Error was set. Success ends as Waiting "Ready", while a
                    // failure leaves the Error visible.
                    try
                    {
                        _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Homing stage reference...", 0);
                        ReportStatus();

                        var homeCommandBuilder = new StringBuilder();
                        // Home passes true for all three flags, whereas HomeZ passes false, false,
                        // true.
                        GCodes.Home(homeCommandBuilder, true, true, true);

                        // A false result from Execute is turned into an exception so that the
                        // catch below reports it the same way as any other failure.
                        if (!QuaviDexHardware.Execute(homeCommandBuilder.ToString(), out _))
                        {
                            throw new InvalidOperationException(
                                $"{nameof(QuaviDexBasic)}.{nameof(Home)}() failed to execute because the hardware reported a failure.");
                        }
                    }
                    catch (InvalidOperationException exception)
                    {
                        SetStatus(QuaviDexBasicOperation.Error, exception.Message);
                    }
                    finally
                    {
                        // ResetStatus(true) is used because this code runs inside the
                        // still-running task.
                        if (_currentStatus.Operation != QuaviDexBasicOperation.Error)
                        {
                            ResetStatus(true);
                        }
                    }
                });

            // The caller blocks until homing ends or the token is cancelled.
            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        ///     Home the z-axis
        /// </summary>
        public void HomeZ()
        {
            // Unlike the full home, HomeZ does not restore the stage center first.
            StartPrintTask(
                () =>
                {
                    try
                    {
                        _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Homing z-axis...", 0);
                        ReportStatus();

                        var homeCommandBuilder = new StringBuilder();
                        // Only the third flag is set.
                        GCodes.Home(homeCommandBuilder, false, false, true);

                        if (!QuaviDexHardware.Execute(homeCommandBuilder.ToString(), out _))
                        {
                            throw new InvalidOperationException(
                                $"{nameof(QuaviDexBasic)}.{nameof(HomeZ)}() failed to execute because the hardware reported a failure.");
                        }
                    }
                    catch (InvalidOperationException exception)
                    {
                        SetStatus(QuaviDexBasicOperation.Error, exception.Message);
                    }
                    finally
                    {
                        if (_currentStatus.Operation != QuaviDexBasicOperation.Error)
                        {
                            ResetStatus(true);
                        }
                    }
                });

            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        ///     Home the x, y, and z axes without applying the radius offset by moving to the radius endstops and setting their
        ///     position as 0
        /// </summary>
        public void HomeWithoutReferenceAdjustment()
        {
            //If we're currently re-leveling, restore the default stage center.
            ResetStageCenter();

            // Like Home, this variant restores the default stage center before starting, then uses
            // the same error and reset pattern.
            StartPrintTask(
                () =>
                {
                    try
                    {
                        _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Measuring R-Axis Capacity (Could be up to 60 Seconds)", 0);
                        ReportStatus();

                        var homeCommandBuilder = new StringBuilder();
                        // Uses the dedicated GCodes routine with all three flags set, and sends
                        // the result in one Execute call.
                        GCodes.HomeWithoutReferenceAdjustment(homeCommandBuilder, true, true, true);

                        if (!QuaviDexHardware.Execute(homeCommandBuilder.ToString(), out _))
                        {
                            throw new InvalidOperationException(
                                $"{nameof(QuaviDexBasic)}.{nameof(Home)}() failed to execute because the hardware reported a failure.");
                        }
                    }
                    catch (InvalidOperationException exception)
                    {
                        SetStatus(QuaviDexBasicOperation.Error, exception.Message);
                    }
                    finally
                    {
                        if (_currentStatus.Operation != QuaviDexBasicOperation.Error)
                        {
                            ResetStatus(true);
                        }
                    }
                });

            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        ///     Home the x, y, and z axes
        /// </summary>
        public void HomeWhileMeasuringRAxisLength()
        {
            //If we're currently re-leveling, restore the default stage center.
            ResetStageCenter();

            // Also restores the stage center first. The reply of this command is then inspected
            // rather than discarded.
            StartPrintTask(
                () =>
                {
                    try
                    {
                        _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Homing stage reference...", 0);
                        ReportStatus();

                        var homeCommandBuilder = new StringBuilder();
                        // This routine takes no flags.
                        GCodes.HomeWhileMeasuringRAxisLength(homeCommandBuilder);

                        // The reply is kept because it may carry the measured endstop data in a
                        // JSON block.
                        if (!QuaviDexHardware.Execute(homeCommandBuilder.ToString(), out var endstopState))
                        {
                            throw new InvalidOperationException(
                                $"{nameof(QuaviDexBasic)}.{nameof(Home)}() failed to execute because the hardware reported a failure.");
                        }

                        // Only a reply that contains both tags is forwarded. Otherwise the
                        // operation ends as plain idle.
                        if (endstopState.Contains("<json>") && endstopState.Contains("</json>"))
                        {
                            // The first Remove cuts everything after the first character of the
                            // closing tag, and the second cuts the text before the opening tag.
                            // The opening index taken from the untouched string still applies,
                            // because only the tail was removed first.
                            endstopState = endstopState.Remove(endstopState.IndexOf("</json>") + 1).Remove(0, endstopState.IndexOf("<json>"));
                            // The result reaches subscribers only through this report. The finally
                            // block then calls ResetStatus(true), which replaces it with Waiting
                            // "Ready".
                            SetStatus(QuaviDexBasicOperation.RAxisLengthMeasured, endstopState);
                        }
                    }
                    catch (InvalidOperationException exception)
                    {
                        SetStatus(QuaviDexBasicOperation.Error, exception.Message);
                    }
                    finally
                    {
                        if (_currentStatus.Operation != QuaviDexBasicOperation.Error)
                        {
                            ResetStatus(true);
                        }
                    }
                });

            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        ///     Move the tool to the provided coordinates relative to their current location.
        /// </summary>
        /// <param name="x">The x-axis position.</param>
        /// <param name="y">The y-axis position.</param>
        /// <param name="z">The z-axis position.</param>
        public void MoveRelative(double x, double y, double z)
        {
            // The switch to relative mode, the move and the switch back are built into one string
            // and sent in one Execute call, so the device is back in absolute mode when it
            // finishes.
            StartPrintTask(
                () =>
                {
                    _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Moving to relative position...", 0);
                    ReportStatus();

                    var moveRelativeCommandBuilder = new StringBuilder();
                    GCodes.SetCoordinateMode(moveRelativeCommandBuilder, CoordinateMode.Relative);
                    // Each axis is formatted with up to three decimals, so 1.23456 becomes 1.235.
                    // The move runs at feed 3600.
                    moveRelativeCommandBuilder.Append($"G0 X{x:#.###} Y{y:#.###} Z{z:#.###} F3600\n");
                    GCodes.SetCoordinateMode(moveRelativeCommandBuilder, CoordinateMode.Absolute);
                    // Both the success flag and the reply are ignored.
                    QuaviDexHardware.Execute(moveRelativeCommandBuilder.ToString(), out _);
                });

            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        ///     Move the tool to the provided absolute coordinates.
        /// </summary>
        /// <param name="x">The x-axis position.</param>
        /// <param name="y">The y-axis position.</param>
        /// <param name="z">The z-axis position.</param>
        public void MoveAbsolute(double x, double y, double z)
        {
            StartPrintTask(
                () =>
                {
                    try
                    {
                        _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Moving to absolute position...", 0);
                        ReportStatus();

                        var moveAbsoluteCommandBuilder = new StringBuilder();
                        // An absolute move at feed 60 through GoLinearly, wrapped in the same
                        // error and reset pattern as homing.
                        GCodes.GoLinearly(moveAbsoluteCommandBuilder, x, y, z, 60);

                        if (!QuaviDexHardware.Execute(moveAbsoluteCommandBuilder.ToString(), out _))
                        {
                            throw new InvalidOperationException(
                                $"{nameof(QuaviDexBasic)}.{nameof(Home)}() failed to execute because the hardware reported a failure.");
                        }
                    }
                    catch (InvalidOperationException exception)
                    {
                        SetStatus(QuaviDexBasicOperation.Error, exception.Message);
                    }
                    finally
                    {
                        if (_currentStatus.Operation != QuaviDexBasicOperation.Error)
                        {
                            ResetStatus(true);
                        }
                    }
                });

            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        ///     Move the tool to the provided z coordinate.
        /// </summary>
        /// <param name="z">The z-axis position.</param>
        public void MoveAbsoluteZ(double z)
        {
            StartPrintTask(
                () =>
                {
                    _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Moving to absolute z position...", 0);
                    ReportStatus();

                    // Only Z is named, so X and Y keep their position. The result of Execute is
                    // ignored.
                    QuaviDexHardware.Execute($"G0 Z{z:#.###} F3600", out _);
                });

            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        ///     Read the printer's tip detector offsets.
        /// </summary>
        /// <returns>An enumerable of the tip detector offsets, nulls will be returned in the case of errors.</returns>
        public List<double[]> ReadTipDetectorOffset()
        {
            var tipDetectorOffsets = new List<double[]>();

            // The JSON firmware config sits at the root of the device drive. A missing file leads
            // straight to the uncalibrated exception below.
            var firmwareConfigFileName = Path.Combine(QuaviDexHardware.DriveLetter, "firmware.config");
            if (File.Exists(firmwareConfigFileName))
            {
                // JObject.Parse throws on malformed JSON, and that exception propagates to the
                // caller.
                var outerObject = JObject.Parse(File.ReadAllText(firmwareConfigFileName));

                //If the level object does not exist, just go
                var levelCommandObject = outerObject["M186"];
                // The expected layout is an "M186" object holding an "XYZ" array, with one
                // three-number array per calibration point.
                if (levelCommandObject != null)
                {
                    //Try and convert into the data we want
                    if (levelCommandObject["XYZ"] is JArray xyzDataArray)
                    {
                        //Loop through every position the machine has found and see if it has a valid value
                        for (var i = 0; i < xyzDataArray.Count; i++)
                        {
                            //Convert the point offset to data
                            if (!(xyzDataArray[i] is JArray offsetData) || offsetData.Count != 3)
                            {
                                //Nothing has been set, this point is invalid so just skip
                                continue;
                            }

                            //Try to set the values as coordinates
                            try
                            {
                                // Value<double> throws on entries it cannot convert, and the empty
                                // catch turns that into a skip. Valid points keep their relative
                                // order, but their positions shift down when earlier entries are
                                // skipped.
                                tipDetectorOffsets.Add(new[] { offsetData[0].Value<double>(), offsetData[1].Value<double>(), offsetData[2].Value<double>() });
                            }
                            catch
                            {
                                //Just skip if this is corrupted, otherwise we'll save wrong values.
                            }
                        }
                    }
                }
            }

            // Zero usable points, for any reason, counts as uncalibrated. GetStagePointList
            // catches this exception.
            if (tipDetectorOffsets.Count() == 0)
            {
                throw new NotSupportedException("Device appears to be uncalibrated, please calibrate your device and try again.");
            }

            return tipDetectorOffsets;
        }

        /// <summary>
        ///     Update the position of the supplied tip detector offset
        /// </summary>
        /// <param name="ptIndex">The index of the point to update.</param>
        /// <param name="x">The x-axis position.</param>
        /// <param name="y">The y-axis position.</param>
        /// <param name="z">The z-axis position.</param>
        public void UpdateTipDetectorOffset(int ptIndex, double x, double y, double z)
        {
            var firmwareConfigFileName = Path.Combine(QuaviDexHardware.DriveLetter, "firmware.config");
            JObject outerObject;
            // A missing file starts from an empty object, so this method can also create the
            // config.
            if (File.Exists(firmwareConfigFileName))
            {
                outerObject = JObject.Parse(File.ReadAllText(firmwareConfigFileName));
            }
            else
            {
                outerObject = new JObject();
            }

            //If the level object does not exist, create it, so we have a valid thing to work with
            if (!(outerObject["M186"] is JObject levelCommandObject))
            {
                // Also replaces an "M186" value that exists but is not an object.
                levelCommandObject = new JObject();
                outerObject["M186"] = levelCommandObject;
            }

            //Now, if the array does not exist, or doesn't have enough data, create it.
            var pointCountToInsert = ptIndex + 1;
            var xyzDataArray = levelCommandObject["XYZ"] as JArray;
            // The output is as long as the larger of ptIndex + 1 and the existing array. Two
            // stored points with ptIndex 4 give 5 entries; six stored points with ptIndex 1 keep
            // all 6.
            if (xyzDataArray != null && xyzDataArray.Count > pointCountToInsert)
            {
                pointCountToInsert = xyzDataArray.Count;
            }

            // The array is rebuilt from scratch and replaces the old one, rather than being edited
            // in place.
            var outputPointArray = new JArray();

            //Figure out what we know, and where to put it.
            for (var i = 0; i < pointCountToInsert; i++)
            {
                double[] pointData;
                // The target index gets the new coordinates whatever was stored there before.
                if (i == ptIndex)
                {
                    pointData = new[] { x, y, z };
                }
                else
                {
                    if (xyzDataArray != null && xyzDataArray.Count > i)
                    {
                        // Existing triples are copied. Malformed or non-numeric entries become [0,
                        // 0, 0], and so do gap entries: with two stored points and ptIndex 4,
                        // entries 2 and 3 are written as zeros.
                        if (xyzDataArray[i] is JArray bufferPointData && bufferPointData?.Count == 3)
                        {
                            try
                            {
                                pointData = new[] { bufferPointData[0].Value<double>(), bufferPointData[1].Value<double>(), bufferPointData[2].Value<double>() };
                            }
                            catch
                            {
                                pointData = new double[3];
                            }
                        }
                        else
                        {
                            //Assume we do not have valid data for this point.
                            pointData = new double[3];
                        }
                    }
                    else
                    {
                        //Assume we don't have any data here, and we need to write a filler value
                        pointData = new double[3];
                    }
                }

                outputPointArray.Add(new JArray(pointData));
            }

            levelCommandObject["XYZ"] = outputPointArray;

            // The whole document is written back, so other keys in the file are kept but
            // reformatted by JObject.ToString.
            File.WriteAllText(firmwareConfigFileName, outerObject.ToString());
        }

        /// <summary>
        ///     Set the printer's tip detector offset.
        /// </summary>
        /// <param name="ptIndex">The index of the point to set.</param>
        public void SetTipDetectorOffset(int ptIndex)
        {
            StartPrintTask(
                () =>
                {
                    try
                    {
                        _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Setting coordinate as shelter reference...", 0);
                        ReportStatus();

                        var posX = 0.0;
                        var posY = 0.0;
                        var posZ = 0.0;

                        // M114 reports the current position. A failed Execute becomes an
                        // InvalidOperationException and then an Error status.
                        if (!QuaviDexHardware.Execute("M114", out var response))
                        {
                            // set status to error
                            throw new InvalidOperationException(
                                $"{nameof(QuaviDexBasic)}.{nameof(SetTipDetectorOffset)}() failed to execute because the hardware reported a failure.");
                        }

                        // Parse response
                        var match = _posRegex.Match(response);
                        // Groups 1 to 3 of the position pattern are read as X, Y and Z with
                        // double.Parse.
                        posX = double.Parse(match.Groups[1].Value);
                        posY = double.Parse(match.Groups[2].Value);
                        posZ = double.Parse(match.Groups[3].Value);

                        // Update config file
                        UpdateTipDetectorOffset(ptIndex, posX, posY, posZ);

                        // The position becomes both the stored offset for ptIndex and the Waiting
                        // message. There is no finally reset here, so this message stays the
                        // current status.
                        _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Waiting, $"Stage X {posX} Y {posY} Z {posZ}", 0);
                        ReportStatus();
                    }
                    catch (InvalidOperationException exception)
                    {
                        SetStatus(QuaviDexBasicOperation.Error, exception.Message);
                    }
                });

            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        ///     Get the current position and return X, Y, and Z values.
        /// </summary>
        public void GetCurrentPosition(out double x, out double y, out double z)
        {
            // These locals are captured by the lambda and written by the task. The out parameters
            // are copied only after Wait, so they stay zero if no reply matched.
            var posX = 0.0;
            var posY = 0.0;
            var posZ = 0.0;

            StartPrintTask(
                () =>
                {
                    _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Obtaining Position...", 0);
                    ReportStatus();

                    // Up to ten M114 queries are sent, and the first reply the pattern matches
                    // wins. A failed Execute ends the task at once.
                    for (var i = 0; i < 10; i++)
                    {
                        if (!QuaviDexHardware.Execute("M114", out var response))
                        {
                            return;
                        }

                        // Parse response
                        var match = _posRegex.Match(response);
                        // A reply that does not match just leads to another query.
                        if (match.Success)
                        {
                            posX = double.Parse(match.Groups[1].Value);
                            posY = double.Parse(match.Groups[2].Value);
                            posZ = double.Parse(match.Groups[3].Value);
                            break;
                        }
                    }

                    _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Waiting, $"Stage X {posX} Y {posY} Z {posZ}", 0);
                    ReportStatus();
                });

            _printTask.Wait(_cancellationToken);
            // Copied only after Wait has returned, so the values come from the finished task.
            x = posX;
            y = posY;
            z = posZ;
        }

        /// <summary>
        ///     Get the current tool offset and return the R and T values.
        /// </summary>
        public void GetToolOffset(out double r, out double t)
        {
            var offsetX = 0.0;
            var offsetY = 0.0;

            StartPrintTask(
                () =>
                {
                    _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Obtaining Tool Offset...", 0);
                    ReportStatus();

                    // A failed Execute ends the task, and both outputs remain 0.
                    if (!QuaviDexHardware.Execute("M192", out var response))
                    {
                        return;
                    }

                    // Parse response
                    var match = _toolOffsetRegex.Match(response);
                    // Parsed only after a successful match.
                    if (match.Success)
                    {
                        offsetX = double.Parse(match.Groups[1].Value);
                        offsetY = double.Parse(match.Groups[2].Value);
                        _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Waiting, $"Tool Offset X {offsetX} Y {offsetY}", 0);
                    }
                    else
                    {
                        // A reply that does not match is reported in full as an Error, and the
                        // outputs stay 0.
                        _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Error, $"Could not get the tool offset!  Reply from device: \n{response}", 0);
                    }

                    ReportStatus();
                });

            _printTask.Wait(_cancellationToken);
            // The first captured value becomes r and the second becomes t.
            r = offsetX;
            t = offsetY;
        }

        /// <summary>
        /// Queries with "M192 R0" and returns R, T and Z from groups 1 to 3, leaving all three at 0
        /// if Execute fails. The outputs are copied after the task has finished.
        /// </summary>
        public void GetToolOffsetRTZ(out double r, out double t, out double z)
        {
            var offsetR = 0.0;
            var offsetT = 0.0;
            var offsetZ = 0.0;

            StartPrintTask(
                () =>
                {
                    _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Obtaining Tool Offset...", 0);
                    ReportStatus();

                    // The query differs from GetToolOffset's plain "M192" and is matched with its
                    // own pattern.
                    if (!QuaviDexHardware.Execute("M192 R0", out var response))
                    {
                        return;
                    }

                    // Parse response
                    var match = _toolOffsetRegexRTZ.Match(response);
                    offsetR = double.Parse(match.Groups[1].Value);
                    offsetT = double.Parse(match.Groups[2].Value);
                    offsetZ = double.Parse(match.Groups[3].Value);
                    // Reported as Waiting with all three values.
                    _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Waiting, $"Tool Offset R {offsetR} T {offsetT} Z {offsetZ}", 0);

                    ReportStatus();
                });

            _printTask.Wait(_cancellationToken);
            r = offsetR;
            t = offsetT;
            z = offsetZ;
        }

        /// <summary>
        /// Sets all three offsets through one M192 command built from the given values, running as
        /// the print task.
        /// </summary>
        public void SetToolOffsetRTZ(double r, double t, double z)
        {
            StartPrintTask(
                () =>
                {
                    _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Setting Tool Offset RTZ...", 0);
                    ReportStatus();

                    // The command text is sent exactly as written, with r, t and z formatted by
                    // the current culture; the reply is ignored.
                    QuaviDexHardware.Execute($"M192 R0 Q0 R{r}  S0 Q0    T{t}    R0 S0    Z{z}", out _);
                });

            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        ///     Clear the tool offsets using geometry offset value.
        /// </summary>
        public void ClearToolOffset()
        {
            StartPrintTask(
                () =>
                {
                    _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Setting device tool offset to 0", 0);
                    ReportStatus();

                    // Zeroes all three offsets in one command, ignoring the reply.
                    QuaviDexHardware.Execute("M192 R0.0 T0.0 Z0.0", out _);
                    // ResetStatus(true) is needed here because this code still runs inside the
                    // task.
                    ResetStatus(true);
                });

            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        ///     Change the tool offset to the next available barrel.
        /// </summary>
        /// <param name="toolIndex">The tool barrel to switch to.</param>
        /// <param name="engageTurret">Whether or not the turret should engage.</param>
        /// <param name="moveOffStage">Whether or not the tool should move off the stage after cannula calibration.</param>
        public void ToolChange(int toolIndex, bool engageTurret, bool moveOffStage)
        {
            // Accepts 0 to 4, five barrels, matching MaximumNumberOfTools. Any other index returns
            // with no status change and no task.
            if (toolIndex < 0 || toolIndex > 4)
            {
                return;
            }

            StartPrintTask(
                () =>
                {
                    try
                    {
                        _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, $"Preparing tool {toolIndex}...", 0);
                        ReportStatus();

                        var toolChangeBuilder = new StringBuilder();
                        // GCodes.ToolChange builds the command from the index and both flags, and
                        // the result goes to the hardware in one Execute call.
                        GCodes.ToolChange(toolChangeBuilder, toolIndex, engageTurret, moveOffStage);

                        if (!QuaviDexHardware.Execute(toolChangeBuilder.ToString(), out _))
                        {
                            // The message names the requested tool and the index one below it.
                            throw new InvalidOperationException($"{nameof(QuaviDexBasic)}.{nameof(ToolChange)}() failed to execute because hardware failed to transition to tool #{toolIndex} from tool #{toolIndex - 1}");
                        }
                    }
                    catch (InvalidOperationException exception)
                    {
                        SetStatus(QuaviDexBasicOperation.Error, exception.Message);
                    }
                    finally
                    {
                        if (_currentStatus.Operation != QuaviDexBasicOperation.Error)
                        {
                            ResetStatus(true);
                        }
                    }
                });

            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        ///     Sets the tool barrel angle offset indicated.
        /// </summary>
        public void SetToolBarrelAngle(int toolIndex, float angle)
        {
            StartPrintTask(
                () =>
                {
                    _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, $"Setting device tool #{toolIndex} barrel angle to...", 0);
                    ReportStatus();

                    try
                    {
                        var barrelAngleBuilder = new StringBuilder();
                        // The tool index picks a letter by character code, 65 + index, so tool 0
                        // is 'A'. Tool 2 with angle 12.5 sends "M805 C12.5"; the index is not
                        // range-checked here.
                        barrelAngleBuilder.Append($"M805 {(char)(65 + toolIndex)}{angle}");

                        if (!QuaviDexHardware.Execute(barrelAngleBuilder.ToString(), out _))
                        {
                            throw new InvalidOperationException($"{nameof(QuaviDexBasic)}.{nameof(SetToolBarrelAngle)}() failed to execute because hardware failed to set tool #{toolIndex} barrel angle offset to {angle}.");
                        }
                    }
                    catch (InvalidOperationException exception)
                    {
                        SetStatus(QuaviDexBasicOperation.Error, exception.Message);
                    }
                    finally
                    {
                        if (_currentStatus.Operation != QuaviDexBasicOperation.Error)
                        {
                            ResetStatus(true);
                        }
                    }
                });

            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        ///     Sets the tip detector positions.
        /// </summary>
        /// <param name="rx">The r x position.</param>
        /// <param name="ry">The r y position.</param>
        /// <param name="tx">The t x position.</param>
        /// <param name="ty">The t y position.</param>
        /// <param name="maxZ">The maximum z.</param>
        /// <param name="halfMinZ">The half minimum z.</param>
        /// <param name="quarterMinZ">The quarter minimum z.</param>
        public void SetTipDetectorPositions(float rx, float ry, float tx, float ty, float maxZ, float halfMinZ, float quarterMinZ)
        {
            StartPrintTask(
                () =>
                {
                    _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Setting tip detection positions...", 0);
                    ReportStatus();

                    try
                    {
                        var setTipDetectionPositionsBuilder = new StringBuilder();
                        // The five M193 parts are appended to one builder and sent in a single
                        // Execute call.
                        setTipDetectionPositionsBuilder.Append($"M193 R{rx} S{ry}");
                        setTipDetectionPositionsBuilder.Append($"M193 Q{tx} T{ty}");
                        setTipDetectionPositionsBuilder.Append($"M193 U{maxZ}");
                        setTipDetectionPositionsBuilder.Append($"M193 V{halfMinZ}");
                        setTipDetectionPositionsBuilder.Append($"M193 W{quarterMinZ}");

                        if (!QuaviDexHardware.Execute(setTipDetectionPositionsBuilder.ToString(), out _))
                        {
                            throw new InvalidOperationException($"{nameof(QuaviDexBasic)}.{nameof(SetTipDetectorPositions)}() failed to set the tip detection points because the hardware reported a failure.");
                        }
                    }
                    catch (InvalidOperationException exception)
                    {
                        SetStatus(QuaviDexBasicOperation.Error, exception.Message);
                    }
                    finally
                    {
                        if (_currentStatus.Operation != QuaviDexBasicOperation.Error)
                        {
                            ResetStatus(true);
                        }
                    }
                });

            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        ///     Sets the tip detector positions.
        /// </summary>
        /// <param name="rCenterDistance">The r tip detector distance from center.</param>
        /// <param name="rCenterAngle">The r tip detector angle from center.</param>
        /// <param name="tCenterDistance">The t tip detector distance from center.</param>
        /// <param name="tCenterAngle">The t tip detector angle from center.</param>
        /// <param name="rMax">The maximum r.</param>
        /// <param name="rMin">The minimum r.</param>
        /// <param name="tMax">The maximum t.</param>
        /// <param name="tMin">The minimum t.</param>
        /// <param name="zMax">The maximum z.</param>
        /// <param name="zMin">The minimum z.</param>
        public void SetTipDetector2Positions(float rCenterDistance, float rCenterAngle, float tCenterDistance, float tCenterAngle, float rMax, float rMin, float tMax, float tMin, float zMax, float zMin)
        {
            StartPrintTask(
                () =>
                {
                    _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Setting tip detection positions...", 0);
                    ReportStatus();

                    try
                    {
                        var setTipDetectionPositionsBuilder = new StringBuilder();
                        // Distance and angle for the two detectors come first. The maximum and
                        // minimum limits follow through format strings from the string table, and
                        // everything goes in one Execute call.
                        setTipDetectionPositionsBuilder.Append($"M193 R{rCenterDistance} S{rCenterAngle}");
                        setTipDetectionPositionsBuilder.Append($"M193 Q{tCenterDistance} T{tCenterAngle}");
                        // rMax, tMax and zMax fill this format; the minimum values fill the next.
                        setTipDetectionPositionsBuilder.Append(string.Format(StringTable.bq(1720844684), rMax, tMax, zMax));
                        setTipDetectionPositionsBuilder.Append(string.Format(StringTable.bq(1720844705), rMin, tMin, zMin));

                        if (!QuaviDexHardware.Execute(setTipDetectionPositionsBuilder.ToString(), out _))
                        {
                            throw new InvalidOperationException($"{nameof(QuaviDexBasic)}.{nameof(SetTipDetectorPositions)}() failed to set the tip detection points because the hardware reported a failure.");
                        }
                    }
                    catch (InvalidOperationException exception)
                    {
                        SetStatus(QuaviDexBasicOperation.Error, exception.Message);
                    }
                    finally
                    {
                        if (_currentStatus.Operation != QuaviDexBasicOperation.Error)
                        {
                            ResetStatus(true);
                        }
                    }
                });

            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        ///     Sets the stage center position.
        /// </summary>
        /// <param name="x">The x position used to center the stage.</param>
        /// <param name="y">The y position used to center the stage.</param>
        public void SetStageCenter(float x, float y)
        {
            StartPrintTask(
                () =>
                {
                    _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Setting stage center...", 0);
                    ReportStatus();

                    try
                    {
                        var stageCenterConfigurationBuilder = new StringBuilder();
                        // M197 with the given X and Y. ResetStageCenter calls this method with the
                        // DefaultX and DefaultY settings.
                        stageCenterConfigurationBuilder.Append($"M197 X{x} Y{y}");

                        if (!QuaviDexHardware.Execute(stageCenterConfigurationBuilder.ToString(), out _))
                        {
                            throw new InvalidOperationException($"{nameof(QuaviDexBasic)}.{nameof(SetStageCenter)}() failed to set the tip detection radius because the hardware reported a failure.");
                        }
                    }
                    catch (InvalidOperationException exception)
                    {
                        SetStatus(QuaviDexBasicOperation.Error, exception.Message);
                    }
                    finally
                    {
                        if (_currentStatus.Operation != QuaviDexBasicOperation.Error)
                        {
                            ResetStatus(true);
                        }
                    }
                });

            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        ///     Move the tip detector to a tip sheltered position
        /// </summary>
        public void MeasureTip()
        {
            StartPrintTask(
                () =>
                {
                    _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Measuring tip relative to shelter position", 0);
                    ReportStatus();

                    try
                    {
                        var moveToShelteredTipPositionCommandBuilder = new StringBuilder();
                        // Tip detection runs first, then relative mode is selected, so the move
                        // built below is an offset from where detection ends.
                        GCodes.TipDetect(moveToShelteredTipPositionCommandBuilder);
                        GCodes.SetCoordinateMode(moveToShelteredTipPositionCommandBuilder, CoordinateMode.Relative);

                        // The return values are ignored, so a setting that cannot be read
                        // contributes 0.
                        GetConfigurationSetting<double>(StringTable.bq(1720849549), out var positionX);
                        GetConfigurationSetting<double>(StringTable.bq(1720849575), out var positionY);
                        // Converts the stored point to polar form and pulls it 25 units toward the
                        // origin along the same direction. A point at (30, 40) has distance 50 and
                        // becomes a move of (15, 20). A point closer than 25, including (0, 0)
                        // from missing settings, gives a negative distance that reverses the
                        // direction.
                        var positionDistance = Math.Sqrt(positionX * positionX + positionY * positionY);
                        var positionAngle = Math.Atan2(positionY, positionX);
                        var reducedDistance = positionDistance - 25.0;
                        var moveX = reducedDistance * Math.Cos(positionAngle);
                        var moveY = reducedDistance * Math.Sin(positionAngle);
                        // The relative XY move runs at feed 600.
                        GCodes.GoLinearlyXY(moveToShelteredTipPositionCommandBuilder, moveX, moveY, 600.0);

                        if (!QuaviDexHardware.Execute(moveToShelteredTipPositionCommandBuilder.ToString(), out _))
                        {
                            throw new InvalidOperationException($"{nameof(QuaviDexBasic)}.{nameof(MeasureTip)}() failed to measure the tip because the hardware reported a failure.");
                        }
                    }
                    catch (InvalidOperationException exception)
                    {
                        SetStatus(QuaviDexBasicOperation.Error, exception.Message);
                    }
                    finally
                    {
                        if (_currentStatus.Operation != QuaviDexBasicOperation.Error)
                        {
                            ResetStatus(true);
                        }
                    }
                });

            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        ///     Home, prepare the first tool and measure the tip for leveling the stage.
        /// </summary>
        public void MeasureTipForStageLeveling()
        {
            StartPrintTask(
                () =>
                {
                    // The running message comes from the string table.
                    _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, StringTable.bq(1720849506), 0);
                    ReportStatus();

                    try
                    {
                        var measureTipCommandBuilder = new StringBuilder();
                        // The order is: home all axes; select tool 0 with the turret engaged and
                        // moved off the stage; detect the tip; switch to absolute mode; back out
                        // of the detector. All of it is sent in one Execute call.
                        GCodes.Home(measureTipCommandBuilder, true, true, true);
                        GCodes.ToolChange(measureTipCommandBuilder, 0, true, true);
                        GCodes.TipDetect(measureTipCommandBuilder);
                        GCodes.SetCoordinateMode(measureTipCommandBuilder, CoordinateMode.Absolute);
                        GCodes.BackOutOfTipDetector(measureTipCommandBuilder);

                        if (!QuaviDexHardware.Execute(measureTipCommandBuilder.ToString(), out _))
                        {
                            throw new InvalidOperationException($"{nameof(QuaviDexBasic)}.{nameof(MeasureTip)}() failed to measure the tip because the hardware reported a failure.");
                        }
                    }
                    catch (InvalidOperationException exception)
                    {
                        SetStatus(QuaviDexBasicOperation.Error, exception.Message);
                    }
                    finally
                    {
                        if (_currentStatus.Operation != QuaviDexBasicOperation.Error)
                        {
                            ResetStatus(true);
                        }
                    }
                });

            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        ///     Load the BioMaterial(s) in order to allow re-leveling of the device.
        /// </summary>
        /// <param name="toolIndex">The index of the tool to load.</param>
        public void LoadMaterials(int toolIndex)
        {
            StartPrintTask(
                () =>
                {
                    _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Loading BioMaterial(s)", 0);
                    ReportStatus();

                    try
                    {
                        // Three steps run in a fixed order. The first failure stops the rest and
                        // names which step failed.
                        if (!QuaviDexHardware.Execute("M702 E0", out _))
                        {
                            throw new InvalidOperationException($"{nameof(QuaviDexBasic)}.{nameof(LoadMaterials)}() failed to get tool ready to load because the hardware reported a failure.");
                        }

                        // The E value is 100 plus the tool index, so tool 2 sends "M701 E102". The
                        // index is not range-checked.
                        if (!QuaviDexHardware.Execute($"M701 E{100 + toolIndex}", out _))
                        {
                            throw new InvalidOperationException($"{nameof(QuaviDexBasic)}.{nameof(LoadMaterials)}() failed to load materials because the hardware reported a failure.");
                        }

                        if (!QuaviDexHardware.Execute("M702 E0", out _))
                        {
                            throw new InvalidOperationException($"{nameof(QuaviDexBasic)}.{nameof(LoadMaterials)}() failed to clean up from load because the hardware reported a failure.");
                        }
                    }
                    catch (InvalidOperationException exception)
                    {
                        SetStatus(QuaviDexBasicOperation.Error, exception.Message);
                    }
                    finally
                    {
                        if (_currentStatus.Operation != QuaviDexBasicOperation.Error)
                        {
                            ResetStatus(true);
                        }
                    }
                });

            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        ///     Get a configuration setting.
        /// </summary>
        /// <typeparam name="T">The value type expected.</typeparam>
        /// <param name="setting">The setting name.</param>
        /// <param name="value">The out parameter to fill.</param>
        /// <returns>True if the value was found.</returns>
        public bool GetConfigurationSetting<T>(string setting, out T value)
        {
            try
            {
                var contents = ReadConfigFileContents();
                // An absent or repeated setting yields default(T) and still returns true. Only an
                // exception while reading or converting returns false with default(T).
                value = FindConfigFileSetting<T>(contents, setting);
                return true;
            }
            catch (Exception)
            {
                value = default(T);
                return false;
            }
            finally
            {
                // This finally runs on every read, so unless the status is Error each call also
                // reports a reset status.
                if (_currentStatus.Operation != QuaviDexBasicOperation.Error)
                {
                    ResetStatus(true);
                }
            }
        }

        /// <summary>
        ///     Set the value of a configuration setting.
        /// </summary>
        /// <typeparam name="T">The configuration setting type.</typeparam>
        /// <param name="setting">The configuration setting.</param>
        /// <param name="value">The configuration setting's value.</param>
        /// <param name="reboot">True if the printer should reboot after the setting is updated.</param>
        /// <returns>Returns true/false; a failure means that the config file may or may not be saved.</returns>
        public bool SetConfigurationSetting<T>(string setting, T value, bool reboot = true)
        {
            // Read file contents
            var configFileContents = ReadConfigFileContents();

            // Setting names are padded to 46 characters, which is why names of 46 characters or
            // more are refused below.
            const int TotalSettingLength = 46;

            // Find setting
            var configurationMatch = FindConfigFileSettingMatch(configFileContents, setting);
            // A name of 46 characters or more returns false without touching the file.
            if (setting.Length > TotalSettingLength - 1)
            {
                return false;
            }

            // Generate new setting
            var newSetting = setting ?? string.Empty;
            // For example, "CustomR" with the value 12.5 becomes "CustomR" followed by 39 spaces,
            // then ":12.5;".
            newSetting = newSetting.PadRight(TotalSettingLength);
            // The value is formatted with string.Format under the current culture.
            newSetting += string.Format(":{0};", value);

            // If setting does not exist, append
            if (configurationMatch == null)
            {
                // Adds a line break first when the contents do not already end with
                // Environment.NewLine, so the new setting starts on its own line.
                if (!configFileContents.EndsWith(Environment.NewLine))
                {
                    configFileContents += Environment.NewLine;
                }

                configFileContents = configFileContents + newSetting + Environment.NewLine;

                //Write file contents
                WriteConfigFileContents(configFileContents);
            }
            else
            {
                //Setting found, replace value in found setting
                newSetting = newSetting.PadRight(63);
                // The replacement is padded to 63 characters. For "CustomR" and 12.5, the
                // 52-character text gets 11 more spaces. Replace substitutes the matched text,
                // from the name through the ';'.
                configFileContents = configFileContents.Replace(configurationMatch.Value, newSetting);

                //Write file contents
                WriteConfigFileContents(configFileContents);
            }

            // Reboot makes the device reload its configuration. Callers can pass false to batch
            // writes, as SetStageEdgeCalibrationValues does before its final write.
            if (reboot)
            {
                Reboot();
            }

            // true once the file has been written, whether or not a reboot followed.
            return true;
        }

        /// <summary>
        /// Move to the stage edge calibration position.
        /// </summary>
        public void MoveToStageEdgeCalibrationPosition()
        {
            StartPrintTask(
                () =>
                {
                    _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Moving to stage edge calibration position...", 0);
                    ReportStatus();

                    try
                    {
                        var moveToStageEdgeCalibrationPositionCommandBuilder = new StringBuilder();
                        // Homes without the radius offset, selects tool 0, switches to relative
                        // mode and moves by −75, 75, 190 at feed 50, all in one Execute call.
                        GCodes.HomeWithoutRadiusOffset(moveToStageEdgeCalibrationPositionCommandBuilder);
                        GCodes.ToolChange(moveToStageEdgeCalibrationPositionCommandBuilder, 0, true, true);
                        GCodes.SetCoordinateMode(moveToStageEdgeCalibrationPositionCommandBuilder, CoordinateMode.Relative);
                        GCodes.GoLinearly(moveToStageEdgeCalibrationPositionCommandBuilder, -75.0, 75.0, 190, 50);

                        // There is no catch here, so a hardware failure faults the task and the
                        // caller's Wait throws an AggregateException. The finally still resets the
                        // status first.
                        if (!QuaviDexHardware.Execute(moveToStageEdgeCalibrationPositionCommandBuilder.ToString(), out _))
                        {
                            throw new InvalidOperationException($"{nameof(QuaviDexBasic)}.{nameof(MoveToStageEdgeCalibrationPosition)}() failed to move to stage edge calibration position because the hardware reported a failure.");
                        }
                    }
                    finally
                    {
                        if (_currentStatus.Operation != QuaviDexBasicOperation.Error)
                        {
                            ResetStatus(true);
                        }
                    }
                });

            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        /// Set the stage edge calibration values.
        /// </summary>
        /// <param name="radiusTravelDistance">The r axis radius travel distance.</param>
        public void SetStageEdgeCalibrationValues(double radiusTravelDistance)
        {
            StartPrintTask(
                () =>
                {
                    try
                    {
                        _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Positioning new stage center...", 0);
                        ReportStatus();

                        // Start off by getting the current stage center
                        double stageCenterX = 0;
                        double stageCenterY = 0;

                        // M114 gives the current position; only X and Y are used below.
                        if (!QuaviDexHardware.Execute("M114", out var response))
                        {
                            // set status to error
                            throw new InvalidOperationException($"{nameof(QuaviDexBasic)}.{nameof(SetStageEdgeCalibrationValues)}() failed to execute because the hardware reported a failure.");
                        }

                        // Parse response
                        var match = _posRegex.Match(response);
                        stageCenterX = double.Parse(match.Groups[1].Value);
                        stageCenterY = double.Parse(match.Groups[2].Value);

                        // Update the radius travel distance value
                        SetConfigurationSetting("CustomR", Math.Sqrt(Math.Pow(stageCenterX, 2) + Math.Pow(stageCenterY, 2)), false);

                        // R is the distance of the current position from the origin; X 30, Y 40
                        // gives 50. The same value is stored as CustomR without a reboot and shown
                        // in this message.
                        _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Waiting, $"Stage X {stageCenterX} Y {stageCenterY} R {Math.Sqrt(Math.Pow(stageCenterX, 2) + Math.Pow(stageCenterY, 2))}", 0);
                        ReportStatus();

                        // update CustomO to the new value (will also reload all configuration settings so no need to save)
                        if (!SetConfigurationSetting("CustomO", radiusTravelDistance))
                        {
                            // The CustomO write uses the default reboot, which is why CustomR was
                            // written first with reboot set to false.
                            throw new InvalidOperationException($"{nameof(QuaviDexBasic)}.{nameof(SetStageEdgeCalibrationValues)}() failed to update the axis travel distance variable on the machine.");
                        }
                    }
                    catch (InvalidOperationException exception)
                    {
                        SetStatus(QuaviDexBasicOperation.Error, exception.Message);
                    }
                });

            //Note that we are not waiting for this task to complete!  We just have to let it go because the device cannot be communicated with at this point due to the leveling operations taking place.
        }

        /// <summary>
        /// Return the printer's current drive letter.
        /// </summary>
        public void GetDriveLetter(out string driveLetter) => driveLetter = QuaviDexHardware.DriveLetter;

        /// <summary>
        /// Get the endstop states.
        /// </summary>
        public void GetEndstopStates()
        {
            StartPrintTask(
                () =>
                {
                    try
                    {
                        _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Getting endstop states...", 0);
                        ReportStatus();

                        // The endstop query is "M0Z0".
                        var jsonGetEndstopStateCommandBuilder = new StringBuilder("M0Z0");

                        if (!QuaviDexHardware.Execute(jsonGetEndstopStateCommandBuilder.ToString(), out var endstopState))
                        {
                            throw new InvalidOperationException($"{nameof(QuaviDexBasic)}.{nameof(GetEndstopStates)}() failed to execute because the hardware reported a failure.");
                        }

                        // As in the R-axis measurement, the JSON span is forwarded as
                        // EndstopStatesRetrieved, and the finally then resets the status to Ready.
                        if (endstopState.Contains("<json>") && endstopState.Contains("</json>"))
                        {
                            endstopState = endstopState.Remove(endstopState.IndexOf("</json>") + 1).Remove(0, endstopState.IndexOf("<json>"));
                            SetStatus(QuaviDexBasicOperation.EndstopStatesRetrieved, endstopState);
                        }
                    }
                    catch (InvalidOperationException exception)
                    {
                        SetStatus(QuaviDexBasicOperation.Error, exception.Message);
                    }
                    finally
                    {
                        if (_currentStatus.Operation != QuaviDexBasicOperation.Error)
                        {
                            ResetStatus(true);
                        }
                    }
                });

            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        /// Get the tip detector states.
        /// </summary>
        public void GetTipDetectorStates()
        {
            StartPrintTask(
                () =>
                {
                    try
                    {
                        _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Getting tip detector states...", 0);
                        ReportStatus();

                        // The tip detector query is "M182". Its JSON span is forwarded as
                        // TipDetectorStatesRetrieved before the reset.
                        var jsonGetTipDetectorStateCommandBuilder = new StringBuilder("M182");

                        if (!QuaviDexHardware.Execute(jsonGetTipDetectorStateCommandBuilder.ToString(), out var tipDetectorState))
                        {
                            throw new InvalidOperationException($"{nameof(QuaviDexBasic)}.{nameof(GetTipDetectorStates)}() failed to execute because the hardware reported a failure.");
                        }

                        if (tipDetectorState.Contains("<json>") && tipDetectorState.Contains("</json>"))
                        {
                            tipDetectorState = tipDetectorState.Remove(tipDetectorState.IndexOf("</json>") + 1).Remove(0, tipDetectorState.IndexOf("<json>"));
                            SetStatus(QuaviDexBasicOperation.TipDetectorStatesRetrieved, tipDetectorState);
                        }
                    }
                    catch (InvalidOperationException exception)
                    {
                        SetStatus(QuaviDexBasicOperation.Error, exception.Message);
                    }
                    finally
                    {
                        if (_currentStatus.Operation != QuaviDexBasicOperation.Error)
                        {
                            ResetStatus(true);
                        }
                    }
                });

            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        /// Get the turret state.
        /// </summary>
        public void GetTurretState()
        {
            StartPrintTask(
                () =>
                {
                    try
                    {
                        _currentStatus = new QuaviDexBasicStatus(QuaviDexBasicOperation.Running, "Getting turret state...", 0);
                        ReportStatus();

                        // The turret query is "M181". Its JSON span is forwarded as
                        // TurretStateRetrieved, in the same way.
                        var jsonTurretStateCommandBuilder = new StringBuilder("M181");

                        if (!QuaviDexHardware.Execute(jsonTurretStateCommandBuilder.ToString(), out var turretState))
                        {
                            throw new InvalidOperationException($"{nameof(QuaviDexBasic)}.{nameof(GetTurretState)}() failed to execute because the hardware reported a failure.");
                        }

                        if (turretState.Contains("<json>") && turretState.Contains("</json>"))
                        {
                            turretState = turretState.Remove(turretState.IndexOf("</json>") + 1).Remove(0, turretState.IndexOf("<json>"));
                            SetStatus(QuaviDexBasicOperation.TurretStateRetrieved, turretState);
                        }
                    }
                    catch (InvalidOperationException exception)
                    {
                        SetStatus(QuaviDexBasicOperation.Error, exception.Message);
                    }
                    finally
                    {
                        if (_currentStatus.Operation != QuaviDexBasicOperation.Error)
                        {
                            ResetStatus(true);
                        }
                    }
                });

            _printTask.Wait(_cancellationToken);
        }

        /// <summary>
        /// Reset the stage center to the default values (read from the configuration file)
        /// </summary>
        private void ResetStageCenter()
        {
            // first, check if it is necessary to do so.
            GetConfigurationSetting<double>("CustomO", out var radiusTravelDistance);
            // A CustomO below 1.1, including 0 when the setting is missing or unreadable, leaves
            // the center alone and sends nothing. A value such as 75 triggers the reset.
            if (radiusTravelDistance < 1.1)
            {
                return;
            }
            else
            {
                // Obtain X and Y
                GetConfigurationSetting<double>("DefaultX", out var defaultX);
                // Missing defaults read as 0, so the center is then set to (0, 0).
                GetConfigurationSetting<double>("DefaultY", out var defaultY);

                // Set Stage Center to defaults.
                SetStageCenter((float)defaultX, (float)defaultY);
            }
        }

        /// <summary>
        /// Read the contents of the configuration file with line endings and duplicate settings cleaned.
        /// </summary>
        /// <returns></returns>
        private string ReadConfigFileContents() => CleanDuplicateSettings(CleanLineEndings(File.ReadAllText(GetConfigFileName())));

        /// <summary>
        /// Write the contents of the configuration file.
        /// </summary>
        /// <param name="contents">Contents to write.</param>
        private void WriteConfigFileContents(string contents) => File.WriteAllText(GetConfigFileName(), contents);

        /// <summary>
        /// Get the printer's configuration file name on disk.
        /// </summary>
        /// <returns></returns>
        private string GetConfigFileName() => Path.Combine(QuaviDexHardware.DriveLetter, "configuration.mrlnc");

        /// <summary>
        /// Find a configuration file setting in the provided contents.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="contents"></param>
        /// <param name="setting"></param>
        /// <returns></returns>
        private T FindConfigFileSetting<T>(string contents, string setting)
        {
            var configurationMatch = FindConfigFileSettingMatch(contents, setting);
            if (configurationMatch == null)
            {
                // A setting that is missing, or present more than once, gives default(T).
                return default;
            }

            // Parse setting 
            var configurationMatchValue = configurationMatch.Groups["value"].Value;

            // Return parsed value in target type
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(configurationMatchValue);
        }

        /// <summary>
        /// Find the config file setting match.
        /// </summary>
        /// <param name="contents"></param>
        /// <param name="setting"></param>
        /// <returns></returns>
        private Match FindConfigFileSettingMatch(string contents, string setting)
        {
            // The setting name is used as the regex pattern unchanged, followed by optional
            // spaces, a colon, optional spaces and the shortest text up to the first ';' in group
            // "value". Singleline lets that value span line breaks. For "CustomO   : 75;" the
            // value is "75".
            var configurationRegex = new Regex(setting + @"[ ]*:[ ]*(?<value>.*?);", RegexOptions.Singleline | RegexOptions.Compiled);
            var configurationMatches = configurationRegex.Matches(contents);
            // Zero matches and more than one match both give null, so a duplicated setting reads
            // as absent. ReadConfigFileContents removes later duplicates before this method runs.
            if (configurationMatches.Count != 1 || !configurationMatches[0].Success)
            {
                return null;
            }

            return configurationMatches[0];
        }

        /// <summary>
        /// Normalises line breaks to LF. Trailing CR and LF characters are dropped, a CR next to an
        /// LF is removed, and a lone CR becomes LF, so "a\r\nb\rc\n\n" becomes "a\nb\nc".
        /// </summary>
        private static string CleanLineEndings(string contents)
        {
            var result = new StringBuilder();

            // Determine whitespace at end
            var finalWhiteSpaceCount = 0;
            // Counts line-break characters from the end. The loop stops at index 1, so index 0 is
            // never counted, and a lone "\n" is kept as it is.
            for (var i = contents.Length - 1; i > 0; i--)
            {
                if (contents[i] != '\r' && contents[i] != '\n')
                {
                    break;
                }

                finalWhiteSpaceCount++;
            }

            for (var i = 0; i < contents.Length - finalWhiteSpaceCount; i++)
            {
                if (contents[i] == '\r')
                {
                    // A CR directly before or after an LF is dropped, so the pair yields a single
                    // LF.
                    if ((i > 0 && contents[i - 1] == '\n') ||
                        (i < contents.Length - 2 && contents[i + 1] == '\n'))
                        continue;

                    // A lone CR becomes LF.
                    result.Append('\n');
                }
                else
                {
                    result.Append(contents[i]);
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Keeps the first line for each setting name and drops later lines with the same name;
        /// other lines pass through. "Speed:1;\nSpeed:2;\nnote" gives "Speed:1;\nnote\n".
        /// </summary>
        private static string CleanDuplicateSettings(string contents)
        {
            // Lines in a tokenized configuration file may end in CR LF or just LF depending on Linux or Windows
            var newLineDelimiter = '\n';

            // Splitting on LF alone is enough, because CleanLineEndings has already removed every
            // CR.
            var contentLines = contents.Split(newLineDelimiter);
            var parsedSettings = new List<string>();

            var result = new StringBuilder();
            for (var i = 0; i < contentLines.Length; i++)
            {
                // A setting line starts at its first character with letters, digits or
                // underscores, followed by optional spaces, a colon and a value ended by ';'.
                // Indented or unterminated lines are kept as ordinary text.
                var propertyRegex = new Regex(@"^(?<setting>[a-zA-Z_0-9]+)[ ]*:[ ]*(?<value>.*?);", RegexOptions.Compiled | RegexOptions.Singleline);
                var propertyMatch = propertyRegex.Match(contentLines[i]);
                if (propertyMatch.Success)
                {
                    var property = propertyMatch.Groups["setting"].Value;
                    // Names compare case-sensitively, so "speed" and "Speed" both survive.
                    if (parsedSettings.Any(o => o == property))
                    {
                        continue;
                    }

                    parsedSettings.Add(property);
                }

                // Every kept line gets an LF appended, so the result ends with exactly one LF.
                // Empty input comes back as a single "\n".
                result.Append(contentLines[i] + newLineDelimiter);
            }

            return result.ToString();
        }

        #endregion
    }
}
