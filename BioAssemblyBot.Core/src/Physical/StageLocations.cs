using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using CALBETOR.Core.Geometry;
using log4net;
using Newtonsoft.Json;

namespace BioAssemblyBot.Core.Physical
{
    [DataContract]
    public class StageLocation : IComparable
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public Device ToolSensorType { get; set; }
        [DataMember]
        public Point3d PointOnStage { get; set; }
        [DataMember]
        public SixAxisPoint WorldPosition { get; set; }
        [DataMember]
        public SixAxisPoint WorldToolTipPosition { get; set; }
        [DataMember]
        public Point3d MeasuredToolTipDetectionPoint { get; set; }
        [DataMember]
        public Point3d TipOffset { get; set; }

        /// <summary>
        /// Compares the other name against this one, so List.Sort puts locations in descending
        /// ordinal name order. A null or non-StageLocation argument throws.
        /// </summary>
        public int CompareTo(object obj)
        {
            StageLocation location = obj as StageLocation;
            if (location == null) throw new ArgumentException($"Cannot compare object {obj}!");

            return String.Compare(location.Name, Name, StringComparison.Ordinal);
        }
    }

    public sealed class StageLocations
    {
        private static readonly ILog Log =
            LogManager.GetLogger(typeof(StageLocations));

        private static readonly object locker = new object();

        /// <summary>
        /// Re-reads the file on every access and returns a new list, so edits to that list are not
        /// kept unless Save or Delete writes them. A missing file yields an empty list.
        /// </summary>
        public static List<StageLocation> All
        {
            get
            {
                lock (locker)
                {
                    FileInfo fi = new FileInfo(Paths.StageLocations);
                    if (!fi.Exists)
                    {
                        return new List<StageLocation>();
                    }

                    string json = File.ReadAllText(fi.FullName);
                    List<StageLocation> locations = JsonConvert.DeserializeObject<List<StageLocation>>(json);
                    return locations;
                }
            }
        }

        public static void Save(StageLocation location)
        {
            Log.Info($"Saving stage location {location.Name}");

            lock (locker)
            {
                // A C# lock is reentrant, so reading All while this thread already holds locker
                // does not deadlock.
                var locations = All;
                // Names match ignoring case in the current culture, so saving "Home" replaces
                // "home". Only the first match is removed.
                var existing = locations.FirstOrDefault(q => String.Equals(q.Name, location.Name, StringComparison.CurrentCultureIgnoreCase));
                if (existing != null)
                {
                    Log.Info($"Removing existing location {location.Name}");
                    locations.Remove(existing);
                }

                locations.Add(location);
                locations.Sort();
                string path = Paths.StageLocations;
                string json = JsonConvert.SerializeObject(locations);
                // Rewrites the whole file with the full sorted list rather than appending.
                File.WriteAllText(path, json);
                Log.Info($"Done saving stage location {location.Name}");
            }
        }

        public static void Delete(string locationName)
        {
            Log.Info($"Removing stage location {locationName}");
            lock (locker)
            {
                var locations = All;
                var existing = locations.FirstOrDefault(q => String.Equals(q.Name, locationName, StringComparison.CurrentCultureIgnoreCase));
                if (existing == null)
                {
                    Log.Warn($"No locations will be removed, I can't find any stage location named {locationName}");
                    return;
                }

                // No re-sort is needed because removing an entry keeps the stored order.
                locations.Remove(existing);

                string path = Paths.StageLocations;
                string json = JsonConvert.SerializeObject(locations);
                File.WriteAllText(path, json);
                Log.Info($"Done removing stage location {locationName}");
            }
        }
    }
}
