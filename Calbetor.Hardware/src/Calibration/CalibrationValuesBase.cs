/*
 * Base class for calibration settings that persist as indented JSON in Calibration.json. Only
 * members marked [JsonProperty] are serialized, including Version, which is stored as a string and
 * parsed back into _version. Save writes beside the executing assembly, creating or overwriting
 * the file. GetFilePath returns the path of an existing file in the assembly folder, and
 * GetProgramDataFilePath does the same for the common application data folder; both return null
 * when no file is there.
 */
namespace Calbetor.Hardware.Calibration
{
    using System;
    using System.IO;
    using System.Reflection;
    using log4net;
    using Newtonsoft.Json;
    using log4net.Core;

#pragma warning disable RCS1102
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class CalibrationValuesBase
    {
        /// <summary>
        /// Static, so every subclass shares one logger; Save reports its failures here.
        /// </summary>
        protected static readonly ILog Log = LogManager.GetLogger(typeof(CalibrationValuesBase));
        protected static readonly string calibrationFileName = "Calibration.json";

        protected CalibrationValuesBase()
        {
        }

        [JsonProperty]
        public string Version
        {
            get
            {
                return _version.ToString();
            }
            protected set
            {
                System.Version.TryParse(value, out this._version);
            }
        }

        protected Version _version = new Version("1.0.0.0");

        public abstract void Upgrade(Version toVersion);

        public bool Save()
        {
            try
            {
                // GetFilePath returns null when the file does not exist yet, so the path beside
                // the assembly is then built here; Save creates or overwrites that file.
                var path = GetFilePath() ?? Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), calibrationFileName);

                // make sure the directory of the config file exists
                var dirName = Path.GetDirectoryName(path);

                if (string.IsNullOrEmpty(dirName))
                {
                    throw new Exception("Directory name to save configuration file cannot be null/empty.");
                }

                if (!Directory.Exists(dirName))
                {
                    Directory.CreateDirectory(dirName);
                }

                // Passing false overwrites the file: earlier contents are replaced, not appended
                // to.
                using (var writer = new StreamWriter(path, false))
                {
                    // Null and default-valued members are left out of the JSON, so a field equal
                    // to its type's default, such as 0 or false, does not appear in the file.
                    var serializer = new JsonSerializer
                    {
                        Formatting = Formatting.Indented,
                        NullValueHandling = NullValueHandling.Ignore,
                        DefaultValueHandling = DefaultValueHandling.Ignore
                    };
                    serializer.Serialize(writer, this);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Each failure, including the empty-directory check above and any I/O error, ends
                // here and makes Save return false instead of throwing.
                Log.Error(ex);
            }

            return false;
        }

        protected static string GetFilePath()
        {
            var configFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                calibrationFileName);
            if (!File.Exists(configFilePath))
            {
                return null;
            }

            return configFilePath;
        }

        protected static string GetProgramDataFilePath()
        {
            var configFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Example Vendor", @"Calbetor.Hardware.Incubator.Service", calibrationFileName);

            // As in GetFilePath, null is returned instead of the path when no file exists there.
            if (!File.Exists(configFilePath))
            {
                return null;
            }

            return configFilePath;
        }
    }
#pragma warning restore RCS1102
}
