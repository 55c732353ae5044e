/*
 * Wraps a list of commands into a program definition. The first line is a header with the padded
 * name, the start location and the length. Every line of each inner command follows, in list
 * order, and a bare symbol line closes the program. AddressOf gives the byte offset of a command
 * inside such a list by adding up the Length values of the commands before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands
{
    public sealed class IdeaCommandProgram : IdeaCommand
    {
        private const string _symbol = "P";

        public IdeaCommandProgram(string name, IList<IdeaCommand> commands, byte startLocation, byte length)
        {
            if (commands == null) { throw new ArgumentNullException(nameof(commands)); }
            // The name must be non-blank and at most ten characters, so the padded header name is
            // always exactly ten wide.
            if (string.IsNullOrWhiteSpace(name) || name.Length == 0 || name.Length > 10)
            {
                throw new ArgumentException("Invalid program name '" + name + "'.", nameof(name));
            }
            if (commands.Count == 0) { throw new ArgumentException("Program does not contain any commands.", nameof(commands)); }

            // Start location and length must each be from 1 to 85.
            if (startLocation < 1 || startLocation > 85) { throw new ArgumentException($"Invalid start location '{startLocation}'.", nameof(startLocation)); }
            if (length < 1 || length > 85) { throw new ArgumentException($"Invalid length '{length}'.", nameof(length)); }

            var commandList = new List<string>
            {
                $"{_symbol}{name.PadRight(10)},{startLocation},{length}"
            };
            // SelectMany flattens each command's lines in order, so multi-line commands are sent
            // whole and in sequence.
            commandList.AddRange(commands.SelectMany(command => command.Command));
            // The trailing symbol with nothing after it ends the program definition.
            commandList.Add(_symbol);

            this.Command = commandList.ToArray();
        }

        public override string Symbol => _symbol;

        public override string[] Command { get; }

        /// <summary>Determine the address of a command within a program based on the sum of the lengths of all preceding commands</summary>
        public static int AddressOf(IdeaCommand command, IList<IdeaCommand> commandList)
        {
            // Example: for [Abort (4), Label (12), Index (36)], Abort is at 0, Label at 4 and
            // Index at 16.
            var i = 0;
            foreach (var cmd in commandList)
            {
                // The match is by reference, not by value. If the same instance appears twice, the
                // first offset is returned.
                if (ReferenceEquals(cmd, command))
                {
                    return i;
                }

                i += cmd.Length;
            }

            // A command that is not in the list throws instead of returning an offset.
            throw new ArgumentException($"Command not found: {command}", nameof(command));
        }
    }
}
