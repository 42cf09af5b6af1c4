/*
 * Checks DeepWebRollCalendar's date rules: the last trading day and roll date for each root, the
 * day a contract counts as rolled, and which expiry ExpiryFor picks.
 */
using System;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

namespace Bridge.Tests;

public class RollCalendarTests
{
    /// <summary>
    /// In these rows NQ and ES roll eight days before the last trading day, 6E four days before,
    /// and GC in the month before its expiry month.
    /// </summary>
    [Theory]
    [InlineData("NQ", "2026-12-01", "2026-12-18", "2026-12-10")]
    [InlineData("ES", "2027-03-01", "2027-03-19", "2027-03-11")]
    [InlineData("6E", "2027-03-01", "2027-03-15", "2027-03-11")]
    [InlineData("GC", "2027-02-01", "2027-02-24", "2027-01-27")]
    [InlineData("CL", "2026-12-01", "2026-12-22", "2026-12-17")]
    [InlineData("CL", "2026-10-01", "2026-10-20", "2026-10-15")]
    public void LastTradingDayAndRollDate(string root, string expiry, string lastTradingDay, string rollDate)
    {
        var month = DateTime.Parse(expiry);
        Assert.Equal(DateTime.Parse(lastTradingDay), DeepWebRollCalendar.LastTradingDay(root, month));
        Assert.Equal(DateTime.Parse(rollDate), DeepWebRollCalendar.RollDate(root, month));
    }

    [Fact]
    public void RollsOnTheRollDate()
    {
        var expiry = new DateTime(2026, 12, 18);
        Assert.False(DeepWebRollCalendar.IsRolled("NQ", expiry, new DateTime(2026, 12, 9)));
        // The roll date itself counts as rolled, but the day before does not.
        Assert.True(DeepWebRollCalendar.IsRolled("NQ", expiry, new DateTime(2026, 12, 10)));
    }

    [Fact]
    public void ExpiryForUsesTheInstrumentExpiryOnlyInsideTheExpiryMonth()
    {
        Assert.Equal(new DateTime(2026, 12, 1), DeepWebRollCalendar.ExpiryFor("NQ", new DateTime(2026, 12, 1), 2026, 12));
        // CL 01-27 expires in December: a January marker is outside that month.
        Assert.Equal(new DateTime(2026, 12, 22), DeepWebRollCalendar.ExpiryFor("CL", new DateTime(2027, 1, 1), 2027, 1));
        // GC is active only in the even months.
        Assert.Equal(new[] { 2, 4, 6, 8, 10, 12 }, DeepWebRollCalendar.ActiveMonths("GC"));
    }
}
