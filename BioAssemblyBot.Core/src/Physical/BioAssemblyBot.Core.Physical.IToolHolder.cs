/*
 * Declares a holder that takes, removes and reports a Tool through sync and cancellable async
 * lookups, with an optional identification channel and an identification event.
 */
using BioAssemblyBot.Core.Calibration.Gpio;
using System.Threading;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.Physical
{
    public interface IToolHolder
    {
        Tool CurrentTool(bool delay = true);

        Task<Tool> CurrentToolAsync(bool delay = true, CancellationToken cancelToken = default(CancellationToken));

        /// <summary>
        /// Awaitable despite its name; delayTimeMs is 500 unless given.
        /// </summary>
        Task<bool> HasTool(bool delay = true, int delayTimeMs = 500);

        void AddTool(Tool tool);

        void RemoveTool(Tool tool = null);

        InputAnalogEnum? ToolIdentificationChannel { get; }

        event System.EventHandler<ToolHolderToolIdentifiedEventArgs> OnToolHolderToolIdentifiedEvent;
    }
}
