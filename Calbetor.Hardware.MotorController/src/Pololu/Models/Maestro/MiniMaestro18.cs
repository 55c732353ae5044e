/*
 * Eighteen-channel Maestro model that sets its identifiers and creates eighteen axes. It keeps the
 * base IsMoving, which queries the device's moving state directly instead of running a script.
 */
using System;
using Calbetor.Hardware.MotorController.Devices.Pololu.Commands.Maestro;
using Calbetor.Hardware.PlugAndPlay;
using Newtonsoft.Json;

namespace Calbetor.Hardware.MotorController.Devices.Pololu.Models.Maestro
{
    /// <summary>
    /// See https://www.pololu.com/docs/pdf/0J40/maestro.pdf for manual.
    /// </summary>
    public sealed class MiniMaestro18 : MaestroBase, IManagementIdentifiable
    {
        /// <summary>
        /// Leaves CommunicationRequested null, so Initialize on this instance throws from its
        /// string search.
        /// </summary>
        public MiniMaestro18(MotorControllerDeviceConfiguration configuration, byte uniqueIdentifier) 
            : base(configuration, uniqueIdentifier) 
        {
            InitAxes();
        }

        public MiniMaestro18(string communicationRequested, MotorControllerDeviceConfiguration configuration, byte uniqueIdentifier) 
            : base(configuration, uniqueIdentifier) 
        {
            CommunicationRequested = communicationRequested;
            // Empty and whitespace-only values are rejected as well as null, all with
            // ArgumentNullException.
            if (string.IsNullOrWhiteSpace(communicationRequested))
            {
                throw new ArgumentNullException(nameof(communicationRequested));
            }

            InitAxes();
        }

        private void InitAxes()
        {
            // Channels 0 to 17 with identical settings; GetVelocityBounds and
            // GetAccelerationBounds accept only these indexes.
            for (int i = 0; i < 18; i++)
            {
                this.Axes.Add(new MotorControllerAxis(i, 0, 0,  
                        338.983,  
                        0,
                        0xFF));
            }
        }

        [JsonProperty]
        public override string CommunicationRequested { get; }
        public override string CommunicationVerified { get; set; }

        public override string Model => "Mini-Maestro-18";

        public string ProductIdentifier => "008B";

        public string MultipleInterfaceIdentifier => "00";
        public override string ProductIdentifierAddress => "2";
    }
}
