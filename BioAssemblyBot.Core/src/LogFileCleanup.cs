/*
 * Deletes aged log files: CleanUp walks every log4net repository and its file appenders, and for
 * each appender whose file name matches, RemoveOldFiles deletes files in that folder named after
 * it plus a suffix and last written before the cutoff. A missing folder is skipped quietly.
 */
using log4net.Appender;
using log4net.Config;
using log4net.Repository;
using System;
using System.IO;
using System.Linq;

public class LogFileCleanup
{
    public LogFileCleanup()
    {
    }

    /// <summary>
    /// Removes the old files of every log4net file appender that writes fileName, from that
    /// appender's folder. Nothing happens when no appender writes that file.
    /// </summary>
    public void CleanUp(string fileName, DateTime dtCutoff)
    {
        foreach (ILoggerRepository repository in log4net.LogManager.GetAllRepositories())
        {
            foreach (FileAppender appender in repository.GetAppenders().OfType<FileAppender>())
            {
                // Only the file-name part is compared, ignoring case, so "App.log" matches an
                // appender writing logs\app.log.
                if (string.Equals(Path.GetFileName(appender.File), fileName, StringComparison.OrdinalIgnoreCase))
                {
                    // If the appender path has no folder part, GetDirectoryName gives an empty
                    // string and RemoveOldFiles throws, ending the whole loop.
                    RemoveOldFiles(Path.GetDirectoryName(appender.File), fileName, dtCutoff);
                }
            }
        }
    }

    private void RemoveOldFiles(string folderName, string fileName, DateTime dtCutoff)
    {
        if (string.IsNullOrEmpty(folderName))
        {
            throw new ArgumentException("Folder cannot be empty");
        }

        if (string.IsNullOrEmpty(fileName))
        {
            throw new ArgumentException("File name cannot be empty");
        }

        DirectoryInfo root = new DirectoryInfo(folderName);

        if (!root.Exists)
        {
            return;
        }

        FileInfo[] files;
        // Example: "app.log" gives "app.log.*", matching rolled files such as app.log.1.
        string filePattern = $"{fileName}.*";
        files = root.GetFiles(filePattern);

        if(files.Length == 0)
        {
            return;
        }

        var filesToBeDeleted = files.Where(file => file.LastWriteTime < dtCutoff);
        foreach (FileInfo f in filesToBeDeleted)
        {
            f.Delete();
        }
    }
}
