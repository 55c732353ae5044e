/*
 * Reads and writes the tip station list as JSON in the file at Paths.TipStationData through static
 * methods. Loading also upgrades old data: a nonzero value in the obsolete ApproachDistance is
 * moved into PipetteApproachDistance, and the list is saved back at once. Saving keeps one backup
 * beside the file and replaces it on each save. The TipStationsUpdated event belongs to an
 * instance and is raised only when a caller invokes OnTipStationsUpdated; the static store does
 * not raise it.
 */
using CALBETOR.Core.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Containers
{
    public class TipStationData
    {
        public TipStationData()
        { }

        public event EventHandler<EventArgs> TipStationsUpdated;

        public static List<TipStation> GetTipStations()
        {
            if (!System.IO.File.Exists(Paths.TipStationData))
            {
                return new List<TipStation>();
            }

            var errors = new List<string>();
            var tipStations = JsonConvert.DeserializeObject<List<TipStation>>(System.IO.File.ReadAllText(Paths.TipStationData),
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

            bool storeTipStations = false;
            foreach (var tipStation in tipStations)
            {
#pragma warning disable CS0612 // Type or member is obsolete
                    // Example: a station stored with ApproachDistance 15 comes back with
                    // PipetteApproachDistance 15 and ApproachDistance 0. Zeroing the old field
                    // means the rewritten file does not migrate again on the next load, and
                    // SingleCellApproachDistance is left as stored.
                    if (tipStation.ApproachDistance != 0)
#pragma warning restore CS0612 // Type or member is obsolete
                    {
#pragma warning disable CS0612 // Type or member is obsolete
                        tipStation.PipetteApproachDistance = tipStation.ApproachDistance;
                        tipStation.ApproachDistance = 0;
                        storeTipStations = true;
#pragma warning restore CS0612 // Type or member is obsolete
                    }
            }

            if (storeTipStations)
            {
                // The whole list is saved once, and only when at least one station changed.
                StoreTipStations(tipStations);
            }

            return tipStations;
        }

        public static void StoreTipStations(List<TipStation> tipStations)
        {
            var backupPath = Paths.TipStationData + ".txt";
            if (System.IO.File.Exists(backupPath))
            {
                // File.Copy without the overwrite flag throws when the target exists, so the old
                // backup is deleted first.
                System.IO.File.Delete(backupPath);
            }

            if (System.IO.File.Exists(Paths.TipStationData))
            {
                System.IO.File.Copy(Paths.TipStationData, backupPath);
            }

            System.IO.File.WriteAllText(Paths.TipStationData, JsonConvert.SerializeObject(tipStations));
        }

        public void OnTipStationsUpdated()
        {
            if (this.TipStationsUpdated != null)
            {
                this.TipStationsUpdated(this, EventArgs.Empty);
            }
        }
    }
}
