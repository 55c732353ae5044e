using BioAssemblyBot.Core.MicroscopeController;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical.Dispenser;
using BioAssemblyBot.Core.Provider;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Orchestration.UnderwritersLaboratories
{
    /// <summary>
    /// The 2Pxl endurance loop the factory creates (Create2PxlTestLoopOrchestration): the same
    /// pressure-and-shift cycle as <see cref="UlTestLoopOrchestration"/>, built with the
    /// microscope controller as well. Written from its factory call and its UL sibling.
    /// </summary>
    public sealed class Pxl_TestLoopOrchestration : Orchestration.Components.Orchestration
    {
        #region Fields

        private readonly IMicroscopeController microscope;

        /// <summary>
        /// The UL loop that runs the cycle.
        /// </summary>
        private readonly UlTestLoopOrchestration loop;

        #endregion

        #region Constructors

        /// <param name="robot">Way to control the robot</param>
        /// <param name="dispenser">Way to control the dispensers</param>
        /// <param name="microscope">The microscope controller the factory hands on</param>
        /// <param name="durationMinutes">How long about to spend cycling between the two points</param>
        public Pxl_TestLoopOrchestration(
            IRobotProvider robot,
            IDispenserProvider dispenser,
            IMicroscopeController microscope,
            int durationMinutes)
        {
            this.microscope = microscope;
            this.loop = new UlTestLoopOrchestration(robot, dispenser, durationMinutes);

            Requirements = new List<OrchestrationValidation>()
            {
                new OrchestrationValidation(() => durationMinutes > 0, $"{nameof(durationMinutes)} is required to be greater than 0")
            }.AsReadOnly();
        }
        #endregion

        #region Public Methods

        public override void Execute()
        {
            loop.Execute();
            Status = loop.Status;
        }

        #endregion
    }
}
