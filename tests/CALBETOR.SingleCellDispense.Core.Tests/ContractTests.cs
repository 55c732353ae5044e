/*
 * Checks the single-cell dispense contracts. RoundTrip.Failures reports nothing for the models
 * assembly, UART parity is read and written as text, DispenseJournal.Clear empties only its entry
 * lists, and ImpedanceRangeDiscoveryResults bins values and averages the time between events.
 */
using System.Collections.Generic;
using System.Linq;
using CALBETOR.SingleCellDispense.Core.Configuration;
using CALBETOR.SingleCellDispense.Core.Models;
using Newtonsoft.Json;
using Xunit;

public class ContractTests
{
    [Fact]
    public void RestContractsAndConfigurationRoundTripThroughJson()
    {
        Assert.Empty(RoundTrip.Failures(typeof(DispenseJournal).Assembly));
    }

    [Fact]
    public void UartConfigReadsAndWritesItsParity()
    {
        // The communication type is given as the number 1 and maps to UART, while parity is given
        // as text.
        var config = JsonConvert.DeserializeObject<ClientConfig>("{\"DesiredCommunicationType\":1,\"UartConfig\":{\"PortName\":\"/dev/ttyS1\",\"Parity\":\"Even\"}}");
        Assert.Equal(CommunicationType.UART, config.DesiredCommunicationType);
        Assert.Equal("Even", config.UartConfig.Parity);
        // A new UartConfig writes its parity as the text "None".
        Assert.Contains("\"Parity\":\"None\"", JsonConvert.SerializeObject(new UartConfig()));
    }

    [Fact]
    public void ClearEmptiesOnlyTheEntryLists()
    {
        var journal = new DispenseJournal(dispenseLocation: "A1") { ImpedanceTipAperatureROI = new ROI(1, 2, 3, 4), FinalTrackedDetectionData = "d" };
        var frames = journal.VideoFrameEntries;
        frames.Add(new DispenseJournal.VideoFrameEntry { FrameNumber = 3 });
        journal.ImpedanceEntries.Add(new DispenseJournal.ImpedanceEntry { ImpedanceValue = 9 });

        journal.Clear();

        Assert.Empty(journal.VideoFrameEntries);
        Assert.Empty(journal.ImpedanceEntries);
        // Clear gives the journal a new list rather than emptying the old one, so the reference
        // taken before still holds its entry.
        Assert.Single(frames);
        Assert.Equal(4, journal.ImpedanceTipAperatureROI.Height);
        Assert.Equal("A1", journal.DispenseLocation);
        Assert.False(journal.IsInvalid);
    }

    [Fact]
    public void DiscoveryBinsValuesAndAveragesTheGaps()
    {
        // Events are (time, value) pairs, deliberately out of order.
        var events = new List<ImpedanceEvent> { new ImpedanceEvent(30, 260), new ImpedanceEvent(0, 100), new ImpedanceEvent(10, 149), new ImpedanceEvent(20, 150) };
        var results = new ImpedanceRangeDiscoveryResults(events, 50);

        // Sorted times 0, 10, 20, 30 leave gaps of 10 each, so the average is 10.
        Assert.Equal(10, results.AverageTimeBetweenEvents);
        // Bins are 50 wide and start at the lowest value, 100. Both 100 and 149 fall in the first
        // bin, and the empty 200-249 bin is still listed.
        Assert.Equal(new[] { "100-149:2", "150-199:1", "200-249:0", "250-299:1" }, results.Bins.Select(b => $"{b.LowerValue}-{b.UpperValue}:{b.Count}"));

        // With one event there is no gap, so the average is 0 and a single bin holds the value.
        var single = new ImpedanceRangeDiscoveryResults(new List<ImpedanceEvent> { new ImpedanceEvent(5, 120) }, 50);
        Assert.Equal(0, single.AverageTimeBetweenEvents);
        Assert.Single(single.Bins);
        // A null event list gives no bins rather than throwing.
        Assert.Empty(new ImpedanceRangeDiscoveryResults(null, 50).Bins);
    }
}
