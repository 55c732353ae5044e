/*
 * Checks JSON round trips of model classes and two circularity values.
 */
using System;
using Calbetor.Hardware.TissueGripper.Core.Models;
using Xunit;

public class ContractTests
{
    [Fact]
    public void RestContractsRoundTripThroughJson()
    {
        Assert.Empty(RoundTrip.Failures(typeof(RingAnalysis).Assembly));
    }

    [Fact]
    public void CircularityIsOneForACircleAndLessForASquare()
    {
        // Both expectations equal 4π·area/perimeter²: a circle of radius 5 and a square of side
        // 10.
        Assert.Equal(1, RingAnalysis.CalculateCircularity(Math.PI * 25, 2 * Math.PI * 5), 9);
        Assert.Equal(Math.PI / 4, RingAnalysis.CalculateCircularity(100, 40), 9);
    }
}
