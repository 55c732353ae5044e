namespace BioAssemblyBot.Core.Print.CleanDispensingTip
{
   using System;
   using System.Collections.Generic;
   using System.IO;
   using System.Threading.Tasks;

   using log4net;

   using Newtonsoft.Json;

   /// <summary>
   /// Contains a waypoint path that the eDF follows to clean itself.
   /// </summary>
   public sealed class CleanDispensingTipConfiguration
   {
      /// <summary>The log.</summary>
      private static ILog log;

      /******************************************************************/

      /// <summary>A referenced member field for the <see cref="IsEnabled" /> property.</summary>
      private bool isEnabled = false;

      /// <summary>A referenced member field for the <see cref="CleanReason" /> property.</summary>
      private CleanTipReason cleanReason;

      /// <summary>
      /// Default spacing used when a file omits it; Load disables cleaning when the loaded value is
      /// zero or negative.
      /// </summary>
      private double dispensedDistanceBetweenCleanings = 1000;

      /// <summary>The way points.</summary>
      private List<CleanDispensingTipWayPoint> wayPoints = new List<CleanDispensingTipWayPoint>();

      /******************************************************************/

      /// <summary>Gets the log.</summary>
      /// <returns>The <see cref="ILog" />.</returns>
      private static ILog GetLog()
      {
         // Lazily created on first use; two threads racing here may each fetch a logger, which is
         // harmless because the same one is returned.
         return CleanDispensingTipConfiguration.log ?? (CleanDispensingTipConfiguration.log = LogManager.GetLogger(typeof(CleanDispensingTipConfiguration)));
      }

      /******************************************************************/

      /// <summary>Gets a value indicating whether this instance is enabled.</summary>
      /// <value><c>true</c> if this instance is enabled; otherwise, <c>false</c>.</value>
      public bool IsEnabled
      {
         get { return this.isEnabled; }
         set { this.isEnabled = value; }
      }

      /// <summary>Gets or sets the reason that triggers a tip cleaning.</summary>
      /// <value>The clean reason.</value>
      public CleanTipReason CleanReason
      {
         get { return this.cleanReason; }
         set { this.cleanReason = value; }
      }

      /// <summary>Gets or sets the dispensed distance between cleanings.</summary>
      /// <value>The dispensed distance between cleanings.</value>
      public double DispensedDistanceBetweenCleanings
      {
         get { return this.dispensedDistanceBetweenCleanings; }
         set { this.dispensedDistanceBetweenCleanings = value; }
      }

      /// <summary>Gets or sets the way points that the eDF visits to become clean.</summary>
      /// <value>The way points.</value>
      public List<CleanDispensingTipWayPoint> WayPoints
      {
         get { return this.wayPoints; }
         set { this.wayPoints = value; }
      }

   

      /// <summary>Loads the clean dispensing tip configuration from <see cref="Paths.CleanDispensingTip" />, or creates a default one if the file does not exist.</summary>
      /// <returns>The loaded configuration.</returns>
      public static async Task<CleanDispensingTipConfiguration> Load()
      {
         // Logs the file path before any existence check, so a missing file still leaves a trace
         // of where it looked.
         CleanDispensingTipConfiguration.GetLog().Debug(Location.Read + Paths.CleanDispensingTip);

         // A missing file is not an error: a default instance is returned, disabled and with no
         // way points, and nothing is written to disk.
         if (!File.Exists(Paths.CleanDispensingTip))
         {
            CleanDispensingTipConfiguration.GetLog().Info(Location.CreateDefault);

            return new CleanDispensingTipConfiguration();
         }

         using (StreamReader reader = File.OpenText(Paths.CleanDispensingTip))
         {
            string jsonData = await reader.ReadToEndAsync();

            // Only a bad Speed value inside a way point is recovered, by resetting it to Default;
            // every other deserialization error still throws.
            JsonSerializerSettings jsonSerializer = new JsonSerializerSettings
            {
               Error = delegate (object sendingJsonDeserialisation, Newtonsoft.Json.Serialization.ErrorEventArgs failedJsonDeserialisation)
               {
                  // CurrentObject is the object being filled when the error occurred, so this test
                  // limits recovery to way points.
                  if (failedJsonDeserialisation.CurrentObject.GetType() == typeof(CleanDispensingTipWayPoint))
                  {
                     if (failedJsonDeserialisation.ErrorContext.Path.EndsWith("Speed"))
                     {
                        ((CleanDispensingTipWayPoint)failedJsonDeserialisation.CurrentObject).Speed = CleanDispensingTipSpeed.Default;
                        failedJsonDeserialisation.ErrorContext.Handled = true;
                     }
                   }
               },
            };
            // Json.NET returns null for an empty or "null" document, which is handled just below.
            CleanDispensingTipConfiguration cleanerConfiguration = JsonConvert.DeserializeObject<CleanDispensingTipConfiguration>(jsonData, jsonSerializer);

            if (cleanerConfiguration == null)
            {
               // A file that exists but holds no object is treated as malformed rather than
               // silently replaced with defaults.
               throw new JsonSerializationException(ErrorMessages.MalformedCleanDispensingTipFile);
            }

            // An explicit null in the file would replace the initialized list, so it is restored
            // to keep WayPoints non-null for callers.
            if (cleanerConfiguration.WayPoints == null)
            {
               cleanerConfiguration.WayPoints = new List<CleanDispensingTipWayPoint>();
            }

            // Cleaning cannot run without a path, so an empty path forces the feature off whatever
            // the file says.
            if (cleanerConfiguration.WayPoints.Count == 0)
            {
               cleanerConfiguration.IsEnabled = false;
            }

            // A zero or negative spacing would trigger cleaning constantly or never, so it also
            // disables the feature.
            if (cleanerConfiguration.DispensedDistanceBetweenCleanings <= 0d)
            {
               cleanerConfiguration.IsEnabled = false;
            }

            return cleanerConfiguration;
         }
      }

      /// <summary>Saves a CleanDispensingTipConfiguration to disk at <see cref="Paths.CleanDispensingTip" />, backing up any existing file first.</summary>
      /// <param name="configuration">The configuration.</param>
      /// <returns>The <see cref="Task" />.</returns>
      public static async Task Save(CleanDispensingTipConfiguration configuration)
      {
         // The existing file is backed up before the new one is written, so a failed write leaves
         // a timestamped copy.
         CleanDispensingTipConfiguration.GetLog().Debug(Location.Write + Paths.CleanDispensingTip);

         if (File.Exists(Paths.CleanDispensingTip))
         {
            CleanDispensingTipConfiguration.GetLog().Info(Location.CopyTo + Paths.Backups);

            // Creating the backup folder on demand lets the first save succeed on a fresh install.
            if (!Directory.Exists(Paths.Backups))
            {
               Directory.CreateDirectory(Paths.Backups);
            }

            // The file name comes from a format string applied to the current time; two saves
            // within the format's resolution produce the same name.
            string backupFileName = string.Format(MergeStatusFileNames.CleanDispensingTipBackupTimestamp, DateTime.Now);
            string backupFilePath = Path.Combine(Paths.Backups, backupFileName);
            // Loops until the clock moves past the existing name's resolution; with a coarse
            // format this spins until then.
            while (File.Exists(backupFilePath))
            {
               // Guarantee the file name is unique.
               backupFileName = string.Format(MergeStatusFileNames.CleanDispensingTipBackupTimestamp, DateTime.Now);
               backupFilePath = Path.Combine(Paths.Backups, backupFileName);
            }

            // The copy finishes before the delete, so the original is never lost without a backup.
            File.Copy(Paths.CleanDispensingTip, backupFilePath);
            File.Delete(Paths.CleanDispensingTip);
         }

         // The serializer is given the same Speed recovery handler as Load.
         JsonSerializerSettings jsonSerialise = new JsonSerializerSettings
         {
            Error = delegate (object sendingJsonDeserialisation, Newtonsoft.Json.Serialization.ErrorEventArgs failedJsonDeserialisation)
            {
               if (failedJsonDeserialisation.CurrentObject.GetType() == typeof(CleanDispensingTipWayPoint))
               {
                  if (failedJsonDeserialisation.ErrorContext.Path.EndsWith("Speed"))
                  {
                     ((CleanDispensingTipWayPoint)failedJsonDeserialisation.CurrentObject).Speed = CleanDispensingTipSpeed.Default;
                     failedJsonDeserialisation.ErrorContext.Handled = true;
                  }
               }
            },
         };

         /******************************************************************/

         if (configuration.WayPoints.Count == 0)
         {
            // Same rule as Load: an empty path disables cleaning before it is saved.
            configuration.IsEnabled = false;
         }

         // Only exactly zero disables here, while Load also rejects negatives, so a negative value
         // is saved enabled and is only disabled at the next load.
         if (configuration.DispensedDistanceBetweenCleanings == 0d)
         {
            configuration.IsEnabled = false;
         }

         // The configuration is serialized fully into memory first; the target file has already
         // been deleted when a backup existed.
         string jsonData = JsonConvert.SerializeObject(configuration, jsonSerialise);

         // CreateText overwrites or creates the file; the explicit flush makes sure all data
         // reaches the stream before it is disposed.
         using (StreamWriter writer = File.CreateText(Paths.CleanDispensingTip))
         {
            await writer.WriteAsync(jsonData);
            await writer.FlushAsync();
         }
      }

      /******************************************************************/
   }
}
