/*
 * Loads and saves the list of microplate station definitions as JSON in the file at
 * Paths.MicroplateStationData, through one shared object reached by Instance. Reads and writes
 * take one static lock, so within this process a read never overlaps a write. Each write first
 * copies the current file to a time-stamped backup, then raises MicroplateStationDataChanged once
 * the new file is written.
 */
using CALBETOR.Core.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Containers
{
    public sealed class MicroplateStationData
    {
        #region Fields

        private static MicroplateStationData _instance;
        /// <summary>
        /// Guards only the lazy creation in Instance, while file access uses InstanceDataLock, so
        /// getting the instance never waits on a read or write.
        /// </summary>
        private static readonly object InstanceLock = new object();

        private static readonly object InstanceDataLock = new object();

        #endregion

        #region Constructors

        public MicroplateStationData()
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// The instance is created on first use under InstanceLock, so two threads asking at once
        /// still get the same object. The constructor is public, so other instances can exist; they
        /// share the static data lock but each has its own event subscribers.
        /// </summary>
        public static MicroplateStationData Instance
        {
            get
            {
                lock (InstanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new MicroplateStationData();
                    }

                    return _instance;
                }
            }
        }

        #endregion

        #region Events

        public event EventHandler MicroplateStationDataChanged;

        #endregion

        #region Private Methods

        private void OnMicroplateStationDataChanged()
        {
            // The delegate is copied first, so a subscriber removed on another thread between the
            // check and the call cannot leave a null to invoke.
            EventHandler handle = this.MicroplateStationDataChanged;
            if (handle != null)
            {
                handle(this, EventArgs.Empty);
            }
        }

        #endregion

        #region Public Methods

        public List<MicroplateStation> GetMicroplateStations()
        {
            lock (InstanceDataLock)
            {
                // A missing file means no stations are configured yet, so callers get an empty
                // list.
                if (!System.IO.File.Exists(Paths.MicroplateStationData))
                {
                    return new List<MicroplateStation>();
                }

                var errors = new List<string>();
                var microplateStations = JsonConvert.DeserializeObject<List<MicroplateStation>>(System.IO.File.ReadAllText(Paths.MicroplateStationData),
                    new JsonSerializerSettings()
                    {
                        Error = delegate(object sender, ErrorEventArgs args)
                        {
                            errors.Add(args.ErrorContext.Error.Message);
                            // Marking each error handled lets the reader carry on, so every
                            // problem in the file is gathered, not only the first.
                            args.ErrorContext.Handled = true;
                        }
                    });

                // Must handle any errors here.  If we do not, any misconfiguration of data file will
                // mean that we don't hear about it because they'll be handled by the Json reader and we
                // will never get the exception to handle it anyway.
                if (errors.Count > 0)
                {
                    // All gathered messages are joined with commas into one JsonException, so a
                    // partly bad file never yields a partial list.
                    throw new JsonException(String.Join(", ", errors));
                }

                return microplateStations;
            }
        }

        public void StoreMicroplateStations(List<MicroplateStation> microplateStations)
        {
            lock (InstanceDataLock)
            {
                var info = new System.IO.FileInfo(Paths.MicroplateStationData);
                // The backup name holds the current time to the second. Backups made within the
                // same second overwrite each other.
                var filename = String.Format("{0}.{1}.{2}", info.Name, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture), "txt");
                var backupPath = System.IO.Path.Combine(Paths.Backups, filename);
                if (System.IO.File.Exists(Paths.MicroplateStationData))
                {
                    System.IO.File.Copy(Paths.MicroplateStationData, backupPath, true);
                }

                System.IO.File.WriteAllText(Paths.MicroplateStationData, JsonConvert.SerializeObject(microplateStations));
            }

            // This is raised after the lock is released, so handlers that read the stations again
            // do so without this method still holding the data lock.
            OnMicroplateStationDataChanged();
        }

        #endregion
    }
}
