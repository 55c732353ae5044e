using BioAssemblyBot.Core.Provider;
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Orchestration.Components
{
    /// <summary>
    /// A precondition check. In an orchestration's Requirements, ValidationMethod returns true when
    /// the requirement is met; the print-state checks below return true when their fault holds.
    /// </summary>
    public sealed class OrchestrationValidation
    {
        public OrchestrationValidation(Func<bool> validation, string logMessage)
        {
            ValidationMethod = validation;
            LogMessage = logMessage;
            // If no separate message for the operator is given, the operator sees the log text.
            UserFriendlyMessage = logMessage;
        }

        public OrchestrationValidation(Func<bool> validation, string logMessage, string userFriendlyMessage) : this(validation, logMessage)
        {
            UserFriendlyMessage = userFriendlyMessage;
        }

        public Func<bool> ValidationMethod { get; }
        public string UserFriendlyMessage { get; }
        public string LogMessage { get; }
        public ValidationType Type { get; set; } = ValidationType.CriticalFailure;

        /// <summary>
        /// Each check reads robot.PrintState at the moment it is called, not when the list is
        /// built. Any checks passed in are added after the three print-state checks.
        /// </summary>
        public static List<OrchestrationValidation> CreatePrintStateOrchestrationValidations(IRobotProvider robot, List<OrchestrationValidation> validations = null)
        {
            var variables = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(() => robot.PrintState == PrintStates.None, "Printer Error: System in Fault Status!"),
                new OrchestrationValidation(() => robot.PrintState == PrintStates.SystemFault, "Printer Error: System in Fault Status!"),
                new OrchestrationValidation(() => robot.PrintState == PrintStates.Busy, $"printer needs to be in a ready state. Printer Reported: {robot.PrintState}")
            };

            if (validations != null)
            {
                variables.AddRange(validations);
            }

            return variables;
        }
    }
}
