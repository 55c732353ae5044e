/*
 * Builds the on-disk locations the application reads and writes, all rooted at a CALBETOR\Ascent
 * folder under the machine-wide common application data folder. Every property is recomputed on
 * each access from Root, or from Diagnostics or ActionPlugins, and none creates a directory or
 * checks that a file exists. The three SingleCell diagnostic log properties are bare file names
 * with no folder. CreateFilename derives a per-stage JSON file name from a base name and a stage,
 * comparing the stage's name against BioAssemblyBot.DeadDeck.
 */
using BioAssemblyBot.Core.Physical;
using System;
using System.IO;

namespace BioAssemblyBot.Core
{
    /// <summary>
    /// All path members are static, and Root is the one place that decides the base folder, so
    /// changing it moves every derived path. SingleCellDiagnosticData ends up at
    /// Diagnostics\SingleCell because Path.Combine drops earlier parts when a later part is already
    /// rooted, and Diagnostics is a full path.
    /// </summary>
    public class Paths
    {
        #region Constructors

        /// <summary>
        /// An instance carries no state; the paths are reached through the type.
        /// </summary>
        public Paths() { }

        #endregion

        #region Structure

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\Settings
        /// </summary>
        public static string Settings => Path.Combine(Root, @"Settings");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent
        /// </summary>
        public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"CALBETOR", @"Ascent");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\Diagnostics
        /// </summary>
        public static string Diagnostics => Path.Combine(Root, @"Diagnostics");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\StageLocations
        /// </summary>
        public static string StageLocations => Path.Combine(Root, @"StageLocations");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\ActionPlugins
        /// </summary>
        public static string ActionPlugins => Path.Combine(Root, @"ActionPlugins");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\ActionPlugins\configs
        /// </summary>
        public static string ActionPluginConfiguration => Path.Combine(ActionPlugins, "configs");



        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\StageHeightmap.json
        /// </summary>
        public static string StageHeightmap => Path.Combine(Root, @"StageHeightmap.json");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\ScanHeightmap.bin
        /// </summary>
        public static string ScanHeightmap => Path.Combine(Root, @"ScanHeightmap.bin");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\ScanHeightmapOffset.json
        /// </summary>
        public static string ScanHeightmapOffset => Path.Combine(Root, @"ScanHeightmapOffset.json");

        #endregion

        #region MutationLog
        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\StageLevelMeasurements.json
        /// </summary>
        public static string StageLevelMeasurements => Path.Combine(Root, @"StageLevelMeasurements.json");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\MutationLog.json
        /// </summary>
        public static string MutationLog => Path.Combine(Root, @"MutationLog.json");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\Backups
        /// </summary>
        public static string Backups => Path.Combine(Root, @"Backups");
        #endregion

        #region Software-Config
        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\MicroplateData.json
        /// </summary>
        public static string MicroplateData => Path.Combine(Root, @"MicroplateData.json");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\MicroplateStationData.json
        /// </summary>
        public static string MicroplateStationData => Path.Combine(Root, @"MicroplateStationData.json");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\MicroplateGroupData.json
        /// </summary>
        public static string MicroplateStationGroupData => Path.Combine(Root, @"MicroplateGroupData.json");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\PipetteData.json 
        /// </summary>
        public static string PipetteData => Path.Combine(Root, @"PipetteData.json");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\PipettePathData.json
        /// </summary>
        public static string PipettePathData => Path.Combine(Root, @"PipettePathData.json");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\TipStationData.json
        /// </summary>
        public static string TipStationData => Path.Combine(Root, @"TipStationData.json");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\PipetteTipData.json 
        /// </summary>
        public static string PipetteTipData => Path.Combine(Root, @"PipetteTipData.json");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\TipMeasurements.json 
        /// </summary>
        public static string TipMeasurements => Path.Combine(Root, @"TipMeasurements.json");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\CleanDispensingTip.json 
        /// </summary>
        public static string CleanDispensingTip => Path.Combine(Root, @"CleanDispensingTip.json");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\SingleCellPathData.json
        /// </summary>
        public static string SingleCellPathData => Path.Combine(Root, @"SingleCellPathData.json");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\Diagnostics\SingleCell\
        /// </summary>
        public static string SingleCellDiagnosticData => Path.Combine(new string[]{ Path.Combine(Root, Path.Combine(Diagnostics, "SingleCell")) });

        /// <summary>
        /// Log.csv
        /// </summary>
        public static string SingleCellDiagnosticLogData => "Log.csv";

        /// <summary>
        /// ImpedanceLog.csv
        /// </summary>
        public static string SingleCellDiagnosticImpedanceData => "ImpedanceLog.csv";

        /// <summary>
        /// PumpControlLog.csv
        /// </summary>
        public static string SingleCellDiagnosticPumpData => "PumpControlLog.csv";

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\EnvironmentalMeasurements.csv
        /// </summary>
        public static string EnvironmentalMeasurements => Path.Combine(Root, @"EnvironmentalMeasurements.csv");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\MediaStationData.json
        /// </summary>
        public static string MediaStationData => Path.Combine(Root, @"MediaStationData.json");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\WashStationData.json
        /// </summary>
        public static string WashStationData => Path.Combine(Root, @"WashStationData.json");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\WasteStationData.json
        /// </summary>
        public static string WasteStationData => Path.Combine(Root, @"WasteStationData.json");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\PlanarInjectionCradle.json
        /// </summary>
        public static string PlanarInjectionCradle => Path.Combine(Root, @"PlanarInjectionCradle.json");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\PlanarInjectionSet.json
        /// </summary>
        public static string PlanarInjectionSet => Path.Combine(Root, @"PlanarInjectionSet.json");

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\StateLockLog.json
        /// </summary>
        public static string StateLockLog => Path.Combine(Root, @"StateLockLog.json");
        #endregion

        #region Tissue Assembly

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\TissueAssembly\
        /// </summary>
        public static string TissueAssembly => Path.Combine(Root, "TissueAssembly");

        #endregion

        #region HMI Preferences
        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\HmiUserPreferences.json
        /// </summary>
        public static string HmiUserPreferences => Path.Combine(Root, @"HmiUserPreferences.json");

        #endregion

        #region Diagnostics and Analysis

        /// <summary>
        /// %ProgramData%\CALBETOR\Ascent\PeakTorqueMeasurements.json
        /// </summary>
        public static string PeakTorqueMeasurements => Path.Combine(Root, @"PeakTorqueMeasurements.json");

        #endregion

        #region File Manipulation Methods
        /// <summary>
        /// Append nothing if the stage is attached to the robot
        /// Otherwise, append _[StageName]
        /// </summary>
        public static string CreateFilename(string baseName, IStage stage)
        {
            // A null stage, or one with a null or empty Name, falls to the empty-string branch, so
            // the caller gets no file name rather than an exception.
            if (!string.IsNullOrEmpty(stage?.Name))
            {
                // The DeadDeck stage keeps the plain name and any other stage gets its name
                // appended, with .json always added, so baseName should carry no extension: a
                // baseName of StageHeightmap gives StageHeightmap.json for DeadDeck and
                // StageHeightmap_Left.json for a stage named Left.
                return stage.Name == BioAssemblyBot.DeadDeck.Name 
                    ? $"{baseName}.json"
                    : $"{baseName}_{stage.Name}.json";
            }
            else
            {
                // Callers must check for this empty result; Path.Combine(folder, string.Empty)
                // returns just the folder.
                return string.Empty;
            }
        }

        #endregion
    }
}
