/*
 * Waits for the TACAN provider to report idle and logs whether its temperature was reached. The
 * caller's cancellation token is passed straight through.
 */
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.Orchestration.Components;
using log4net;
using System;
using System.Threading;
using System.Threading.Tasks;
namespace BioAssemblyBot.Core.Orchestration.SingleCell
{
    public sealed partial class FollowSingleCellPathOrchestration : PrintStateOrchestration
    {
        private async Task<bool> WaitForTacanTemperatureIfFulfilledAsync(CancellationToken token)
        {
            _logger.Debug("[TACAN] Entering TacanWaitTemperature...");

            bool temper = await _tacanProvider.TryWaitForIdleAsync(token);

            if (temper)
                _logger.Debug("[TACAN] Exiting TacanWaitTemperature... Temperature is fulfilled");
            else
                _logger.Debug("[TACAN] Exiting TacanWaitTemperature... Temperature is not fulfilled");

            // True only when TryWaitForIdleAsync reported idle. A false result is logged but not
            // thrown, so the caller decides how to proceed.
            return temper;
        }
    }
}
