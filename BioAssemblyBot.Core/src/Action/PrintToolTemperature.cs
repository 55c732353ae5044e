using BioAssemblyBot.Core.Temperature;

namespace BAB_Service_Lib.Print
{
    /// <summary>
    /// The temperature a print asks of one tool: which tip, heating or cooling, the set value, the
    /// storage bay whose holder controls it, and the tool's allowed range.
    /// </summary>
    public class PrintToolTemperature
    {
        public int TipIndex { get; set; }

        public TemperatureOperationMode TemperatureMode { get; set; }

        public float TemperatureValueSet { get; set; }

        public TemperatureStorageBay TemperatureStorageBay { get; set; }

        public float? TemperatureMaximum { get; set; }

        public float? TemperatureMinimum { get; set; }
    }
}
