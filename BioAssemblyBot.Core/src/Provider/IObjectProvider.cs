/*
 * Declares a two-value path mode and a displacement reader that gives distance or a raw ushort
 * reading, either now or the next one after a delay within a timeout, and converts a given raw
 * value. A print provider exposes print info and material loads.
 */
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Provider
{
    public enum ContinuousPathMode
    {
        Off,
        On
    }

    public interface IDisplacementProvider
    {
        event EventHandler<DisplacementEventArgs> DisplacementChanged;

        double NextDistanceAfter(TimeSpan delay, TimeSpan timeout);
        ushort NextRawValueAfter(TimeSpan delay, TimeSpan timeout);

        double GetDistance();
        ushort RawValue { get; }
        ushort InvalidRawValue { get; }

        double GetDistance(ushort p);
    }


    public interface IPrintProvider
    {
        PrintInfo PrintInfo { get; }
        List<MaterialLoad> MaterialLoadOut { get; }
    }
}
