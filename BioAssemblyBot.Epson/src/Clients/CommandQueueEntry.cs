/*
 * Pairs a command string with the reply it later gets; assigning Response is the only way to mark
 * the entry finished, so a caller can poll IsFinished to learn when a reply has arrived.
 */
using System;

namespace BioAssemblyBot.Epson.Clients
{
    /// <summary>
    /// The entry added to the command queue for the Epson robot.
    /// </summary>
    public sealed class CommandQueueEntry
    {
        public readonly string Command;

        private string _response = string.Empty;

        private bool _finished;

        public CommandQueueEntry(string command)
        {
            // Empty or whitespace-only commands are rejected, as well as null.
            if (string.IsNullOrWhiteSpace(command))
            {
                throw new ArgumentNullException(nameof(command));
            }

            Command = command;
        }

        public string Response
        {
            get { return _response; }
            set
            {
                _response = value;
                IsFinished = true;
            }
        }

        public bool IsFinished
        {
            get { return _finished; }
            private set { _finished = value; }
        }
    }
}
