/*
 * Keeps DCTS diagnostic images in a CurrentRun subfolder of the given diagnostics folder. Saving
 * writes a JPEG named by timestamp and caller name, deleting empties the subfolder, and backing up
 * zips its files into a timestamped archive beside it. Saving is skipped unless the store is
 * enabled or the save is forced. File-system failures inside the try blocks are logged rather than
 * thrown. Deleting removes the files a later backup would zip, so a backup of a run has to come
 * before the delete.
 */
using BioAssemblyBot.ComputerVision.OpenCV;
using log4net;
using System;
using System.IO;
using System.IO.Compression;

namespace BioAssemblyBot.Core.ToolSensor
{
    public sealed class DctsDiagnosticImageStore
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(DctsDiagnosticImageStore));

        private readonly string _babDiagnosticsFolderPath;

        public DctsDiagnosticImageStore(string babDiagnosticsFolderPath, bool isEnabled)
        {
            _babDiagnosticsFolderPath = babDiagnosticsFolderPath;
            // Null, empty or whitespace-only paths are rejected, since every path here is built
            // from this folder.
            if (string.IsNullOrWhiteSpace(_babDiagnosticsFolderPath)) { throw new ArgumentNullException("babDiagnosticsFolderPath"); }
            IsEnabled = isEnabled;
        }

        private bool _isEnabled;
        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                _isEnabled = value;
            }
        }

        public void SaveDiagnosticImage(Mat image, string name, bool isSaveForced = false)
        {
            // Return if not enabled and we don't want to force the save
            if (!IsEnabled && !isSaveForced)
            {
                return;
            }

            try
            {
                DirectoryInfo di = new DirectoryInfo(Path.Combine(_babDiagnosticsFolderPath, "CurrentRun"));
                if (!di.Exists)
                {
                    di.Create();
                }
                // Timestamps have one-second resolution, so two saves with the same name within a
                // second map to the same file.
                var fileName = string.Format("{0:yyyyMMddHHmmss}~{1}.jpg", DateTime.Now, name);
                OpenCVFunctions.imwrite(Path.Combine(di.FullName, fileName), image);
                _logger.Debug("DCTS saved diagnostic image: " + fileName);
            }
            catch (Exception e)
            {
                _logger.Error("Error saving diagnostic image: " + e.Message, e);
            }
        }

        public void DeleteExistingDiagnosticImages()
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(Path.Combine(_babDiagnosticsFolderPath, "CurrentRun"));
                if (!di.Exists)
                {
                    return;
                }
                var existingFiles = di.GetFiles();
                foreach (var existingFile in existingFiles)
                {
                    // A failed delete ends the loop and leaves the remaining files in place; the
                    // error is logged below.
                    existingFile.Delete();
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error deleting cut position diagnostic images: " + e.Message, e);
            }
        }

        public void BackupDiagnosticImages()
        {
            // Makes a zip backup of the current run diagnostics if there are any files to backup
            DirectoryInfo di = new DirectoryInfo(Path.Combine(_babDiagnosticsFolderPath, "CurrentRun"));
            if (!di.Exists)
            {
                return;
            }
            // Create the backup zip
            try
            {
                // The archive goes in the parent diagnostics folder, outside CurrentRun, so later
                // deletes and backups never include it.
                var backupName = Path.Combine(_babDiagnosticsFolderPath, string.Format("{0}_{1:yyyMMddTHHmmss}.zip", "CurrentRun", DateTime.Now));
                var filesInDirectory = di.GetFiles();
                // No empty archive is created when the folder holds no files.
                if (filesInDirectory.Length == 0) { return; }
                // Create mode will not overwrite an existing file, so a second backup within the
                // same second fails and is only logged.
                using (ZipArchive zip = ZipFile.Open(backupName, ZipArchiveMode.Create))
                {
                    foreach (var file in filesInDirectory)
                    {
                        zip.CreateEntryFromFile(file.FullName, file.Name);
                    }
                }
            }
            catch (Exception backupException)
            {
                _logger.Error("Couldn't zip " + di.FullName, backupException);
            }
        }


    }
}
