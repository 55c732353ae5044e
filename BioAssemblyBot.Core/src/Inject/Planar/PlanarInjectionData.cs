/*
 * Loads and saves the planar injection configuration as JSON files at fixed locations from Paths.
 * Load failures are wrapped in a plain Exception whose message names what failed and whose inner
 * exception is the cause. Saving validates the set, copies the existing file into the backup
 * folder, and then overwrites the file.
 */
using Calbetor.Data.Injection.Planar;
using CALBETOR.Core.Geometry;
using log4net;
using Newtonsoft.Json;
using System;
using System.IO;

namespace BioAssemblyBot.Core.Inject.Planar
{
    public static class PlanarInjectionData
    {
        private static ILog log = LogManager.GetLogger(typeof(PlanarInjectionData));

        public static PlanarInjectionCradleConfiguration LoadInjectionCradleConfiguration()
        {
            try
            {
                log.Info($"Loading injection cradle configuration...");

                // Any read or parse error is rewrapped below. A null deserialization result is
                // returned as is, since it is not checked here.
                var json = File.ReadAllText(Paths.PlanarInjectionCradle);
                return JsonConvert.DeserializeObject<PlanarInjectionCradleConfiguration>(json);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to load the planar injection cradle configuration: {ex.Message}", ex);
            }
        }

        public static PlanarInjectionSet LoadInjectionSet()
        {
            try
            {
                if (!File.Exists(Paths.PlanarInjectionSet))
                {
                    // This exception and the InvalidDataException below are both caught by the
                    // handler at the end. Callers therefore see only the wrapping Exception, with
                    // these as its inner exception.
                    throw new NotImplementedException($"Unable to find an injection set at {Paths.PlanarInjectionSet}");
                }
                log.Info($"Loading injection set {Paths.PlanarInjectionSet}...");
                var injectionSet = JsonConvert.DeserializeObject<PlanarInjectionSet>(File.ReadAllText(Paths.PlanarInjectionSet));
                if(injectionSet == null)
                {
                    throw new InvalidDataException($"JSON object does not contain {nameof(PlanarInjectionSet)}: {Paths.PlanarInjectionSet}");
                }
                log.Info("Injection set loaded.");
                return injectionSet;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to load the planar injection set: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Argument checks come first and throw unwrapped. An invalid set never triggers a backup
        /// or touches the file.
        /// </summary>
        public static void SaveInjectionSet(PlanarInjectionSet injectionSet)
        {
            if (injectionSet is null)
                throw new ArgumentNullException(nameof(injectionSet));
            if (injectionSet.NeedleTipOffset is null)
                throw new ArgumentException($"{nameof(PlanarInjectionSet)} must contain a needle tip offset", nameof(injectionSet.NeedleTipOffset));
            if (injectionSet.Injections is null)
                throw new ArgumentException($"{nameof(PlanarInjectionSet)} does not contain a valid injection list", nameof(injectionSet.Injections));

            // The backup runs before WriteAllText replaces the file's contents, which keeps the
            // previous set recoverable.
            BackupOriginal();
            log.Info($"Saving injection set to {Paths.PlanarInjectionSet}...");
            var json = JsonConvert.SerializeObject(injectionSet);
            File.WriteAllText(Paths.PlanarInjectionSet, json);
            log.Info("Injection set saved.");
        }

        /// <summary>
        /// Copies the current set to a backup folder if it exists, with a new filename that appends the timestamp for uniqueness.
        /// </summary>
        private static void BackupOriginal()
        {
            var current = new FileInfo(Paths.PlanarInjectionSet);

            if (!current.Exists)
                return;

            // The local-time timestamp uses hyphens instead of colons and follows the full file
            // name after a space. The copy therefore keeps its extension in the middle of the
            // name, not at the end.
            var backupName = $"{current.Name} {System.DateTime.Now:yyyy-MM-dd HH-mm-ss}";
            var backupPath = System.IO.Path.Combine(Paths.Backups, backupName);

            log.Info($"Backing up original file at {backupPath}");

            if (!Directory.Exists(Paths.Backups))
            {
                Directory.CreateDirectory(Paths.Backups);
            }

            // File.Copy without overwrite throws if the backup name already exists, as with two
            // saves in the same second. That exception reaches the caller before the new set is
            // written.
            File.Copy(Paths.PlanarInjectionSet, backupPath);

            log.Info($"Backed up original file.");
        }
    }
}
