/*
 * Container for a list of measurement results that starts empty; the setter can replace the list,
 * including with null.
 */
using System.Collections.Generic;

namespace BioAssemblyBot.Core.EnvironmentalMeasurement
{
    public sealed class EnvironmentalMeasurements
    {
        private List<EnvironmentalMeasurementResult> _results = new();

        public EnvironmentalMeasurements() { }

        public List<EnvironmentalMeasurementResult> Results { get => _results; set => _results = value; }
    }
}
