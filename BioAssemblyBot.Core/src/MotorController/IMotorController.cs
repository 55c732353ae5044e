/*
 * Async motor contract addressed by device identifier and axis: home, query busy, set velocity and
 * run current, move to and read absolute position, and ping. Every call takes an optional
 * CancellationToken defaulting to none. SetVelocityAsync and MoveAbsoluteAsync return a double,
 * and MoveAbsoluteAsync defaults its units to MotorDistanceUnits.Default, so omitting units passes
 * the zero value. Disconnected and Reconnected carry plain EventArgs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.MotorController
{
    public interface IMotorController
    {
        event EventHandler<EventArgs> Disconnected;
        event EventHandler<EventArgs> Reconnected;
        Task<bool> GetIsBusyAsync(string deviceIdentifier, int axis, CancellationToken cancelToken = default(CancellationToken));
        Task<bool> HomeAsync(string deviceIdentifier, int axis, CancellationToken cancelToken = default(CancellationToken));
        Task<double> SetVelocityAsync(string deviceIdentifier, int axis, double velocity, MotorVelocityUnits velocityUnit, CancellationToken cancelToken = default(CancellationToken));
        Task SetRunCurrentAsync(string deviceIdentifier, int axis, double current, CancellationToken cancelToken = default(CancellationToken));
        Task<double> MoveAbsoluteAsync(string deviceIdentifier, int axis, double position, MotorDistanceUnits units = MotorDistanceUnits.Default, CancellationToken cancelToken = default(CancellationToken));
        Task<double> GetAbsolutePositionAsync(string deviceIdentifier, int axis, CancellationToken cancelToken = default(CancellationToken));
        Task<bool> PingAsync(CancellationToken cancelToken = default(CancellationToken));
    }
}
