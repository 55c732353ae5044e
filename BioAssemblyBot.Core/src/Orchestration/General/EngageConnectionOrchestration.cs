using System;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Utilities;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.General
{
    /// <summary>
    /// Orchestration to engage the connector to the tool
    /// </summary>
    /// <seealso cref="BioAssemblyBot.Core.Orchestration.Components.Orchestration" />
    public sealed class EngageConnectionOrchestration : Components.Orchestration
    {
        /// <summary>
        /// The robot object
        /// </summary>
        private readonly IRobotProvider _robot;
        /// <summary>
        /// The physical provider
        /// </summary>
        private readonly IPhysicalProvider _physicalProvider;
        /// <summary>
        /// The event manager
        /// </summary>
        private readonly IEventSender _eventSender;
        /// <summary>
        /// The log
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger(typeof(EngageConnectionOrchestration));

        /// <summary>
        /// Boolean to control whether to connect or disconnect
        /// </summary>
        public bool Connect;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="EngageConnectionOrchestration"/> class.
        /// </summary>
        /// <param name="robot">The robot.</param>
        /// <param name="physicalProvider">The physical provider.</param>
        /// <param name="eventSender">The event sender.</param>
        /// <param name="connect">Boolean to connect or disconnect</param>
        public EngageConnectionOrchestration(IRobotProvider robot, IPhysicalProvider physicalProvider, IEventSender eventSender, bool connect) 
            : base("Engage Connection", 10, false, null, OrchestratalPriorityLevel.Default, false)
        {
            // Arguments are not validated here; a null shows up only when Execute uses it.
            _robot = robot;
            _physicalProvider = physicalProvider;
            _eventSender = eventSender;

            // Public and changed by Execute when engagement fails, so after running it shows
            // whether the tool really ended up connected.
            Connect = connect;
        }

        /// <summary>
        /// Executes this instance.
        /// </summary>
        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                // A disconnect request with no tool present does nothing and still finishes
                // normally.
                if (Connect)
                {
                    // Connect
                    QuickConnectorHelper.EngageQuickConnector(_robot, _physicalProvider);
                }
                else if (!Connect && _physicalProvider.Robot.HasTool(true))
                {
                    // Disconnect
                    QuickConnectorHelper.DisengageQuickConnector(_robot, _physicalProvider);
                }

                // Make sure that, if connect was true, the connector is connected to the tool.
                if (Connect && !_physicalProvider.Robot.HasTool(true))
                {
                    // If engaging did not seize a tool, the connector is released again and
                    // Connect is cleared instead of failing.
                    QuickConnectorHelper.DisengageQuickConnector(_robot, _physicalProvider);
                    Connect = false;
                }
            }
            catch (Exception ex)
            {
                Status = OrchestratalStatus.Faulted;

                _log.Error("Engage Connection Failed", ex);
                _eventSender.SendEvent("Engage Connection Failed", BabEvent.SeverityLevel.Anomaly);

                // Trigger the On Exception Thrown event
                FireOnExceptionThrown(new OrchestrationException(this, $"Engage Connection Failed: {ex.Message}"));

                return;
            }

            Status = OrchestratalStatus.Finished;
        }
    }
}
