/*
 * Loads and saves the microplate list as JSON at Paths.MicroplateData, following the same pattern
 * as MediaStationData. A missing file reads as an empty list, and deserialization errors are
 * thrown together as one exception. Saving copies the current file to a timestamped .txt in
 * Paths.Backups before overwriting it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace BioAssemblyBot.Core.Containers
{
    public sealed class MicroplateData
    {
        public static List<Microplate> GetMicroplates()
        {
            if (!File.Exists(Paths.MicroplateData))
                return new List<Microplate>();
            var errors = new List<string>();
            // Each failure is marked handled so parsing continues; if any occurred, the partly
            // built list is discarded and one exception with every message is thrown.
            var microplates = JsonConvert.DeserializeObject<List<Microplate>>(File.ReadAllText(Paths.MicroplateData),
                new JsonSerializerSettings
                {
                    Error = (sender, args) =>
                    {
                        errors.Add(args.ErrorContext.Error.Message);
                        args.ErrorContext.Handled = true;
                    }
                });
            if (errors.Count > 0)
                throw new Exception(string.Join(Environment.NewLine, errors));
            return microplates;
        }

        public static void StoreMicroplates(List<Microplate> microplates)
        {
            var microplatesFileInfo = new FileInfo(Paths.MicroplateData);
            var fileName = string.Format(@"{0}_{1:yyyyMMddHmmssff}.txt", microplatesFileInfo.Name, DateTime.Now);
            var fullPath = Path.Combine(Paths.Backups, fileName);
            if (File.Exists(Paths.MicroplateData))
            {
                File.Copy(Paths.MicroplateData, fullPath, true);
            }
            // Written without indentation, replacing the whole file.
            File.WriteAllText(Paths.MicroplateData, JsonConvert.SerializeObject(microplates));
        }
    }
}
