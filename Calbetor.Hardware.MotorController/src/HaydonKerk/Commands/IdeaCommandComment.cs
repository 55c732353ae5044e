/*
 * Comment command: one line made of the symbol followed by the text padded to ten characters,
 * counted as twelve bytes toward program addresses.
 */
using System;
namespace Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands
{
    public sealed class IdeaCommandComment : IdeaCommand
    {
        private const string _symbol = "C";

        public IdeaCommandComment(string comment)
        {
            // An empty string is accepted and becomes ten spaces, but null throws.
            if (comment == null) { throw new ArgumentNullException(nameof(comment)); }

            // PadRight only pads and never cuts, so text longer than ten characters is sent whole.
            // Example: "x" becomes "Cx" followed by nine spaces.
            this.Command = new[] { _symbol + comment.PadRight(10) };
        }

        public override string Symbol => _symbol;

        public override string[] Command { get; }

        public override byte Length => 12;
    }
}
