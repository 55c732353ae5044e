/*
 * Snapshot of one status query, built by GetStatusAsync, holding the boat state and position, the
 * storage bay tool and two probe temperatures.
 */
namespace Calbetor.Hardware.TissueAssembly.Workstation.Models
{
    public sealed class WorkstationStatus
    {
        public TissueComponentBoatState BoatState { get; set; }
        public TissueComponentBoatPosition BoatPosition { get; set; }
        public bool IsStoringTool { get; set; }
        /// <summary>
        /// Left at UNKNOWN when IsStoringTool is false.
        /// </summary>
        public TissueAssemblyStorageBayToolType StoredToolType { get; set; }
        public double TemperatureA { get; set; }
        public double TemperatureB { get; set; }
    }
}
