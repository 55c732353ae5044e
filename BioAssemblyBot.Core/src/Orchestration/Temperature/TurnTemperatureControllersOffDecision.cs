using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core.Orchestration.Temperature
{
    /// <summary>
    /// The response offered when temperatures are to be switched off before a print starts:
    /// choosing it stops every temperature controller.
    /// </summary>
    public sealed class TurnTemperatureControllersOffDecision : OrchestrationDecision
    {
        private readonly IPhysicalProvider _physicalProvider;

        public TurnTemperatureControllersOffDecision(IPhysicalProvider physicalProvider)
            : base(OrchestrationCommandContent.Resume, "Turn temperature controllers off")
        {
            _physicalProvider = physicalProvider;
        }

        public void TurnTemperatureControllersOff()
        {
            _physicalProvider.StopAllTemperatureControllers();
        }
    }
}
