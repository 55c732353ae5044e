/*
 * Declares a manager that is started and raises StateChanged events.
 */
using System;

namespace BioAssemblyBot.Core.Physical
{
    public interface IToolsInBaysManager
    {
        void Start();

        event EventHandler<ToolsInBaysEventArgs> StateChanged;
    }
}
