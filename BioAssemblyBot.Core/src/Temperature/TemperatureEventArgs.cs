/*
 * Carries one temperature reading with its timestamp as event data; the Celsius value is nullable,
 * and both are set only by the constructor.
 */
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Temperature
{
    [DataContractAttribute()]
    public class TemperatureEventArgs : EventArgs
    {
        public TemperatureEventArgs(DateTime when, float? temperatureCelsius)
        {
            When = when;
            Temperature = temperatureCelsius;
        }

        [DataMember()]
        public DateTime When { get; private set; }

        [DataMember()]
        public float? Temperature { get; private set; }
    }
}
