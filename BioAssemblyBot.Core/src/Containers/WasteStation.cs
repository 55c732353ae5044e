/*
 * Holds the settings of one waste container and loads and saves the list of them as JSON.
 * WasteStation keeps the name, accepted waste type, approach distances and box geometry, and
 * starts with default dimensions. WasteStationData reads the list from the file at
 * Paths.WasteStationData. It returns an empty list when that file is absent. Before overwriting
 * the file with a new list, it copies the existing file into the backups folder.
 */
using System;
using System.IO;
using System.Collections.Generic;
using CALBETOR.Core.Geometry;
using Newtonsoft.Json;

using BioAssemblyBot.Core.Physical; 
using log4net;

namespace BioAssemblyBot.Core.Containers
{
    /// <summary>
    /// Every value has a public getter and setter, which Json.NET uses when the list is read and
    /// written.
    /// </summary>
    public sealed class WasteStation
    {        

        #region Common Properties
        public string Name { get => _name; set => _name = value; }
        private string _name = string.Empty;

        public WasteType WasteType { get => _wasteType; set => _wasteType = value; }
        private WasteType _wasteType = WasteType.Anything;

        public double PipetteApproachDistance { get => _pipetteApproachDistance; set => _pipetteApproachDistance = value; }
        private double _pipetteApproachDistance;

        public double SingleCellApproachDistance { get => _singleCellApproachDistance; set => _singleCellApproachDistance = value; }
        private double _singleCellApproachDistance;
        #endregion

        #region Container Geometry
        /// <summary>
        /// Initial values for the dimension fields below; a stored entry that omits a dimension
        /// keeps these after deserialization.
        /// </summary>
        public const double WASTE_STATION_LENGTH_DEFAULT = 86.0;
        public const double WASTE_STATION_WIDTH_DEFAULT = 26.0;
        public const double WASTE_STATION_HEIGHT_DEFAULT = 34.0;
        public const double WASTE_STATION_FILL_LEVEL_HEIGHT_DEFAULT = 29.0;
        public SixAxisPoint CenterAreaLocation { get => _centerAreaLocation; set => _centerAreaLocation = value; }
        private SixAxisPoint _centerAreaLocation = new SixAxisPoint(0.0, 0.0, 0.0, 0.0f, 0.0f, 0.0f);

        public SixAxisPoint RemovalForkLocation { get => _removalForkLocation; set => _removalForkLocation = value; }
        private SixAxisPoint _removalForkLocation = new SixAxisPoint(0.0, 0.0, 0.0, 0.0f, 0.0f, 0.0f);

        public double ContainerLength { get => _containerLength; set => _containerLength = value; }
        private double _containerLength = WASTE_STATION_LENGTH_DEFAULT;

        public double ContainerWidth { get => _containerWidth; set => _containerWidth = value; }
        private double _containerWidth = WASTE_STATION_WIDTH_DEFAULT;

        public double ContainerHeight { get => _containerHeight; set => _containerHeight = value; }
        private double _containerHeight = WASTE_STATION_HEIGHT_DEFAULT;

        public double FillLevelHeight { get => _fillLevelHeight; set => _fillLevelHeight = value; }
        private double _fillLevelHeight = WASTE_STATION_FILL_LEVEL_HEIGHT_DEFAULT;
        #endregion
    }



    public sealed class WasteStationData
    {
        /// <summary>
        /// Being static readonly, the path is read once, when the class is first used.
        /// </summary>
        private static readonly string _wasteStationFile = Paths.WasteStationData;

        public static List<WasteStation> GetWasteStations()
        {
            // A missing file is not an error: callers get an empty list.
            if (!File.Exists(_wasteStationFile))
            {
                return new List<WasteStation>();
            }

            // Errors reported to this handler are collected, then joined one per line into a
            // single Exception.
            List<string> errors = new List<string>();
            var result = JsonConvert.DeserializeObject<List<WasteStation>>(
                                     File.ReadAllText(_wasteStationFile), 
                                     new JsonSerializerSettings() { Error = (sender, errorArgs) => errors.Add(errorArgs.ErrorContext.Error.Message)  }
                                     );

            if (errors.Count > 0)
            {
                throw new Exception(string.Join(Environment.NewLine, errors));
            }

            // A file holding only the JSON literal null yields a null list here.
            return result;
        }

        /// <summary>
        /// Replaces the whole file with the given list, after backing up the previous contents.
        /// </summary>
        public static void StoreWasteStations(List<WasteStation> wasteStations)
        {
            FileInfo fi = new FileInfo(_wasteStationFile);

            // Write the current file to a backup file.
            string backupFile = $"{fi.Name}.backup.{DateTime.Now:yyyyMMddhhmmss}.xml";
            // The timestamp goes down to seconds, so two stores within the same second produce the
            // same name, and the second copy overwrites the first.
            string backupFilePath = Path.Combine(Paths.Backups, backupFile);

            // On the first store there is no file yet, so no backup is made.
            if (File.Exists(_wasteStationFile))
            {
                // copy(source, target, overwrite)
                File.Copy(_wasteStationFile, backupFilePath, true);
            }

            // Written with default settings, matching how GetWasteStations reads it back.
            File.WriteAllText(_wasteStationFile, JsonConvert.SerializeObject(wasteStations));
        }
    }
}
