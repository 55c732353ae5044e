/*
 * Pairs a non-blank command string with a TaskCompletionSource through which a reply string can
 * later be handed to whoever awaits it.
 */
using System;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.Physical.Dispenser
{
    public sealed class CordisCommand
    {
        readonly String _commandText;
        readonly TaskCompletionSource<String> _completion;

        public CordisCommand(String commandText)
        {
            _commandText = commandText;
            // Null, empty or all-whitespace text each raise ArgumentNullException, so every
            // CordisCommand holds visible text.
            if (string.IsNullOrWhiteSpace(CommandText))
                throw new ArgumentNullException(nameof(commandText));
            _completion = new TaskCompletionSource<string>();
        }

        public String CommandText => _commandText;

        public TaskCompletionSource<String> Completion => _completion;
    }
}
