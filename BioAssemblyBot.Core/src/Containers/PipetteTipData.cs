using CALBETOR.Core.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Containers
{
    public sealed class PipetteTipData
    {
        public PipetteTipData()
        { }

        /// <summary>
        /// Same loading rules as the other data files: a missing file gives an empty list, and any
        /// parse error throws after parsing finishes.
        /// </summary>
        public static List<PipetteTip> GetPipetteTips()
        {
            if (!System.IO.File.Exists(Paths.PipetteTipData))
            {
                return new List<PipetteTip>();
            }

            var errors = new List<string>();
            var pipetteTips = JsonConvert.DeserializeObject<List<PipetteTip>>(System.IO.File.ReadAllText(Paths.PipetteTipData),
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

            return pipetteTips;
        }

        public static void StorePipetteTips(List<PipetteTip> pipetteTips)
        {
            // Keeps only one backup next to the data file, as the same path plus ".txt". The old
            // backup is deleted first because File.Copy without overwrite throws if the target
            // already exists.
            var backupPath = Paths.PipetteTipData + ".txt";
            if (System.IO.File.Exists(backupPath))
            {
                System.IO.File.Delete(backupPath);
            }

            if (System.IO.File.Exists(Paths.PipetteTipData))
            {
                System.IO.File.Copy(Paths.PipetteTipData, backupPath);
            }

            System.IO.File.WriteAllText(Paths.PipetteTipData, JsonConvert.SerializeObject(pipetteTips));
        }
    }
}
