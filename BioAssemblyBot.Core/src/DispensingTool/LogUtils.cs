using System.Text;
using Calbetor.Hardware.MotorController.Devices.AllMotion.Responses;
using log4net;

namespace BioAssemblyBot.Core.DispensingTool
{
    /// <summary>
    /// Response handlers for the motor controller's custom commands.
    /// </summary>
    public static class LogUtils
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LogUtils));

        /// <summary>
        /// Writes the reply frame and its decoded status to the debug log.
        /// </summary>
        public static void LogToDebug(Response response, byte[] buffer, int index, int length)
        {
            Log.Debug($"Reply from address {response.Address}: ready {response.Status.IsReadyForCommand}, " +
                      $"error {response.Status.Error}, frame '{Encoding.ASCII.GetString(buffer, index, length)}'");
        }
    }
}
