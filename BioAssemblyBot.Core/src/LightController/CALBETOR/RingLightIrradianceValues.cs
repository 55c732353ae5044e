using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using log4net;
using BioAssemblyBot.Core.Properties;

namespace BioAssemblyBot.Core.LightController.CALBETOR
{
    /// <summary>
    /// A single calibrated ring light setting: frequency and duty cycle with the resulting irradiance.
    /// </summary>
    [Serializable]
    public class RingLightIrradianceValue
    {
        #region Instance Properties

        /// <summary>
        /// Gets or sets the PWM frequency.
        /// </summary>
        public int Frequency { get; set; }

        /// <summary>
        /// Gets or sets the PWM duty cycle.
        /// </summary>
        public int DutyCycle { get; set; }

        /// <summary>
        /// Gets or sets the measured irradiance.
        /// </summary>
        public float? Irradiance { get; set; }

        #endregion Instance Properties
    }

    /// <summary>
    /// Data container for values needed to calibrate the ring light to different irradiances and frequencies and duty cycles.
    /// </summary>
    [Serializable]
    public class RingLightIrradianceValues
    {
        #region Static Fields and Constants

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly object LockObject = new object();

        #endregion Static Fields and Constants

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RingLightIrradianceValues"/> class.
        /// </summary>
        public RingLightIrradianceValues()
        {
            // A fresh instance, returned when no file exists, has empty tables. GetNearestValue
            // then throws, and min/max lookups return null.
            IrradianceValues = new Dictionary<Guid, RingLightIrradianceValue[]>();

            HoursSinceLastCalibration = new Dictionary<Guid, double>();

            BeamWidthMm = 12.0;
            AssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        #endregion Constructors

        #region Constants, Statics, and Enum Values

        /// <summary>
        /// Gets the acceptable duty cycle values.
        /// </summary>
        public static readonly int[]
            DutyCycleValues =
                {
                    // Skip 0 because it will create an interval where the irradiance does not change
                    1,5, 15, 20, 21, 23, 25, 27, 35, 45, 50, 55, 60, 65, 70, 75, 80, 85, 90, 95, 
                    100
                };

        /// <summary>
        /// Gets the acceptable frequency values.
        /// </summary>
        public static readonly int[]
            FrequencyValues =
                {
                    100, 100,100,
                    100, 100, 100, 100, 100, 100,
                    100, 100, 100, 100, 100, 100, 100, 100, 100, 100, 100, 100
                };

        #endregion Constants, Statics, and Enum Values

        #region Static Methods and Operators

        private static string CreateFilePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Resources.ApplicationCalbetorCompany, Resources.ApplicationName, Resources.RingLightIrradianceValuesFilename);
        }

        private static string GetFilePath()
        {
            // A file next to the assembly takes priority for both Load and Save.
            var manualLabTechOverride = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Resources.RingLightIrradianceValuesFilename);
            if (File.Exists(manualLabTechOverride))
            {
                return manualLabTechOverride;
            }

            // CreateFilePath already ends in the file name, so this adds the name a second time.
            // The directory created by Save is CreateFilePath itself.
            return Path.Combine(CreateFilePath(), Resources.RingLightIrradianceValuesFilename);
        }

        #endregion Static Methods and Operators

        #region Instance Properties

        /// <summary>
        /// Gets or sets the irradiance values to be used for calibration
        /// </summary>
        public Dictionary<Guid, RingLightIrradianceValue[]> IrradianceValues { get; set; }

        /// <summary>
        /// Private, but kept in the JSON so lamp hours survive a save and load.
        /// </summary>
        [JsonProperty]
        private Dictionary<Guid, double> HoursSinceLastCalibration { get; set; }

        /// <summary>
        /// Gets or sets the beam width based on a specific target size in mm.
        /// </summary>
        /// <value>
        /// The beam width mm.
        /// </value>
        public double BeamWidthMm { get; set; }

        /// <summary>
        /// Gets or sets the assembly version 
        /// </summary>
        public string AssemblyVersion { get; set; }

        #endregion Instance Properties

        #region Instance Methods

        public double GetHoursSinceLastCalibration(Guid uniqueToolIdentifier)
        {
            if (HoursSinceLastCalibration.ContainsKey(uniqueToolIdentifier))
            {
                return HoursSinceLastCalibration[uniqueToolIdentifier];
            }

            // A tool with no recorded hours counts as freshly calibrated.
            return 0;
        }

        public void ResetHoursSinceLastCalibration(Guid uniqueToolIdentifier)
        {
            // Only tools that already have an entry are reset; an unknown tool gets no entry.
            if (HoursSinceLastCalibration.ContainsKey(uniqueToolIdentifier))
            {
                HoursSinceLastCalibration[uniqueToolIdentifier] = 0;
            }
        }

        public void SetIrradianceValues(Guid uniqueToolIdentifier, RingLightIrradianceValue[] irradianceValues)
        {
            if (IrradianceValues.ContainsKey(uniqueToolIdentifier))
            {
                IrradianceValues[uniqueToolIdentifier] = irradianceValues;
            }
            else
            {
                IrradianceValues.Add(uniqueToolIdentifier, irradianceValues);
            }
        }

        #endregion Instance Methods

        #region Static Members

        public static RingLightIrradianceValues Load()
        {
            var filepath = GetFilePath();
            if (!File.Exists(filepath))
            {
                return new RingLightIrradianceValues();
            }

            string json;
            // The lock only serializes file access within this process; deserialization happens
            // outside it.
            lock (LockObject)
            {
                json = File.ReadAllText(filepath);
            }

            return JsonConvert.DeserializeObject<RingLightIrradianceValues>(json);
        }

        public void Save()
        {
            Directory.CreateDirectory(CreateFilePath());

            var json = JsonConvert.SerializeObject(this, Formatting.Indented);

            lock (LockObject)
            {
                File.WriteAllText(GetFilePath(), json);
            }
        }

        public static void IncrementHoursSinceLastCalibration(Guid uniqueToolIdentifier, double hoursToIncrement)
        {
            // The table is reloaded from disk, changed and saved back. Any unsaved in-memory copy
            // is neither used nor updated.
            var ringLightIrradianceValues = RingLightIrradianceValues.Load();

            if (ringLightIrradianceValues.HoursSinceLastCalibration.ContainsKey(uniqueToolIdentifier))
            {
                ringLightIrradianceValues.HoursSinceLastCalibration[uniqueToolIdentifier] += hoursToIncrement;
            }
            else
            {
                ringLightIrradianceValues.HoursSinceLastCalibration.Add(uniqueToolIdentifier, hoursToIncrement);
            }

            ringLightIrradianceValues.Save();
        }

        public RingLightIrradianceValue GetNearestValue(Guid uniqueToolIdentifier, float irradiance)
        {
            if (IrradianceValues == null || !IrradianceValues.Any())
            {
                // Should not be possible to load a controller unless these are populated
                throw new InvalidOperationException(string.Format(Resources.Error_Light_Ring_Irradiance_Values_Empty, uniqueToolIdentifier));
            }

            if (!IrradianceValues.ContainsKey(uniqueToolIdentifier))
            {
                var msg = string.Format(Resources.Error_Invaid_Tool_Not_Found, uniqueToolIdentifier, uniqueToolIdentifier);
                Log.Error(msg);
                throw new ArgumentNullException(msg);
            }

            // The first entry is the starting pick; if it has no irradiance, any measured entry
            // replaces it. An empty array throws here.
            RingLightIrradianceValue nearestSoFar = IrradianceValues[uniqueToolIdentifier].First();

            var lowestOffsetSoFar = nearestSoFar.Irradiance.HasValue ? Math.Abs(irradiance - nearestSoFar.Irradiance.Value) : float.MaxValue;

            foreach (var irradianceValue in IrradianceValues[uniqueToolIdentifier])
            {
                if (!irradianceValue.Irradiance.HasValue)
                {
                    continue;
                }

                var checkValue = Math.Abs(irradiance - irradianceValue.Irradiance.Value);
                // A strict less-than keeps the earlier entry on ties. A request of 7 against 5 and
                // 9 returns 5.
                if (checkValue < lowestOffsetSoFar)
                {
                    nearestSoFar = irradianceValue;
                    lowestOffsetSoFar = checkValue;
                }
            }

            Log.Debug($"Nearest frequency and duty cycle for: [{irradiance}] are freq: [{nearestSoFar.DutyCycle}], duty cycle: [{nearestSoFar.Frequency}]. Irradiance: [{nearestSoFar.Irradiance}].");

            return nearestSoFar;
        }

        public RingLightIrradianceValue GetMaximumIrradiance(Guid uniqueToolIdentifier)
        {
            if (!IrradianceValues.ContainsKey(uniqueToolIdentifier))
            {
                return null;
            }

            var maxSoFar = IrradianceValues[uniqueToolIdentifier].First();
            foreach (var val in IrradianceValues[uniqueToolIdentifier])
            {
                // Nullable comparison is false when either side is null, so null entries never
                // replace the current pick. If the first entry is null, it is returned as is.
                if (val.Irradiance > maxSoFar.Irradiance)
                {
                    maxSoFar = val;
                }
            }

            return maxSoFar;
        }

        public RingLightIrradianceValue GetMinimumIrradiance(Guid uniqueToolIdentifier)
        {
            if (!IrradianceValues.ContainsKey(uniqueToolIdentifier))
            {
                return null;
            }

            var minSoFar = IrradianceValues[uniqueToolIdentifier].First();
            foreach (var val in IrradianceValues[uniqueToolIdentifier])
            {
                if (val.Irradiance < minSoFar.Irradiance)
                {
                    minSoFar = val;
                }
            }

            return minSoFar;
        }

        #endregion Static Members
    }
}
