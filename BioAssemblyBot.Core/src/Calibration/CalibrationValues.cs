/*
 * Holds every calibration section of the robot and moves it to and from one XML file through a
 * single shared XmlSerializer. Readers call GetReadOnly, which loads the file once and returns a
 * cached instance until WriteToDisk records a newer write time. Writers must call GetWritableLock,
 * change the returned copy, pass it to CommitWritableLock and then call ReleaseWritableLock on the
 * same thread, because a process-wide mutex is held from the first call to the last. Every load
 * goes through Deserialize. Deserialize upgrades a file older than the running assembly step by
 * step in ForceUpdate, saving a versioned backup before each step, and then checks the dispenser
 * layout in ValidateLayout.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using BioAssemblyBot.Core.Calibration.AllMotionMechanicalDispenser;
using BioAssemblyBot.Core.Calibration.EnvironmentalMeasurement;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration.Identification;
using BioAssemblyBot.Core.Calibration.Lights;
using BioAssemblyBot.Core.Calibration.LightHead;
using BioAssemblyBot.Core.Calibration.Microcontroller;
using BioAssemblyBot.Core.Calibration.PhysicalObject;
using BioAssemblyBot.Core.Calibration.Restriction_Calibrations;
using BioAssemblyBot.Core.Calibration.RingLight;
using BioAssemblyBot.Core.Calibration.RobotCalibration;
using BioAssemblyBot.Core.Calibration.SingleCell;
using BioAssemblyBot.Core.Calibration.SingleCellStageProvider;
using BioAssemblyBot.Core.Calibration.Temperature;
using BioAssemblyBot.Core.Calibration.ToolSensor;
using BioAssemblyBot.Core.Physical;
using log4net;
using Newtonsoft.Json;

// ReSharper disable FieldCanBeMadeReadOnly.Local // as Serialization/Deserialization changes needs readonly before changes

namespace BioAssemblyBot.Core.Calibration
{
    [Serializable]
    public partial class CalibrationValues
    {
        /// <summary>
        /// Used for saving/load current calibration values
        /// </summary>
        private CalibrationValuesState _state;

        /// <summary>
        /// Log for displaying trace information.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(CalibrationValues));

        /// <summary>
        /// Saving/Loading calibration values
        /// </summary>
        private static readonly XmlSerializer _writer = new XmlSerializer(typeof(CalibrationValues));

        /// <summary>
        /// Read Only Lock For Get() Method
        /// </summary>
        private static readonly object _readOnlyLock = new object();

        /// <summary>
        /// required bytes to save
        /// </summary>
        private static readonly int _requiredBytes = 10485760; // 10Mb * 1024 * 1024

        /// <summary>
        /// Read Only Value
        /// </summary>
        private static CalibrationValues _readOnlyCalibrationValue = null;

        /// <summary>
        /// Time the cached read-only copy was imported from. It starts at DateTime.MinValue, which
        /// is below the initial write time, so the first GetReadOnly call always loads the file.
        /// </summary>
        private static DateTime? _readOnlyImportModified = DateTime.MinValue;
        /// <summary>
        /// Time of the last save by WriteToDisk, or of type initialization. GetReadOnly reloads
        /// when this is later than _readOnlyImportModified. Nothing else sets it, so only saves
        /// made through WriteToDisk in this process invalidate the cached copy; a file changed by
        /// another program is not picked up until such a save happens.
        /// </summary>
        private static DateTime? _readOnlyLastModified = DateTime.UtcNow;
        /// <summary>
        /// Unnamed mutex, so it orders writers only within this process. A Mutex belongs to the
        /// thread that acquired it: ReleaseWritableLock must run on the thread that called
        /// GetWritableLock. A thread that calls GetWritableLock twice re-enters without blocking
        /// and then needs two releases.
        /// </summary>
        private static Mutex _writableLock = new Mutex();

        /// <summary>
        /// Version given to a fresh instance. It is replaced by the Version attribute when a file
        /// is read, and Deserialize compares it with the assembly version to decide whether to
        /// upgrade.
        /// </summary>
        private Version _version = new Version(AppVersions.BioAssemblyBotCalibration);

        /// <summary>
        /// XmlSerializer calls this constructor for every load before it reads any element. Any
        /// section missing from the file therefore keeps the default instance built here instead of
        /// being null.
        /// </summary>
        public CalibrationValues()
        {
            // Dispenser and Channels start null, unlike the other sections, and stay null unless
            // the file or a caller fills them. ValidateLayout skips every dispenser check while
            // Dispenser is null.
            Dispenser = null; // not default...

            Displacement = new DisplacementCalibration();
            Pneumatics = new PneumaticCalibration();
            LevelingValues = new LevelCalibration();
            StorageBays = new StorageBayCalibration();
            MeasureStageLevel = new MeasureStageLevelCalibration();
            ToolSensor = new ToolSensorCalibration();
            LightHeadMeasurement = new MeasureLightHeadCalibration();
            RingLightMeasurement = new MeasureRingLightCalibration();
            AirPressureMeasurement = new AirPressureCalibration();
            RestrictionBoundaries = new RestrictionBoundaryCalibration();
            Channels = null;
            TemperatureHardware = new TemperatureHardwareCalibration();
            Identification = new ToolIdentificationCalibration();
            TemperatureRegulation = new TemperatureRegulationCalibration();
            PhysicalObjects = new PhysicalObjectCalibration();
            TemperatureSettings = new TemperatureSettingsCalibration();
            RobotChannels = new RobotChannelCalibration();
            LightEmitterHardware = new LightEmitterHardwareCalibration();
            TipToStageOffset = new TipToStageOffsetCalibration();
            PrintJob = new PrintJobCalibration();
            LightsHardware = new LightsHardwareCalibration();
            SelfTest = new SelfTestCalibration();
            AmbientDualTip = new AmbientDualTipCalibration();
            BioAppApi = new BioAppApiCalibration();
            FeatureGates = new FeatureGateCalibration();
            AmbientMechanicalDispenseCustom = new AmbientMechanicalDispenseCustomCalibration();
            MechanicalPickAndPlace = new MechanicalPickAndPlaceCalibration();
            Pipette = new PipetteCalibration();
            Pipette8Channel = new Pipette8ChannelCalibration();
            SingleCell = new SingleCellCalibration();
            AirKnife = new AirKnifeCalibration();
            AmbientDemo = new AmbientDemoCalibration();
            ToolTcpProxy = new ToolTcpProxyCalibration();
            Gpio = new GpioCalibration();
            LightSensor = new LightSensorCalibration();
            Gamepad = new GamepadCalibration();
            StagePosition = new StagePositionCalibration();
            Ambient500 = new Ambient500Calibration();
            LargeCapacity = new LargeCapacityCalibration();
            AllMotionMechanicalDispense = new AllMotionMechanicalDispenseCalibration();
            AmbientViproHead500 = new AmbientViproHead500Calibration();
            EnvironmentalMeasurement = new EnvironmentalMeasurementCalibration();
            AmbientPuredyneKitB = new AmbientPuredyneKitBCalibration();
            SingleCellStageProvider = new SingleCellStageProviderCalibration();
            LinkController = new LinkControllerCalibration();
            GantryController = new GantryControllerCalibration();
            ImagerController = new ImagerControllerCalibration();
            IncubatorController = new IncubatorControllerCalibration();
            MicroscopeController = new MicroscopeControllerCalibration();
            BioStorageBotController = new BioStorageBotControllerCalibration();
            RobotTemperature = new RobotTemperatureCalibration();
            Default = new DefaultCalibration();

            // These handlers are attached to the static serializer that all instances share.
            // Unknown XML in a loaded file is therefore logged at Debug level instead of failing
            // the load.
            _writer.UnknownAttribute += HandleUnknownAttributeCb;
            _writer.UnknownElement += HandleUnknownElementCb;
            _writer.UnknownNode += HandleUnknownNodeCb;
            _writer.UnreferencedObject += HandleUnreferencedObjectCb;
        }

        /// <summary>
        /// XmlSerializer writes each section as a child element named after its property. Renaming
        /// a property changes the element name, so a file saved under the old name would load that
        /// section as the constructor default and log the old element as unknown.
        /// </summary>
        public DefaultCalibration Default { get; set; }
        public PneumaticCalibration Pneumatics { get; set; }
        public DispenserCalibration Dispenser { get; set; }
        public DisplacementCalibration Displacement { get; set; }
        public StorageBayCalibration StorageBays { get; set; }
        public LevelCalibration LevelingValues { get; set; }
        public MeasureStageLevelCalibration MeasureStageLevel { get; set; }
        public ToolSensorCalibration ToolSensor { get; set; }
        public MeasureLightHeadCalibration LightHeadMeasurement { get; set; }
        public MeasureRingLightCalibration RingLightMeasurement { get; set; }
        public AirPressureCalibration AirPressureMeasurement { get; set; }
        public RestrictionBoundaryCalibration RestrictionBoundaries { get; set; }
        public TemperatureRegulationCalibration TemperatureRegulation { get; set; }
        public MicrocontrollerChannelCalibration Channels { get; set; }
        public RobotChannelCalibration RobotChannels { get; set; }
        public GpioCalibration Gpio { get; set; }
        public TemperatureHardwareCalibration TemperatureHardware { get; set; }
        public TemperatureSettingsCalibration TemperatureSettings { get; set; }
        public ToolIdentificationCalibration Identification { get; set; }
        public PhysicalObjectCalibration PhysicalObjects { get; set; }
        public LightEmitterHardwareCalibration LightEmitterHardware { get; set; }
        public TipToStageOffsetCalibration TipToStageOffset { get; set; }
        public LightsHardwareCalibration LightsHardware { get; set; }
        public PrintJobCalibration PrintJob { get; set; }
        public AmbientDualTipCalibration AmbientDualTip { get; set; }
        public FeatureGateCalibration FeatureGates { get; set; }
        public SelfTestCalibration SelfTest { get; set; }
        public BioAppApiCalibration BioAppApi { get; set; }
        public AmbientMechanicalDispenseCustomCalibration AmbientMechanicalDispenseCustom { get; set; }
        public MechanicalPickAndPlaceCalibration MechanicalPickAndPlace { get; set; }
        public PipetteCalibration Pipette { get; set; }
        public Pipette8ChannelCalibration Pipette8Channel { get; set; }
        public SingleCellCalibration SingleCell { get; set; }
        public AirKnifeCalibration AirKnife { get; set; }
        public SingleCellStageProviderCalibration SingleCellStageProvider { get; set; }
        public AmbientDemoCalibration AmbientDemo { get; set; }
        public ToolTcpProxyCalibration ToolTcpProxy { get; set; }
        public LightSensorCalibration LightSensor { get; set; }
        public GamepadCalibration Gamepad { get; set; }
        public StagePositionCalibration StagePosition { get; set; }
        public Ambient500Calibration Ambient500 { get; set; }
        public LargeCapacityCalibration LargeCapacity { get; set; }
        public AmbientViproHead500Calibration AmbientViproHead500 { get; set; }
        public AllMotionMechanicalDispenseCalibration AllMotionMechanicalDispense { get; set; }
        public EnvironmentalMeasurementCalibration EnvironmentalMeasurement { get; set; }
        public AmbientPuredyneKitBCalibration AmbientPuredyneKitB { get; set; }
        public LinkControllerCalibration LinkController { get; set; }
        public GantryControllerCalibration GantryController { get; set; }
        public ImagerControllerCalibration ImagerController { get; set; }
        public IncubatorControllerCalibration IncubatorController { get; set; }
        public MicroscopeControllerCalibration MicroscopeController { get; set; }
        public BioStorageBotControllerCalibration BioStorageBotController { get; set; }
        public RobotTemperatureCalibration RobotTemperature { get; set; }

        /// <summary>
        /// The message a start-up sanity check fails with; the robot stays stopped until the
        /// calibration is corrected.
        /// </summary>
        [XmlIgnore]
        public string EstopString => "The calibration failed a sanity check, so the robot stays stopped. Correct the calibration file and restart.";

        /// <summary>
        /// Serialized as an attribute on the root element, not as a child element.
        /// </summary>
        [XmlAttribute()]
        public string Version
        {
            // Throws NullReferenceException while _version is null, which the setter below can
            // cause.
            get { return _version.ToString(); }
            // Version.TryParse writes null to the out field when the text does not parse. An
            // attribute such as "abc" therefore leaves _version null, and Deserialize then fails
            // when it reads the version's components.
            set { System.Version.TryParse(value, out _version); }
        }

        /// <summary>
        /// Get the read-only calibration values
        ///  Get() returns a singleton.  This singleton will be updated if the calibration file is changed.  No locks are needed on read calls.
        /// </summary>
        /// <returns>read-only calibration values</returns>
        public static CalibrationValues GetReadOnly()
        {
            // The path is resolved before the lock is taken. GetFileName may copy a legacy file
            // into place as a side effect.
            string path = GetFileName(null);

            lock (_readOnlyLock)
            {
                // Snapshot of the write time, taken under the lock. It becomes the new import
                // time, so a save made during the load below (such as the upgrade save in
                // Deserialize) leaves the snapshot older and makes the next call load again.
                DateTime? lastModified = _readOnlyLastModified;
                // Cache hit when no save has been recorded since the cached copy was imported.
                // Example: after a load, the import time equals the snapshot; a later WriteToDisk
                // moves the write time past it, and the next call reloads.
                if (_readOnlyLastModified <= _readOnlyImportModified && _readOnlyCalibrationValue != null)
                {
                    return _readOnlyCalibrationValue;
                }

                // A missing file is an error for readers. GetFileName returns the exe-folder path
                // even when no file exists there.
                if (!File.Exists(path))
                {
                    _log.Error($"Calibration file {path} does not exist");
                    throw new Exception("Calibration file does not exist");
                }

                // Deserialize may upgrade and save the file. WriteToDisk then takes _readOnlyLock
                // again, which works because Monitor locks are re-entrant for the thread that owns
                // them.
                CalibrationValues calibrationValues = Deserialize(path);
                // Marked Readable so CommitWritableLock refuses to save this shared instance.
                calibrationValues._state = CalibrationValuesState.Readable;

                // prevents the calibration singleton from being reinstated while we are trying to update it
                if (lastModified < _readOnlyImportModified)
                {
                    throw new Exception(string.Format("File was last modified {0}. ",
                        lastModified) + string.Format("File was last written {0}", _readOnlyImportModified));
                }

                // Storing the snapshot rather than the current time keeps a save made during this
                // load visible to the cache check above.
                _readOnlyImportModified = lastModified;
                // All readers share this one instance. Changing it changes what every later
                // GetReadOnly caller sees until the next reload.
                _readOnlyCalibrationValue = calibrationValues;

                return _readOnlyCalibrationValue;
            }
        }

        /// <summary>
        /// get write calibration values
        /// </summary>
        /// <returns>returns the writable calibration values</returns>
        public static CalibrationValues GetWritableLock()
        {
            // Blocks with no timeout until the current writer in this process calls
            // ReleaseWritableLock. The mutex stays held after this method returns, including when
            // the load below throws.
            _writableLock.WaitOne(); // block until we have permission to write
            string path = GetFileName(null);

            // Taken so this load cannot interleave with a save or with a read-only load.
            lock (_readOnlyLock)
            {
                // A fresh copy is read from disk on every call, separate from the cached read-only
                // instance. Edits to it stay invisible to readers until they are committed.
                CalibrationValues c = Deserialize(path);
                c._state = CalibrationValuesState.Writable;
                return c;
            }
        }

        /// <summary>
        /// Saves the calibration values to the disk. This consumes the object since we are no longer guaranteed that the calibration values have not changed
        /// </summary>
        /// <param name="writableCalibrationValues">the writable calibration values</param>
        public static void CommitWritableLock(CalibrationValues writableCalibrationValues, Version version = null)
        {
            // Only a copy from GetWritableLock that has not been committed yet may be saved, so
            // each writable object can be committed once.
            if (writableCalibrationValues._state != CalibrationValuesState.Writable)
            {
                switch (writableCalibrationValues._state)
                {
                    case CalibrationValuesState.Readable:
                        throw new NotSupportedException(
                            $"Write failed because the version of the calibration value was read-only for {version}");
                    // A copy that was already committed lands here, so committing the same object
                    // twice throws.
                    case CalibrationValuesState.WritableExpired:
                        throw new NotSupportedException(
                            $"Write failed because the version of the calibration has expired {version}");
                    case CalibrationValuesState.Unknown:
                    default:
                        throw new NotSupportedException($"Write failed because the state of the calibration value was not valid version: {version} state: {writableCalibrationValues._state}");
                }
            }

            try
            {
                // A non-null version makes GetFileName add a _Version-{version} suffix, so the
                // save goes to a separate versioned file and not to the main calibration file.
                writableCalibrationValues.WriteToDisk(version);
                // Set only after a successful write. If WriteToDisk throws, the state stays
                // Writable and the commit can be tried again.
                writableCalibrationValues._state = CalibrationValuesState.WritableExpired;
            }
            catch (Exception ex)
            {
                string message = $"Failed on writing exception {ex}";
                _log.Error(message);
                // The original exception is folded into the message text. The mutex is not
                // released here, so a caller must still call ReleaseWritableLock after a failed
                // commit.
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Releases the writable lock
        /// </summary>
        public static void ReleaseWritableLock()
        {
            // Mutex.ReleaseMutex throws ApplicationException when the calling thread does not own
            // the mutex, for example when called from a thread other than the one that called
            // GetWritableLock.
            _writableLock.ReleaseMutex();
        }

        /// <summary>
        /// using this method is unsafe, if you can you should use CommitWriteableLock()
        /// </summary>
        /// <param name="version"></param>
        private void WriteToDisk(Version version)
        {
            // The same lock that readers take, so GetReadOnly in this process never loads a file
            // that is half written.
            lock (_readOnlyLock)
            {
                try
                {
                    // With a null version this is the main file; otherwise it is the versioned
                    // backup name.
                    string filename = GetFileName(version);

                    bool driveFound = false;

                    // Finds the drive that holds the file by comparing only the first character of
                    // the drive name with the first character of the path, with case sensitivity:
                    // "C:\" matches "C:\...\calibration_A.xml" but not "c:\...". A path that does
                    // not start with a drive letter matches no drive and reaches the not-found
                    // error below.
                    foreach (DriveInfo driveInfo in DriveInfo.GetDrives())
                    {
                        string comparison = driveInfo.Name;
                        if (string.IsNullOrEmpty(comparison))
                        {
                            throw new IOException("String should not be empty when comparing filenames: " + comparison);
                        }

                        string firstLetterComparison = comparison[0].ToString();
                        if (string.Compare(firstLetterComparison, filename[0].ToString(), false) == 0)
                        {
                            driveFound = true;
                            long availableFreeSpace = driveInfo.AvailableFreeSpace;
                            // At least _requiredBytes (10 * 1024 * 1024 = 10485760 bytes) must be
                            // free. Example: 8 MB free is 8388608 bytes, which is below the limit,
                            // so the write is refused before the file is opened.
                            if (availableFreeSpace < _requiredBytes)
                            {
                                throw new IOException("Could not write CalibrationValues.  Not enough disk space." +
                                                      string.Format("Available {0:0.00} Mb", availableFreeSpace / 1024.0 / 1024.0) +
                                                      string.Format("{0} drive must have at least {1:0.00} Mb for this operation", firstLetterComparison, _requiredBytes / 1024.0 / 1024.0));
                            }

                            // Only the first drive that matches is checked.
                            break;
                        }
                    }

                    if (!driveFound)
                    {
                        throw new IOException("Could not write CalibrationValues. File drive not found" + filename + "The drive was removed");
                    }

                    // Creates the folder on the first save to a new location, such as a folder
                    // that GetFileName has not written to before.
                    if (!Directory.Exists(Path.GetDirectoryName(filename)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(filename));
                    }

                    // A StreamWriter opened on a path creates the file or overwrites it from the
                    // start, writing UTF-8.
                    using (StreamWriter writer = new StreamWriter(filename))
                    {
                        _writer.Serialize(writer, this);
                        // Set before the writer is flushed and closed. Readers wait on
                        // _readOnlyLock, so none reloads until the using block has finished.
                        _readOnlyLastModified = DateTime.UtcNow;
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex);
                    // Logged, then rethrown unchanged. CommitWritableLock wraps it once more.
                    throw;
                }
            }
        }

        private static string GetCommonApplicationDataPath()
        {
            // A machine-wide folder under a fixed vendor and product subfolder, used as the
            // fallback location when the exe folder has no file.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ExampleVendor", "ExampleProduct", "Calibration");
        }

        private static string GetFileName(Version version)
        {
            string suffix;
            // Setting read from the application configuration. When it is absent, the name is just
            // "calibration_" plus the suffix, because concatenating a null string adds nothing.
            string suffixBot = ConfigurationManager.AppSettings["CalibrationSuffixBot"];
            suffix = "";
            if (version != null)
            {
                suffix = string.Format("_Version-{0}", version) + suffix;
            }

            string exeFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string pathToWrite = Path.Combine(exeFolder, "calibration_" + suffixBot + suffix + ".xml");
            // Search order: the exe-folder file for this bot; then the exe-folder calibration.xml,
            // copied to that name; then the common-data file for this bot; then the common-data
            // file without the bot setting, copied to the bot name; and finally the exe-folder
            // name, even though no file exists there.
            if (File.Exists(pathToWrite))
            {
                ////all good
                return pathToWrite;
            }

            string pathV3Local = Path.Combine(exeFolder, "calibration.xml");
            if (File.Exists(pathV3Local))
            {
                // Copies rather than moves, so calibration.xml stays in place and later saves go
                // to the bot-specific copy. When a version is given, this step seeds the backup
                // from calibration.xml, and WriteToDisk then overwrites it.
                File.Copy(pathV3Local, pathToWrite);
                return pathToWrite;
            }

            // When this file is the one found, WriteToDisk also saves here, because it writes to
            // whatever path this method returns.
            string pathToRead = Path.Combine(GetCommonApplicationDataPath(), "calibration_" + suffixBot + suffix + ".xml");
            if (File.Exists(pathToRead))
            {
                ////you only read from here
                return pathToRead;
            }

            // Same name without the bot setting. Example: with the setting "A" and no version,
            // calibration_.xml is copied to calibration_A.xml.
            string pathV3 = Path.Combine(GetCommonApplicationDataPath(), "calibration_" + suffix + ".xml");
            if (File.Exists(pathV3))
            {
                File.Copy(pathV3, pathToRead);
                return pathToRead;
            }

            // Nothing was found. The returned exe-folder name does not exist, so GetReadOnly
            // throws its missing-file error and File.OpenRead in Deserialize fails for writers.
            return pathToWrite;
        }

        private static CalibrationValues Deserialize(string path)
        {
            // Opened for reading only. The finally block below closes it before any upgrade save,
            // so WriteToDisk can overwrite the same file without a sharing conflict.
            using (FileStream fileStream = File.OpenRead(path))
            {
                CalibrationValues calibrationValues;
                try
                {
                    // The serializer runs the constructor first, so sections absent from the file
                    // keep their defaults. Unknown XML goes to the handlers below instead of
                    // raising an error.
                    calibrationValues = (CalibrationValues)_writer.Deserialize(fileStream);
                }
                catch (Exception ex)
                {
                    _log.Error("Deserialize failed", ex);
                    throw;
                }
                finally
                {
                    // Closing here releases the file before the upgrade below may rewrite it. The
                    // later dispose by the using block does no further harm.
                    fileStream.Close();
                }

                // The version of the running assembly is the target the file must reach.
                Version calibrationVersionExpected = Assembly.GetExecutingAssembly().GetName().Version;
                var calibrationMajorVersion = 1;

                // When the assembly major version is not 1, the model series description must
                // parse as an integer. Otherwise int.Parse throws here and the load fails.
                if (calibrationVersionExpected.Major != calibrationMajorVersion)
                {
                    calibrationMajorVersion = int.Parse(calibrationValues.Default.ModelSeries.DescriptionAttr());
                }

                Version calibrationVersionExpectedTruncated = new Version(1, calibrationVersionExpected.Minor, calibrationVersionExpected.Build, calibrationVersionExpected.Revision);

                try
                {
                    // Reads the field directly, so a null left by a bad Version attribute fails
                    // here and is logged as an update failure.
                    Version calibrationVersionActual = calibrationValues._version;
                    calibrationVersionActual = new Version(1, calibrationVersionActual.Minor, calibrationVersionActual.Build, calibrationVersionActual.Revision);


                    // Warn/Force Asset Update If Current Asset Generator Version Is Less Than Calibration Version
                    if (calibrationVersionActual < calibrationVersionExpectedTruncated)
                    {
                        //Apply Necessary Updates
                        calibrationValues.ForceUpdate(calibrationVersionExpectedTruncated, calibrationVersionActual);

                        //Update Version
                        calibrationValues.Version = calibrationVersionExpected.ToString();

                        //Save Changes
                        calibrationValues.WriteToDisk(version: null);
                    }
                }
                catch (Exception ex)
                {
                    // An upgrade failure stops the load. Backups that ForceUpdate has already
                    // written stay on disk.
                    _log.Error("Update failed", ex);
                    throw;
                }

                try
                {
                    // Runs on every load, upgraded or not. Its channel fix-up changes only the
                    // returned object, not the file, unless a writer later commits it.
                    ValidateLayout(calibrationValues);
                }
                catch (Exception ex)
                {
                    _log.Error("Validate failed", ex);
                    throw;
                }

                return calibrationValues;
            }
        }

        private static void ValidateLayout(CalibrationValues calibrationValues)
        {
            // With no dispenser section, neither the pressure check nor the output check runs.
            if (calibrationValues.Dispenser == null)
            {
                _log.Info($"Will not validate dispenser logic in calibration since Dispenser is not configured.");

                return;
            }

            // The negated comparison fails anything that is not strictly above zero, so zero and
            // negative values are both rejected.
            if (!(0 < calibrationValues.Dispenser.MaximumPressure))
            {
                throw new Exception($"Opentrons dispenser maximum pressure is 0! Please update the calibration and set this property to a reasonable value!");
            }

            // Channels and its output list must be present whenever Dispenser is set. A missing
            // DispenserPrimary output is added on channel 8 with the default identifier of
            // UlPeripheralCalibration.
            if (!calibrationValues.Channels.OutputDigitalChannels.Any(e => e.OutputDigitalEnum == OutputDigitalEnum.DispenserPrimary))
            {
                calibrationValues.Channels.OutputDigitalChannels.Add(new OutputDigitalChannel()
                {
                    OutputDigitalEnum = OutputDigitalEnum.DispenserPrimary,
                    Channel = 8,
                    DeviceIdentifier = new UlPeripheralCalibration().DeviceIdentifier
                });
            }
        }

        private static void HandleUnknownAttributeCb(object sender, XmlAttributeEventArgs e)
        {
            // The serializer can report the xmlns:xsi namespace declaration as an unknown
            // attribute. That one is ignored; every other unknown attribute is logged.
            if (e.Attr.NodeType == XmlNodeType.Attribute
                && e.Attr.NamespaceURI == "http://www.w3.org/2000/xmlns/"
                && e.Attr.LocalName == "xsi")
            {
                ////Must be a bug in Deserialization, nothing to worry about
                return;
            }

            _log.Debug($"Unknown XML Attribute {e} in {e.Attr?.Name}");
        }

        private static void HandleUnknownElementCb(object sender, XmlElementEventArgs e)
        {
            // An element whose name matches no property is only logged, so the rest of the file
            // still loads and that element is dropped on the next save.
            _log.Debug($"Unknown XML Element {e} with properties {e?.Element?.Name}");
        }

        private static void HandleUnknownNodeCb(object sender, XmlNodeEventArgs e)
        {
            // The same xmlns:xsi declaration is filtered here too, because it can also arrive as
            // an unknown node.
            if (e.NodeType == XmlNodeType.Attribute
                && e.NamespaceURI == "http://www.w3.org/2000/xmlns/"
                && e.LocalName == "xsi")
            {
                return;
            }

            _log.Debug($"Unknown XML Node {e} in {e.Name}");
        }

        private static void HandleUnreferencedObjectCb(object sender, UnreferencedObjectEventArgs e)
        {
            // Only logged; the load goes on.
            _log.Debug($"Unreferenced XML Object {e}");
        }

        /// <summary>
        /// Upgrades this loaded object through ordered steps. Each step runs only when the working
        /// version is below its AppVersions constant. A step first saves a backup named with the
        /// working version, then applies its change, then advances the working version to its
        /// constant, so the steps chain in order whatever the target. Example: a file already at
        /// the MigrateForPBR version skips the first three steps and starts at
        /// AmbientBayToolIdentification.
        /// </summary>
        private void ForceUpdate(Version calibrationVersionExpected, Version calibrationVersionActual)
        {
            _log.Info($"Received forced upgrade from {Version} to {calibrationVersionExpected}");
            if (calibrationVersionActual < new Version(AppVersions.MigratePhysicalObjects))
            {
                // Backup of the state before this step, written to the _Version-{actual} file and
                // not to the main file.
                WriteToDisk(calibrationVersionActual);

                _log.Info($"Upgrade received from {Version} upgraded to {AppVersions.MigratePhysicalObjects}");
                // Only StageType is carried over to each StageV2; the rest of the old stage data
                // is dropped. Stages must be non-null for files below this step.
                PhysicalObjects.StagesV2 = new StageV2[PhysicalObjects.Stages.Length];
                for (var i = 0; i < PhysicalObjects.Stages.Length; i++)
                {
                    PhysicalObjects.StagesV2[i] = new StageV2
                    {
                        StageType = PhysicalObjects.Stages[i].StageType
                    };
                }

                // Set to null so the old array element is no longer written on save.
                PhysicalObjects.Stages = null;

                // Only an empty output list is seeded, with defaults on channels 8, 9 and 10. Any
                // existing entry leaves the list untouched.
                if (RobotChannels.RobotOutputDigitalChannels.Count == 0)
                {
                    _log.Info("Current calibration file LAYOUT_V1.0");
                    RobotChannels.RobotOutputDigitalChannels.Add(new RobotOutputDigitalChannel
                    {
                        OutputDigitalEnum = RobotOutputDigitalEnum.DispenserPrimary,
                        Channel = 8
                    });

                    RobotChannels.RobotOutputDigitalChannels.Add(new RobotOutputDigitalChannel
                    {
                        OutputDigitalEnum = RobotOutputDigitalEnum.EngageSchunk,
                        Channel = 9
                    });

                    RobotChannels.RobotOutputDigitalChannels.Add(new RobotOutputDigitalChannel
                    {
                        OutputDigitalEnum = RobotOutputDigitalEnum.DisengageSchunk,
                        Channel = 10
                    });
                }

                // Likewise, an empty input list gets DisplacementTool on channel 8.
                if (RobotChannels.RobotInputDigitalChannels.Count == 0)
                {
                    _log.Info("Current calibration file LAYOUT_V1.0");
                    RobotChannels.RobotInputDigitalChannels.Add(new RobotInputDigitalChannel
                    {
                        InputDigitalEnum = RobotInputDigitalEnum.DisplacementTool,
                        Channel = 8
                    });
                }

                calibrationVersionActual = new Version(AppVersions.MigratePhysicalObjects);
                _log.Info($"Upgrade received from {Version} upgraded to {AppVersions.MigratePhysicalObjects} Complete");
            }


            if (calibrationVersionActual < new Version(AppVersions.AlignStorageBayToEvanthe))
            {
                WriteToDisk(calibrationVersionActual);

                _log.Info($"Upgrade received from {Version} upgraded to {AppVersions.AlignStorageBayToEvanthe}");
                // Raises a distance below 100.0 to 100.0, on Series400 only. Example: 80.0 becomes
                // 100.0, and 120.0 is kept.
                if (StorageBays.DistanceOutside < 100.0 && Default.ModelSeries == ModelSeries.Series400)
                {
                    StorageBays.DistanceOutside = 100.0;
                }

                calibrationVersionActual = new Version(AppVersions.AlignStorageBayToEvanthe);
                _log.Info($"Upgrade received from {Version} upgraded to {AppVersions.AlignStorageBayToEvanthe} Complete");
            }

            if (calibrationVersionActual < new Version(AppVersions.MigrateForPBR))
            {
                WriteToDisk(calibrationVersionActual);

                _log.Info($"Upgrade received from {Version} upgraded to {AppVersions.MigrateForPBR}");
                // Renames only when exactly one OtherApproximate stage exists. With none or with
                // several, every name stays as it was.
                var list = PhysicalObjects.StagesV2.Where(e => e.StageType == StageType.OtherApproximate).ToList();
                if (list.ToList().Count == 1)
                {
                    list.First().Name = "Growth Plate Holder";
                }

                calibrationVersionActual = new Version(AppVersions.MigrateForPBR);
                _log.Info($"Upgrade received from {Version} upgraded to {AppVersions.MigrateForPBR} Complete");
            }

            if (calibrationVersionActual < new Version(AppVersions.AmbientBayToolIdentification))
            {
                WriteToDisk(calibrationVersionActual);

                _log.Info($"Upgrade received from {Version} upgraded to {AppVersions.AmbientBayToolIdentification}");
                // Bay types change before the channel checks, so they stay changed even when the
                // rest of this step is skipped.
                foreach (var bay in StorageBays.Bays.Where(e => e.IsAmbientBay()))
                {
                    bay.Type = StorageBayType.Ambient;
                }

                // The number of analog channels on the UL_A device selects the path: none or more
                // than one skips the rest of this step, and exactly one continues.
                List<InputAnalogChannel> ambientBayAnalogChannels = Channels.InputAnalogChannels.Where(e => e.DeviceIdentifier == "UL_A").ToList();

                if (ambientBayAnalogChannels.Count == 0)
                {
                    _log.Error("No analog channels found this is a pre-urania system");
                    // Only the rest of this step is skipped; the later steps in this call still
                    // run.
                    goto AmbientBayToolIdentificationSkipped;
                }

                if (ambientBayAnalogChannels.Count > 1)
                {
                    _log.Error("UL_A device defined more than once.  This is unsupported.");
                    goto AmbientBayToolIdentificationSkipped;
                }

                // we are now on Urania or higher so we expect to have these new io pins
                if (ambientBayAnalogChannels.Count == 1)
                {
                    // The single UL_A channel always ends up renamed to
                    // AmbientBayToolIdentification5 by the else branch below.
                    var analogChannel = InputAnalogEnum.AmbientBayToolIdentification5;

                    //Prevent Crash
                    if (Channels.InputAnalogChannels.FirstOrDefault(e => e.DeviceIdentifier == new UlAPeripheralCalibration().DeviceIdentifier) != null)
                    {
                        // The other analog functions are renamed to identification inputs 6 to 9:
                        // AlsCurrent to 6, SingleCellStageCurrent to 7, AlsGainControl to 8 and
                        // SingleCellGainControl to 9. Any of them that is missing is skipped.
                        InputAnalogChannel channel6 = Channels.InputAnalogChannels.FirstOrDefault(e => e.InputAnalogEnum == InputAnalogEnum.AlsCurrent);
                        InputAnalogChannel channel7 = Channels.InputAnalogChannels.FirstOrDefault(e => e.InputAnalogEnum == InputAnalogEnum.SingleCellStageCurrent);
                        InputAnalogChannel channel8 = Channels.InputAnalogChannels.FirstOrDefault(e => e.InputAnalogEnum == InputAnalogEnum.AlsGainControl);
                        InputAnalogChannel channel9 = Channels.InputAnalogChannels.FirstOrDefault(e => e.InputAnalogEnum == InputAnalogEnum.SingleCellGainControl);
                        if (channel6 != null)
                        {
                            channel6.InputAnalogEnum = InputAnalogEnum.AmbientBayToolIdentification6;
                        }

                        if (channel7 != null)
                        {
                            channel7.InputAnalogEnum = InputAnalogEnum.AmbientBayToolIdentification7;
                        }

                        if (channel8 != null)
                        {
                            channel8.InputAnalogEnum = InputAnalogEnum.AmbientBayToolIdentification8;
                        }

                        if (channel9 != null)
                        {
                            channel9.InputAnalogEnum = InputAnalogEnum.AmbientBayToolIdentification9;
                        }
                    }

                    if (analogChannel == InputAnalogEnum.Unknown)
                    {
                        _log.Info("ALS or SingleCell is not installed on this system");
                    }
                    else
                    {
                        foreach (var channel in ambientBayAnalogChannels)
                        {
                            channel.InputAnalogEnum = analogChannel;
                        }
                    }
                }

                // Builds exactly nine slots, five here and four in either branch below. Index i
                // feeds AmbientBayToolIdentification{i+1}, and a missing channel stays as a null
                // slot so the positions do not shift.
                var inputs = new List<InputAnalogChannel>();
                inputs.Add(Channels.InputAnalogChannels.FirstOrDefault(e => e.InputAnalogEnum == InputAnalogEnum.SingleCellCameraFocus));
                inputs.Add(Channels.InputAnalogChannels.FirstOrDefault(e => e.InputAnalogEnum == InputAnalogEnum.SingleCellBarcodeCameraFocus));
                inputs.Add(Channels.InputAnalogChannels.FirstOrDefault(e => e.InputAnalogEnum == InputAnalogEnum.SingleCellMicroscopeFocus));
                inputs.Add(Channels.InputAnalogChannels.FirstOrDefault(e => e.InputAnalogEnum == InputAnalogEnum.SingleCellMicroscopeCamera));
                inputs.Add(Channels.InputAnalogChannels.FirstOrDefault(e => e.InputAnalogEnum == InputAnalogEnum.SingleCellMicroscopeIllumination));

                // Two layouts. Without SingleCellInnoculationApproxTop, slots 6 to 8 take Left,
                // Back and Right, and slot 9 takes ToolSensorOtherTwo. With it, slot 6 is empty,
                // slots 7 and 8 take ToolSensorOtherOne and ToolSensorOtherTwo, and slot 9 takes
                // the ApproxTop channel. In both layouts, slot 9 is empty when an UltrasonicTools
                // channel exists.
                if (Channels.InputAnalogChannels.FirstOrDefault(e => e.InputAnalogEnum == InputAnalogEnum.SingleCellInnoculationApproxTop) == null)
                {
                    inputs.Add(Channels.InputAnalogChannels.FirstOrDefault(e => e.InputAnalogEnum == InputAnalogEnum.SingleCellInnoculationApproxLeft));
                    inputs.Add(Channels.InputAnalogChannels.FirstOrDefault(e => e.InputAnalogEnum == InputAnalogEnum.SingleCellInnoculationApproxBack));
                    inputs.Add(Channels.InputAnalogChannels.FirstOrDefault(e => e.InputAnalogEnum == InputAnalogEnum.SingleCellInnoculationApproxRight));
                    if (Channels.InputAnalogChannels.FirstOrDefault(e => e.InputAnalogEnum == InputAnalogEnum.UltrasonicTools) == null)
                    {
                        inputs.Add(Channels.InputAnalogChannels.FirstOrDefault(e => e.InputAnalogEnum == InputAnalogEnum.ToolSensorOtherTwo));
                    }
                    else
                    {
                        inputs.Add(null);
                    }
                }
                else
                {
                    inputs.Add(null);
                    inputs.Add(Channels.InputAnalogChannels.FirstOrDefault(e => e.InputAnalogEnum == InputAnalogEnum.ToolSensorOtherOne));
                    inputs.Add(Channels.InputAnalogChannels.FirstOrDefault(e => e.InputAnalogEnum == InputAnalogEnum.ToolSensorOtherTwo));
                    if (Channels.InputAnalogChannels.FirstOrDefault(e => e.InputAnalogEnum == InputAnalogEnum.UltrasonicTools) == null)
                    {
                        inputs.Add(Channels.InputAnalogChannels.FirstOrDefault(e => e.InputAnalogEnum == InputAnalogEnum.SingleCellInnoculationApproxTop));
                    }
                    else
                    {
                        inputs.Add(null);
                    }
                }

                // Bays typed Ambient, including those set at the start of this step.
                List<StorageBay> realAmbient = StorageBays.Bays.Where(e => e.Type == StorageBayType.Ambient).ToList();

                // The number of non-null inputs must equal the number of ambient bays. On a
                // mismatch, nothing is renamed and the rest of this step is skipped, as with the
                // checks above.
                if (realAmbient.Count != inputs.Count(e => e != null))
                {
                    var message = string.Format("We has {0} available, but expected {1}", inputs.Count, realAmbient.Count);
                    _log.Error(message);
                    goto AmbientBayToolIdentificationSkipped;
                }

                // Slot position, not order of discovery, picks the name. Example: three ambient
                // bays with channels found only in slots 1, 2 and 4 pass the count check and
                // become identification inputs 1, 2 and 4.
                for (var i = 0; i < 9; i++)
                {
                    if (inputs[i] != null)
                    {
                        switch (i)
                        {
                            case 0:
                                inputs[i].InputAnalogEnum = InputAnalogEnum.AmbientBayToolIdentification1;
                                break;
                            case 1:
                                inputs[i].InputAnalogEnum = InputAnalogEnum.AmbientBayToolIdentification2;
                                break;
                            case 2:
                                inputs[i].InputAnalogEnum = InputAnalogEnum.AmbientBayToolIdentification3;
                                break;
                            case 3:
                                inputs[i].InputAnalogEnum = InputAnalogEnum.AmbientBayToolIdentification4;
                                break;
                            case 4:
                                inputs[i].InputAnalogEnum = InputAnalogEnum.AmbientBayToolIdentification5;
                                break;
                            case 5:
                                inputs[i].InputAnalogEnum = InputAnalogEnum.AmbientBayToolIdentification6;
                                break;
                            case 6:
                                inputs[i].InputAnalogEnum = InputAnalogEnum.AmbientBayToolIdentification7;
                                break;
                            case 7:
                                inputs[i].InputAnalogEnum = InputAnalogEnum.AmbientBayToolIdentification8;
                                break;
                            case 8:
                                inputs[i].InputAnalogEnum = InputAnalogEnum.AmbientBayToolIdentification9;
                                break;
                            default:
                                var message = string.Format("We needed to map AmbientBayToolIdentification{0}, but don't support this", i);
                                _log.Error(message);
                                return;
                        }
                    }
                }

                // Reached only when every check passed and every rename was done.
                calibrationVersionActual = new Version(AppVersions.AmbientBayToolIdentification);
                _log.Info($"Upgrade received from {Version} upgraded to {AppVersions.AmbientBayToolIdentification} Complete");
            }

            // Target of the skips above. The working version then keeps the previous step's value,
            // and every following step still makes its own comparison.
            AmbientBayToolIdentificationSkipped:

            //May be Deprecated prior to 1.6
            if (calibrationVersionActual < new Version(AppVersions.AmbientBayLargeCapacityToolIdentification))
            {
                WriteToDisk(calibrationVersionActual);

                _log.Info($"Upgrade received from {Version} upgraded to {AppVersions.AmbientBayLargeCapacityToolIdentification}");

                // Any tool still typed Unknown becomes AmbientLargeCapacity, in the sampling
                // points, identification tools and physical objects alike.
                if (ToolSensor.SamplingPoints.Any(e => e.ToolType == ToolType.Unknown))
                {
                    foreach (var item in ToolSensor.SamplingPoints.Where(e => e.ToolType == ToolType.Unknown).ToArray())
                    {
                        item.ToolType = ToolType.AmbientLargeCapacity;
                    }
                }

                // If no identification tool was Unknown, the Ambient500 and LargeCapacity sections
                // are both dropped. Otherwise the Ambient500 orientations move into LargeCapacity
                // below.
                if (Identification.Tools.Any(e => e.ToolType == ToolType.Unknown))
                {
                    foreach (var item in Identification.Tools.Where(e => e.ToolType == ToolType.Unknown).ToArray())
                    {
                        item.ToolType = ToolType.AmbientLargeCapacity;
                    }
                }
                else
                {
                    Ambient500 = null;
                    LargeCapacity = null;
                }

                if (PhysicalObjects.Tools.Any(e => e.ToolType == ToolType.Unknown))
                {
                    foreach (var item in PhysicalObjects.Tools.Where(e => e.ToolType == ToolType.Unknown).ToArray())
                    {
                        item.ToolType = ToolType.AmbientLargeCapacity;
                    }
                }

                if (Ambient500 != null)
                {
                    // LargeCapacity must be present here. The Ambient500 section is removed once
                    // its orientations are copied.
                    LargeCapacity.ToolOrientation = Ambient500.ToolOrientation;
                    LargeCapacity.PrintingOrientation = Ambient500.PrintingOrientation;
                    Ambient500 = null;
                }

                calibrationVersionActual = new Version(AppVersions.AmbientBayLargeCapacityToolIdentification);
                _log.Info($"Upgrade received from {Version} upgraded to {AppVersions.AmbientBayLargeCapacityToolIdentification} Complete");
            }

            //May be deprecated prior to 1.6
            if (calibrationVersionActual < new Version(AppVersions.AlignStorageBayToEvanthe_Series400))
            {
                WriteToDisk(calibrationVersionActual);

                // Series400 only: DistanceOutside is raised to at least 150.0. Other models just
                // advance the version.
                if (Default.ModelSeries == ModelSeries.Series400)
                {
                    _log.Info($"Upgrade received from {Version} upgraded to {AppVersions.AlignStorageBayToEvanthe_Series400}");
                    if (StorageBays.DistanceOutside < 150.0 && Default.ModelSeries == ModelSeries.Series400)
                    {
                        StorageBays.DistanceOutside = 150.0;
                    }
                }

                calibrationVersionActual = new Version(AppVersions.AlignStorageBayToEvanthe_Series400);
                _log.Info($"Upgrade received from {Version} upgraded to {AppVersions.AlignStorageBayToEvanthe_Series400}");
            }

            //May be deprecated prior to 1.6
            if (calibrationVersionActual < new Version(AppVersions.AlignFordwardLargeCapacity))
            {
                WriteToDisk(calibrationVersionActual);

                if (Default.ModelSeries == ModelSeries.Series400)
                {
                    _log.Info($"Upgrade received from {Version} upgraded to {AppVersions.AlignFordwardLargeCapacity}");
                    // Example: 150.0 becomes 155.0, and a vertical distance of 100.0 drops to
                    // 95.0; 160.0 and 90.0 are kept.
                    if (StorageBays.DistanceOutside < 155.0)
                    {
                        StorageBays.DistanceOutside = 155.0;
                    }

                    if (StorageBays.AmbientToolApproachDepartVerticalDistance > 95.0)
                    {
                        StorageBays.AmbientToolApproachDepartVerticalDistance = 95.0;
                    }
                }

                calibrationVersionActual = new Version(AppVersions.AlignFordwardLargeCapacity);
                _log.Info($"Upgrade received from {Version} upgraded to {AppVersions.AlignFordwardLargeCapacity}");
            }

            if (calibrationVersionActual < new Version(AppVersions.MigrateMissingIOs))
            {
                WriteToDisk(calibrationVersionActual);

                _log.Info("Removing Legacy IO from the input calibration file.  The file is pre-digitalIO");

                // Input channels on the MTD device are removed outright.
                Channels.InputDigitalChannels.RemoveAll(x => x.DeviceIdentifier == "MTD");


                _log.Info("Renaming the output calibration file for pre-difitalIO");
                // Robot inputs still typed Unknown are dropped.
                RobotChannels.RobotInputDigitalChannels.RemoveAll(x => x.InputDigitalEnum == RobotInputDigitalEnum.Unknown);


                _log.Info("Migrating displacement sensor");
                // The first DisplacementTool robot input, if any, becomes the single
                // DisplacementQ2 input on the default peripheral and is removed from the robot
                // list.
                var ch = RobotChannels.RobotInputDigitalChannels.FirstOrDefault(e => e.InputDigitalEnum == RobotInputDigitalEnum.DisplacementTool);


                // Existing DisplacementQ2 inputs are removed first, so at most one remains. With
                // no robot entry, none remains.
                Channels.InputDigitalChannels.RemoveAll(x => x.InputDigitalEnum == InputDigitalEnum.DisplacementQ2);
                if (ch != null)
                {
                    int channel = ch.Channel;
                    _log.Info($"Robot displacement channel is {channel}");
                    // The channel number becomes a bit mask: channel 8 gives 2^8 = 256.
                    Channels.InputDigitalChannels.Add(new InputDigitalChannel
                    {
                        InputDigitalEnum = InputDigitalEnum.DisplacementQ2,
                        BitFieldValue = (int)Math.Pow(2, channel),
                        DeviceIdentifier = new UlPeripheralCalibration().DeviceIdentifier
                    });
                    RobotChannels.RobotInputDigitalChannels.Remove(ch);
                }

                // Sorted by device, then by bit value; the list is replaced with the sorted copy.
                Channels.InputDigitalChannels = Channels.InputDigitalChannels
                        .OrderBy(e => e.DeviceIdentifier)
                        .ThenBy(e => e.BitFieldValue)
                        .ToList();

                _log.Info("Checking layout V1 configurations complete");

                // Each call moves one robot output, when present, to the peripheral output list
                // with the same channel number.
                MigrateRobotChannel(RobotOutputDigitalEnum.DispenserPrimary, OutputDigitalEnum.DispenserPrimary);
                MigrateRobotChannel(RobotOutputDigitalEnum.DispenserSecondary, OutputDigitalEnum.DispenserSecondary);
                MigrateRobotChannel(RobotOutputDigitalEnum.EngageSchunk, OutputDigitalEnum.EngageSchunk);
                MigrateRobotChannel(RobotOutputDigitalEnum.DisengageSchunk, OutputDigitalEnum.DisengageSchunk);
                MigrateRobotChannel(RobotOutputDigitalEnum.HEPAPower, OutputDigitalEnum.HEPAPower);
                MigrateRobotChannel(RobotOutputDigitalEnum.LightControllerPower, OutputDigitalEnum.LightControllerPower);
                MigrateRobotChannel(RobotOutputDigitalEnum.DoorSafetyResetRelay, OutputDigitalEnum.DoorSafetyResetRelay);
                MigrateRobotChannel(RobotOutputDigitalEnum.CameraTipDetectPowerRelay, OutputDigitalEnum.CameraTipDetectPowerRelay);
                MigrateRobotChannel(RobotOutputDigitalEnum.CameraTipDetectCameraPowerRelay, OutputDigitalEnum.CameraTipDetectCameraPowerRelay);
                MigrateRobotChannel(RobotOutputDigitalEnum.CircuitBreaker1ResetRelay, OutputDigitalEnum.CircuitBreaker1ResetRelay);
                MigrateRobotChannel(RobotOutputDigitalEnum.CircuitBreaker2ResetRelay, OutputDigitalEnum.CircuitBreaker2ResetRelay);
                MigrateRobotChannel(RobotOutputDigitalEnum.CircuitBreaker3ResetRelay, OutputDigitalEnum.CircuitBreaker3ResetRelay);
                MigrateRobotChannel(RobotOutputDigitalEnum.MGuardResetRelay, OutputDigitalEnum.MGuardResetRelay);
                MigrateRobotChannel(RobotOutputDigitalEnum.EthernetSwitchResetRelay, OutputDigitalEnum.EthernetSwitchResetRelay);
                MigrateRobotChannel(RobotOutputDigitalEnum.USBHubResetRelay, OutputDigitalEnum.USBHubResetRelay);
                MigrateRobotChannel(RobotOutputDigitalEnum.HerculesCOMResetRelay, OutputDigitalEnum.HerculesCOMResetRelay);
                MigrateRobotChannel(RobotOutputDigitalEnum.SafetyRelayResetRelay, OutputDigitalEnum.SafetyRelayResetRelay);
                MigrateRobotChannel(RobotOutputDigitalEnum.FestoResetRelay, OutputDigitalEnum.FestoResetRelay);
                MigrateRobotChannel(RobotOutputDigitalEnum.HerculesResetRelay, OutputDigitalEnum.HerculesResetRelay);
                MigrateRobotChannel(RobotOutputDigitalEnum.PLCRelayResetRelay, OutputDigitalEnum.PLCRelayResetRelay);

                MigrateRobotChannel(RobotOutputDigitalEnum.DispenserDeviceReset, OutputDigitalEnum.DispenserDeviceReset);
                MigrateRobotChannel(RobotOutputDigitalEnum.DispenserServerReset, OutputDigitalEnum.DispenserServerReset);
                MigrateRobotChannel(RobotOutputDigitalEnum.VisionTipDetectDeviceReset, OutputDigitalEnum.VisionTipDetectDeviceReset);
                MigrateRobotChannel(RobotOutputDigitalEnum.VisionTipDetectCameraReset, OutputDigitalEnum.VisionTipDetectCameraReset);
                MigrateRobotChannel(RobotOutputDigitalEnum.VisionTipDetectBacklightPower, OutputDigitalEnum.VisionTipDetectBacklightPower);
                MigrateRobotChannel(RobotOutputDigitalEnum.LightCurtainDisable, OutputDigitalEnum.LightCurtainDisable);


                // Sorted by device, then by channel, after all moves are done.
                Channels.OutputDigitalChannels = Channels.OutputDigitalChannels
                                .OrderBy(e => e.DeviceIdentifier)
                                .ThenBy(e => e.Channel)
                                .ToList();
                calibrationVersionActual = new Version(AppVersions.MigrateMissingIOs);

                _log.Info($"Upgrade received from {Version} upgraded to {AppVersions.MigrateMissingIOs} Complete");
            }

            if (calibrationVersionActual < new Version(AppVersions.AlignQuaviDexLinkLayoutA))
            {
                WriteToDisk(calibrationVersionActual);

                // Only this one model series value is renamed; every other series is left
                // unchanged.
                if (Default.ModelSeries == ModelSeries.SeriesQuaviDexLink)
                {
                    Default.ModelSeries = ModelSeries.SeriesQuaviDexLinkLayoutA;
                }

                calibrationVersionActual = new Version(AppVersions.AlignQuaviDexLinkLayoutA);
                _log.Info($"Upgrade received from {Version} upgraded to {AppVersions.AlignQuaviDexLinkLayoutA} Complete");
            }

            _log.Info($"Upgrade received from {Version} upgraded to {AppVersions.AlignQuaviDexLinkLayoutA} Complete");
            // Stores the truncated target, whose major is 1. Deserialize then overwrites Version
            // with the full assembly version before saving.
            _version = calibrationVersionExpected;
        }

        /// <summary>
        /// This method will migrate a robot channel to the corresponding mcc channel.  It is assumed that the
        /// robot eum channel is null in this case, so we patch through the input/output pins from the DUT to the
        /// digital carriers
        /// </summary>
        /// <param name="robotEnum">the enum specified in the legacy channel calibration file.</param>
        /// <param name="mccEnum">the corresponding enum for this channel.</param>
        private void MigrateRobotChannel(RobotOutputDigitalEnum robotEnum, OutputDigitalEnum mccEnum)
        {
            try
            {
                _log.Info($"Checking {robotEnum} conformance...");
                // Only the first entry for robotEnum is moved; any duplicates stay in the robot
                // list.
                RobotOutputDigitalChannel t1 = RobotChannels.RobotOutputDigitalChannels.FirstOrDefault(e => e.OutputDigitalEnum == robotEnum);
                if (t1 != null)
                {
                    int channel = t1.Channel;
                    // The new entry takes the default identifier of UlPeripheralCalibration and
                    // keeps the channel number unchanged, for example robot channel 9 becomes
                    // peripheral channel 9.
                    Channels.OutputDigitalChannels.Add(new OutputDigitalChannel
                    {
                        OutputDigitalEnum = mccEnum,
                        Channel = channel,
                        DeviceIdentifier = new UlPeripheralCalibration().DeviceIdentifier
                    });
                    RobotChannels.RobotOutputDigitalChannels.Remove(t1);
                    _log.Info($"...Checking conformance complete...");
                }
                else
                {
                    _log.Info($"...Checking conformance complete channel not found in file...");
                }
            }
            catch (Exception e)
            {
                // The failure is logged and swallowed, so the remaining calls in MigrateMissingIOs
                // still run.
                _log.Error($"Failed to register a new IO channel... {robotEnum } or {mccEnum} " +
                    $"\nException message -- {e.Message}" +
                    $"\ninner exception -- {e.InnerException}" +
                    $"\ndata -- {e.Data}");
            }
        }
    }
}
