namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
    /// <summary>
    ///     class that wraps the system status flag returned from dispense controller
    /// </summary>
    /// <remarks>
    /// set system flags according the binary value of the integer returned
    /// </remarks>
    public class LX500SystemStatus : LX500StatusInterface
    {
        /// <summary>
        /// Only bits 0, 1, 3, 9, 10 and 11 are decoded; other bits are ignored.
        /// </summary>
        public LX500SystemStatus(int systemStatus)
        {
            // bit 11
            ErrorAD = (systemStatus & 0x800) != 0;

            // bit 10
            CriticalErrorNonVolatileMemory = (systemStatus & 0x400) != 0;

            // bit 9
            CriticalErrorInternalCommunications = (systemStatus & 0x200) != 0;

            // bit 3
            OneOrMoreHeadsOn = (systemStatus & 0x8) != 0;

            // bit 1
            DoorLockSwitchOn = (systemStatus & 2) != 0;

            // bit 0
            AlarmOn = (systemStatus & 1) != 0;
        }

        /// <summary>
        /// Only bits 9 and 10 count as critical.
        /// </summary>
        public bool HasCriticalError()
        {
            return CriticalErrorInternalCommunications || CriticalErrorNonVolatileMemory;
        }

        /// <summary>
        /// Bit 11 is the only non-critical error; alarm, door lock and head-on flags are not errors
        /// here.
        /// </summary>
        public bool HasNonCriticalError()
        {
            return ErrorAD;
        }

        /// <summary>
        ///     Gets a value indicating whether the system has an error.
        /// </summary>
        public bool ErrorAD { get; }

        /// <summary>
        ///     Gets a value indicating whether the system has a non volatile memory critical error.
        /// </summary>
        public bool CriticalErrorNonVolatileMemory { get; }

        /// <summary>
        ///     Gets a value indicating whether the system has an internal communication critical error.
        /// </summary>
        public bool CriticalErrorInternalCommunications { get; }

        /// <summary>
        ///     Gets a value indicating whether any of the heads is on.
        /// </summary>
        public bool OneOrMoreHeadsOn { get; }

        /// <summary>
        ///     Gets a value indicating whether the door lock switch is on.
        /// </summary>
        public bool DoorLockSwitchOn { get; }

        /// <summary>
        ///     Gets a value indicating whether an alarm is on.
        /// </summary>
        public bool AlarmOn { get; }
    }
}
