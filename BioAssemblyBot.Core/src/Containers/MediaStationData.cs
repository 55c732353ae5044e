/*
 * Loads and saves the media station list as JSON at Paths.MediaStationData. Reading returns an
 * empty list when the file is missing. It gathers every deserialization error and throws them
 * together. Saving first copies any existing file into Paths.Backups under a timestamped name,
 * then overwrites the data file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace BioAssemblyBot.Core.Containers
{
    public sealed class MediaStationData
    {
        private static readonly string DataPath = Paths.MediaStationData;

        public static List<MediaStation> GetMediaStations()
        {
            if (!File.Exists(DataPath))
                return new List<MediaStation>();
            var errors = new List<string>();
            var stations = JsonConvert.DeserializeObject<List<MediaStation>>(File.ReadAllText(DataPath), new JsonSerializerSettings
            {
                Error = (sender, args) =>
                {
                    // Marking each error handled lets Json.NET keep parsing, so the single
                    // exception below lists every problem, one per line.
                    errors.Add(args.ErrorContext.Error.Message);
                    args.ErrorContext.Handled = true;
                }
            });
            if (errors.Count > 0)
                throw new Exception(string.Join(Environment.NewLine, errors));
            return stations;
        }

        public static void StoreMediaStations(List<MediaStation> mediaStations)
        {
            var mediaStationsFileInfo = new FileInfo(DataPath);
            // The backup name is the data file's name plus a timestamp down to hundredths of a
            // second and a .txt suffix; an existing backup with the same name is overwritten.
            var fileName = string.Format(@"{0}_{1:yyyyMMddHmmssff}.txt", mediaStationsFileInfo.Name, DateTime.Now);
            var fullPath = Path.Combine(Paths.Backups, fileName);
            if (File.Exists(DataPath))
            {
                File.Copy(DataPath, fullPath, true);
            }
            File.WriteAllText(DataPath, JsonConvert.SerializeObject(mediaStations));
        }
    }
}
