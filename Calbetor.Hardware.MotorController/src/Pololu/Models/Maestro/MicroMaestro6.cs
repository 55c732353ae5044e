/*
 * Six-channel Maestro model that sets its identifiers, creates six axes and replaces IsMoving with
 * a script-based check. The check stops the script, restarts it at subroutine 0, reads the script
 * status and stops it again. Its result is meaningful only if subroutine 0 on the device is the
 * wait_for_movement_to_end routine named in the error messages.
 */
using System;
using Calbetor.Hardware.MotorController.Devices.Pololu.Commands.Maestro;
using Calbetor.Hardware.PlugAndPlay;
using Newtonsoft.Json;

namespace Calbetor.Hardware.MotorController.Devices.Pololu.Models.Maestro
{
    /// <summary>
    ///     See https://www.pololu.com/docs/pdf/0J40/maestro.pdf for manual.
    /// </summary>
    public sealed class MicroMaestro6 : MaestroBase, IManagementIdentifiable
    {
        /// <summary>
        /// Leaves CommunicationRequested null, so Initialize on this instance throws from its
        /// string search.
        /// </summary>
        public MicroMaestro6(MotorControllerDeviceConfiguration configuration, byte uniqueIdentifier) 
            : base(configuration, uniqueIdentifier)
        {
            InitAxes();
        }

        public MicroMaestro6(string communicationRequested, MotorControllerDeviceConfiguration configuration, byte uniqueIdentifier) 
            : base(configuration, uniqueIdentifier)
        {
            // Empty and whitespace-only values are rejected as well as null, all with
            // ArgumentNullException.
            CommunicationRequested = communicationRequested;
            if (string.IsNullOrWhiteSpace(communicationRequested))
            {
                throw new ArgumentNullException(nameof(communicationRequested));
            }

            InitAxes();
        }

        private void InitAxes()
        {
            // Channels 0 to 5, each with identical settings.
            for (int i = 0; i < 6; i++)
            {
                this.Axes.Add(new MotorControllerAxis(i, 0, 0,  
                    338.983,
                    0,
                    0xFF));
            }
        }

        /// <summary>
        /// Marked for Newtonsoft.Json so the requested connection string is serialized even though
        /// it has no setter.
        /// </summary>
        [JsonProperty]
        public override string CommunicationRequested { get; }
        public override string CommunicationVerified { get; set; }

        public override string Model => "Micro-Maestro-6";

        public string ProductIdentifier => "0089";

        public string MultipleInterfaceIdentifier => "00";
        public override string ProductIdentifierAddress => "1";

        private const int FirstSubroutineMustBeWaitForMovementToEnd = 0;

        /// <summary>
        ///     Warning: This verifies movement by running a <b>script</b>.  If the axis caller is trying to avoid scripts, this
        ///     probably isn't the
        ///     most efficient way to approach the problem.  This is provided as a convenience.
        /// </summary>
        /// <param name="axis"></param>
        /// <returns></returns>
        public override bool IsMoving(int axis)
        {
            // Stopping first means the status read afterwards reflects only the restarted
            // subroutine.
            var stopScript = new MaestroCommandStopScript(this);
            this.SendCommand(stopScript);

            // Behavior based based on https://www.servocity.com/8ch-micro-maestro-servo-controller-usb/
            var scriptToEndMovement = new MaestroCommandRestartScriptAtSubroutine(this, MicroMaestro6.FirstSubroutineMustBeWaitForMovementToEnd);
            // This frame expects no reply, so SendCommand returns false here only when no
            // connection is verified or a TCP reconnect fails.
            if (!this.SendCommand(scriptToEndMovement))
            {
                throw new Exception($"Could not find subroutine wait_for_movement_to_end on device {Manufacturer} {Model}");
            }

            var scriptStatus = new MaestroCommandGetScriptStatus(this);
            // IsScriptRunning is true while the subroutine still runs, which is read as still
            // moving.
            if (!this.SendCommand(scriptStatus) || scriptStatus.IsScriptRunning == null)
            {
                throw new Exception($"Could not get status of wait_for_movement_to_end on device {Manufacturer} {Model}");
            }

            // The script is stopped again only on this success path; the throws above may leave it
            // running.
            this.SendCommand(stopScript);
            return scriptStatus.IsScriptRunning.Value;
        }
    }
}
