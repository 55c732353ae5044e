/*
 * Builds calibration statistics from impedance events: the mean gap between consecutive timestamps
 * and a histogram of values in fixed-width bins. All the work happens in the constructor, and
 * DispenseCalibrateResponse carries the result as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models
{
    public class ImpedanceRangeDiscoveryResults
    {
        public ImpedanceRangeDiscoveryResults(List<ImpedanceEvent> events, int binSize)
        {
            Bins = new List<ImpedanceRangeBin>();
            this.AverageTimeBetweenEvents = 0;

            // A null or empty list leaves Bins empty and the average at 0.
            if (events?.Count > 0)
            {
                var order = events.OrderBy(e => e.ImpedanceEventTimestamp).Select(e => e.ImpedanceEventTimestamp).ToList();
                List<double> diffs = new List<double>();
                for (int i = 0; i < order.Count; i++)
                {
                    if (i < order.Count - 1)
                    {
                        diffs.Add(order[i + 1] - order[i]);
                    }
                }
                // A single event gives no gaps, so the average stays 0. Timestamps 100, 130 and
                // 190 give gaps of 30 and 60, so the average is 45.
                this.AverageTimeBetweenEvents = diffs.Count > 0 ? diffs.Average() : 0;

                var values = events.Select(e => e.ImpedanceValue).ToList();
                var maxVal = values.Max();
                var minVal = values.Min();
                // Integer division makes the last bin reach maxVal. With min 100, max 260 and
                // binSize 50, 160/50+1 gives 4 bins: 100–149, 150–199, 200–249 and 250–299. A
                // binSize of 0 throws DivideByZeroException.
                var numBins = (maxVal - minVal) / binSize + 1;


                var min = minVal; 
                for (int i = 1; i <= numBins; i++)
                {
                    Console.WriteLine(
                        $"new bin min: [{min}]; max: [{min + binSize - 1}]");
                    this.Bins.Add(new ImpedanceRangeBin(min, min + binSize - 1));
                    min += binSize;

                }

                foreach (int val in values)
                {
                    Console.WriteLine(
                        $"trying to increment correct bin for value [{val}]");
                    // The bins run without gaps from minVal to at least maxVal, so First always
                    // finds one.
                    var bin = this.Bins.Where(b => (b.LowerValue <= val) &&
                                                                 (b.UpperValue >= val)).First();
                    bin.Count++;
                }

            }
        }

        [JsonProperty("averageTimeBetweenEvents")]
        public double AverageTimeBetweenEvents { get; set; }



        [JsonProperty("bins")]
        public List<ImpedanceRangeBin> Bins { get; set; } = new List<ImpedanceRangeBin>();
    }
}
