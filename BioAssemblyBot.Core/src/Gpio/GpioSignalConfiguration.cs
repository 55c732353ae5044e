/*
 * Holds one signal channel's configuration and timing as a fixed snapshot. The constructor copies
 * its ten arguments into readonly fields, and each property returns its field unchanged. An
 * instance therefore cannot change after it is built.
 */
using BioAssemblyBot.Core.Gpio.GraphQL;
using Newtonsoft.Json;
using System;
using System.ComponentModel.Design;

namespace BioAssemblyBot.Core.Gpio
{
    public class GpioSignalConfiguration
    {
        private readonly int actualTimeSinceLastUpdatesMs;
        /// <summary>
        /// Nullable lets a frequency be absent, which stays distinct from a reported zero.
        /// </summary>
        private readonly Nullable<float> actualUpdateFrequency;
        private readonly int channelIdentifier;
        private readonly string channelName;
        private readonly bool dead;
        private readonly string direction;
        private readonly bool invertBit;
        private readonly Nullable<int> requestedTimeBetweenUpdatesMs;
        private readonly Nullable<float> requestedUpdateFrequency;
        private readonly string signalType;

        /// <summary>
        /// Arguments are positional, and several neighbours share a type (the two bools; the two
        /// float? values), so swapping them still compiles but stores values in the wrong fields.
        /// Nothing is validated: null strings, negative times and missing frequencies are kept as
        /// given.
        /// </summary>
        public GpioSignalConfiguration(int actualTimeSinceLastUpdatesMs, Nullable<float> actualUpdateFrequency, int channelIdentifier, string channelName, bool dead, string direction, bool invertBit, Nullable<int> requestedTimeBetweenUpdatesMs, Nullable<float> requestedUpdateFrequency, string signalType)
        {
            this.actualTimeSinceLastUpdatesMs = actualTimeSinceLastUpdatesMs;
            this.actualUpdateFrequency = actualUpdateFrequency;
            this.channelIdentifier = channelIdentifier;
            this.channelName = channelName;
            this.dead = dead;
            this.direction = direction;
            this.invertBit = invertBit;
            this.requestedTimeBetweenUpdatesMs = requestedTimeBetweenUpdatesMs;
            this.requestedUpdateFrequency = requestedUpdateFrequency;
            this.signalType = signalType;
        }

        /// <summary>
        /// Getter-only properties, so callers read the values but cannot replace them.
        /// </summary>
        public int ActualTimeSinceLastUpdatesMs => actualTimeSinceLastUpdatesMs;
        public Nullable<float> ActualUpdateFrequency => actualUpdateFrequency;
        public int ChannelIdentifier => channelIdentifier;
        public string ChannelName => channelName;
        public bool Dead => dead;
        public string Direction => direction;
        public bool InvertBit => invertBit;
        public Nullable<int> RequestedTimeBetweenUpdatesMs => requestedTimeBetweenUpdatesMs;
        public Nullable<float> RequestedUpdateFrequency => requestedUpdateFrequency;
        public string SignalType => signalType;

    }
}
