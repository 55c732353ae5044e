/*
 * Describes one camera stream: its name, address and port, plus separate streaming, error and
 * processing flags.
 */
namespace Calbetor.Hardware.TissueGripper.Core.Models
{
    public class CameraStreamInfo
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }
        public bool IsStreaming { get; set; }
        public bool IsErrorState { get; set; }
        public bool IsProcessing { get; set; }
    }
}
