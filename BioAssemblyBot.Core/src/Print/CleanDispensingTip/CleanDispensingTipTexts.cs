namespace BioAssemblyBot.Core.Print.CleanDispensingTip
{
   /// <summary>Log texts of the clean dispensing tip file (plain texts; none came with the code).</summary>
   internal static class Location
   {
      internal const string Read = "Reading clean dispensing tip configuration from ";
      internal const string CreateDefault = "No clean dispensing tip configuration found; creating the default one";
      internal const string Write = "Writing clean dispensing tip configuration to ";
      internal const string CopyTo = "Backing up the existing clean dispensing tip configuration to ";
   }

   /// <summary>Error texts of the clean dispensing tip file.</summary>
   internal static class ErrorMessages
   {
      internal const string MalformedCleanDispensingTipFile = "The clean dispensing tip configuration file is malformed.";
   }

   /// <summary>File names of clean dispensing tip backups; {0} is the time of the backup.</summary>
   internal static class MergeStatusFileNames
   {
      internal const string CleanDispensingTipBackupTimestamp = "CleanDispensingTip_{0:yyyy-MM-dd_HH-mm-ss-fff}.json";
   }
}
