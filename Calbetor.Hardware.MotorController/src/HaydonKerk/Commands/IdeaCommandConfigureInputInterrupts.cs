/*
 * Builds one line that configures four input interrupts from optional per-input settings. Any
 * input left out takes the disabled default. The twelve resulting integers are joined with commas
 * after the symbol.
 */
using System.Linq;

namespace Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands
{
    public sealed class IdeaCommandConfigureInputInterrupts : IdeaCommand
    {
        private const string _symbol = "i";

        /// <summary>
        /// This is the fallback for every omitted input: Disabled kind, destination 0, priority 4.
        /// </summary>
        private static readonly IdeaInputInterrupt _disabled = new IdeaInputInterrupt
        {
            Kind = IdeaInputInterruptKind.Disabled,
            Destination = 0,
            Priority = 4
        };

        public IdeaCommandConfigureInputInterrupts(IdeaInputInterrupt? input1 = null,
                                                        IdeaInputInterrupt? input2 = null,
                                                        IdeaInputInterrupt? input3 = null,
                                                        IdeaInputInterrupt? input4 = null)
        {
            // The fields are ordered by attribute, not by input: all four kinds first, then the
            // four destinations, then the four priorities. Example: if only input2 is given, with
            // destination 12 and priority 1, the middle group reads 0,12,0,0 and the last group
            // reads 4,1,4,4.
            var interruptFields = new[]
            {
                (int)(input1?.Kind ?? _disabled.Kind),
                (int)(input2?.Kind ?? _disabled.Kind),
                (int)(input3?.Kind ?? _disabled.Kind),
                (int)(input4?.Kind ?? _disabled.Kind),
                input1?.Destination ?? _disabled.Destination,
                input2?.Destination ?? _disabled.Destination,
                input3?.Destination ?? _disabled.Destination,
                input4?.Destination ?? _disabled.Destination,
                (input1?.Priority ?? _disabled.Priority),
                (input2?.Priority ?? _disabled.Priority),
                (input3?.Priority ?? _disabled.Priority),
                (input4?.Priority ?? _disabled.Priority)
            };

            // Kinds are sent as their integer enum values, so twelve comma-separated numbers
            // follow the symbol on a single line.
            this.Command = new[] { _symbol + string.Join(",", interruptFields) };
        }

        public override string Symbol => _symbol;

        public override string[] Command { get; }

        public override byte Length => 24;
    }
}
