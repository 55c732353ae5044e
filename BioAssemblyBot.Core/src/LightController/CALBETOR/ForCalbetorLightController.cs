using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using log4net;
using BioAssemblyBot.Core.Properties;

namespace BioAssemblyBot.Core.LightController.CALBETOR
{
    [Serializable]
    public class RingLightBeamProfileIrradianceValue
    {
        #region Public Constructors

        public RingLightBeamProfileIrradianceValue(float x, float y, float irradiance)
        {
            X = x;
            Y = y;
            Irradiance = irradiance;
        }

        #endregion Public Constructors

        #region Public Properties

        public float X { get; set; }
        public float Y { get; set; }
        public float? Irradiance { get; set; }

        #endregion Public Properties
    }

    [Serializable]
    public class RingLightBeamProfileIrradianceValues
    {
        #region Static Fields and Constants

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static string BeamProfilePath = Path.Combine(Paths.Diagnostics, Resources.RingLightBeamProfileDirectoryName);

        private static readonly object LockObject = new object();

        #endregion Static Fields and Constants

        #region Methods

        /// <summary>
        /// The value is formatted into the file name, so every Z height gets its own beam profile
        /// file.
        /// </summary>
        private static string CreateBeamProfileFilePath(float value)
        {
            var filename = string.Format(Resources.RingLightBeamProfileZFilename, value);

            // This is a file that may be manually created by Lab Techs
            // Check if this file exists in the same location as the assembly.
            var manualLabTechOverride = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), filename);
            // A file placed next to the assembly takes priority, and Save then overwrites that
            // file instead of the diagnostics copy.
            if (File.Exists(manualLabTechOverride))
            {
                return manualLabTechOverride;
            }

            return Path.Combine(BeamProfilePath, filename);
        }


        #endregion Methods

        #region Public Constructors

        public RingLightBeamProfileIrradianceValues()
        {
            BeamProfileValues = new List<RingLightBeamProfileIrradianceValue>();
        }

        #endregion Public Constructors

        #region Public Properties

        public List<RingLightBeamProfileIrradianceValue> BeamProfileValues { get; set; }

        #endregion Public Properties

        #region Public Methods

        public void SetIrradianceValues(List<RingLightBeamProfileIrradianceValue> beamProfileValues)
        {
            BeamProfileValues = beamProfileValues;
        }

        public void Save(float zValue)
        {
            lock (LockObject)
            {
                // The diagnostics directory is created even when the override path is the one
                // written.
                Directory.CreateDirectory(BeamProfilePath);

                var content = string.Empty;

                // Values are assumed ordered row by row with equal Y. A change in Y starts a new
                // line, and each value keeps a trailing comma, so "1,2,\n3,4,".
                for (var i = 0; i < BeamProfileValues.Count; i++)
                {
                    var val = BeamProfileValues[i];

                    // Values of the same row are separated by commas; a new row starts on a new line.
                    if (i == 0 || val.Y == BeamProfileValues[i - 1].Y)
                    {
                        // A null irradiance is written as an empty field.
                        content += $"{val.Irradiance},";
                    }
                    else
                    {
                        content += $"{Environment.NewLine}{val.Irradiance},";
                    }
                }

                // The whole file is replaced. An empty list writes an empty file.
                File.WriteAllText(CreateBeamProfileFilePath(zValue), content);
            }
        }

        #endregion Public Methods
    }
}
