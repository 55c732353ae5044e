using CALBETOR.Core.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Containers
{
    public sealed class WashStationData
    {
        public WashStationData()
        { }

        /// <summary>
        /// The path is read once, when the type is first used, so a later change to
        /// Paths.WashStationData is not picked up here.
        /// </summary>
        private static readonly string _washStationPath = Paths.WashStationData;

        public static List<WashStation> GetWashStations()
        {
            if (!System.IO.File.Exists(_washStationPath))
            {
                return new List<WashStation>();
            }

            var errors = new List<string>();
            var washStations = JsonConvert.DeserializeObject<List<WashStation>>(System.IO.File.ReadAllText(_washStationPath),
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
                throw new Exception(String.Join(", ", errors));
            }

            return washStations;
        }

        public static void StoreWashStations(List<WashStation> washStations)
        {
            var info = new System.IO.FileInfo(_washStationPath);
            // The backup name holds the current time to the second, the same scheme as the
            // microplate and group files.
            var filename = String.Format("{0}.{1}.{2}", info.Name, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture), "txt");
            var backupPath = System.IO.Path.Combine(Paths.Backups, filename);
            if (System.IO.File.Exists(_washStationPath))
            {
                System.IO.File.Copy(_washStationPath, backupPath, true);
            }

            System.IO.File.WriteAllText(_washStationPath, JsonConvert.SerializeObject(washStations));
        }
    }
}
