using CALBETOR.Core.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Containers
{
    public sealed class MicroplateStationGroupData
    {
        #region Constructors

        public MicroplateStationGroupData()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Unlike the station data, loading and storing groups takes no lock. A failed parse throws
        /// a plain Exception, not a JsonException.
        /// </summary>
        public static List<MicroplateStationGroup> GetMicroplateStationGroups()
        {
            if (!System.IO.File.Exists(Paths.MicroplateStationGroupData))
            {
                return new List<MicroplateStationGroup>();
            }

            var errors = new List<string>();
            var microplateStationGroups = JsonConvert.DeserializeObject<List<MicroplateStationGroup>>(System.IO.File.ReadAllText(Paths.MicroplateStationGroupData),
                new JsonSerializerSettings()
                {
                    Error = delegate (object sender, ErrorEventArgs args)
                    {
                        errors.Add(args.ErrorContext.Error.Message);
                        args.ErrorContext.Handled = true;
                    }
                });

            // Must handle any errors here.  If we do not, any misconfiguration of data file
            // will mean that we don't hear about it because they'll be handled by the Json reader
            // and we will never get the exception to handle it anyway.
            if (errors.Count > 0)
            {
                throw new Exception(string.Join(", ", errors));
            }

            return microplateStationGroups;
        }

        public static void StoreMicroplateStationGroups(List<MicroplateStationGroup> microplateStationGroups)
        {
            var info = new System.IO.FileInfo(Paths.MicroplateStationGroupData);
            // The backup is named from the file name plus the current time to the second,
            // and it goes into the Backups folder. A later store in the same second overwrites
            // that backup.
            var filename = string.Format("{0}.{1}.{2}", info.Name, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture), "txt");
            var backupPath = System.IO.Path.Combine(Paths.Backups, filename);
            if (System.IO.File.Exists(Paths.MicroplateStationGroupData))
            {
                System.IO.File.Copy(Paths.MicroplateStationGroupData, backupPath, true);
            }

            System.IO.File.WriteAllText(Paths.MicroplateStationGroupData, JsonConvert.SerializeObject(microplateStationGroups));
        }

        #endregion
    }
}
