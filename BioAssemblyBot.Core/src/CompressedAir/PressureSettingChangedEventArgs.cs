/*
 * Event data naming the air line whose pressure setting changed; the index is fixed at
 * construction.
 */
using System;

namespace BioAssemblyBot.Core.CompressedAir
{
    public sealed class PressureSettingChangedEventArgs : EventArgs
    {
        private readonly int _airLineIndex;

        public PressureSettingChangedEventArgs(int airLineIndex)
        {
            _airLineIndex = airLineIndex;
        }

        public int AirLineIndex => _airLineIndex;
    }
}
