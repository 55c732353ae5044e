using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.Tools.Pipette;

namespace BioAssemblyBot.Core.Pipette
{
    /// <summary>
    /// Contract for driving a pipette. Every call takes an optional cancellation token that
    /// defaults to none.
    /// </summary>
    public interface IPipetteController
    {
        /// <summary>
        /// Initializes and homes the pipette.
        /// </summary>
        /// <param name="cancelToken">The cancellation token.</param>
        /// <returns>A PipetteResponse which contains information about success or failure.</returns>
        Task<PipetteResponse> InitializeAndHomePipetteAsync(CancellationToken cancelToken = default(CancellationToken));

        /// <summary>
        /// Applies the pipette configuration. It returns no response, so failures can only surface
        /// as exceptions.
        /// </summary>
        Task ConfigurePipetteAsync(CancellationToken cancelToken = default(CancellationToken));

        /// <summary>
        /// Sets the pipetting rate of the pipette.
        /// </summary>
        /// <param name="rate">The rate in mL/sec.</param>
        /// <param name="cancelToken">The cancellation token.</param>
        /// <returns>A task containing a PipetteResponse with information about success or failure.</returns>
        Task<PipetteResponse> SetPipettingRateAsync(double rate, CancellationToken cancelToken = default(CancellationToken));

        /// <summary>
        /// Commands the pipette to dispense all it's contents.
        /// </summary>
        /// <param name="cancelToken">A cancellation token.</param>
        /// <returns>A task containing a PipetteResponse with information about success or failure.</returns>
        Task<PipetteResponse> PipetteDispenseAllAsync(CancellationToken cancelToken = default(CancellationToken));

        /// <summary>
        /// Waits for the pipette to enter an idle state. Generally used to wait for a process such as homing in the pipette to complete.
        /// </summary>
        /// <param name="cancelToken">The cancellation token.</param>
        /// <returns>A task containing a PipetteResponse with information about success or failure.</returns>
        Task<PipetteResponse> WaitForPipetteIdleAsync(CancellationToken cancelToken = default(CancellationToken));

        /// <summary>
        /// Gets the current position of the pipette.
        /// </summary>
        /// <param name="cancelToken">The cancellation token.</param>
        /// <returns>The position of the pipette in pulses.</returns>
        Task<int> GetPipettePositionAsync(CancellationToken cancelToken = default(CancellationToken));

        /// <summary>
        /// Reports whether the hardware has a tip sensor. This is a synchronous capability query
        /// even though it takes a token.
        /// </summary>
        bool PipetteHasTipSensor(CancellationToken cancelToken = default(CancellationToken));
        /// <summary>
        /// Null means the tip state could not be determined, as distinct from a confirmed false.
        /// </summary>
        Task<bool?> PipetteHasTipAsync(CancellationToken cancelToken = default(CancellationToken));
        /// <summary>
        /// Synchronous capability query for a tip ejector. Check it before calling DetachTip.
        /// </summary>
        bool PipetteHasTipEjector(CancellationToken cancelToken = default(CancellationToken));
        Task DetachTip(CancellationToken cancelToken = default(CancellationToken));

        /// <summary>
        /// Retries the pipette aspirate by moving the pipette to attain the given total volume.
        /// </summary>
        /// <param name="rate">The pipetting rate in mL/sec.</param>
        /// <param name="totalVolume">Total desired volume to achieve in mL.</param>
        /// <param name="cancelToken">A cancellation token.</param>
        Task RetryPipetteAspirateAsync(double rate, double totalVolume, CancellationToken cancelToken = default(CancellationToken));

        /// <summary>
        /// Dispense counterpart of RetryPipetteAspirateAsync. The rate is in mL/sec and the total
        /// volume in mL.
        /// </summary>
        Task RetryPipetteDispenseAsync(double rate, double totalVolume, CancellationToken cancelToken = default(CancellationToken));

        /// <summary>
        /// Capability query for whether the pipette streams pressure readings.
        /// </summary>
        bool PipetteHasPressureStreaming(CancellationToken cancelToken = default(CancellationToken));

        /// <summary>
        /// Number of channels the attached pipette has.
        /// </summary>
        int NumberOfPipetteChannels();
    }
}
