// Stand-in for the ATAS API (ATAS.Indicators): market data, candles and cumulative trades as
// plain values that the host program fills.
using System;
using System.Collections.Generic;
using System.Threading;

namespace ATAS.Indicators;

public enum TradeDirection { Between, Buy, Sell }

public class MarketDataArg
{
    public DateTime Time { get; set; }
    public decimal Price { get; set; }
    public decimal Volume { get; set; }
    public TradeDirection Direction { get; set; }
    public bool IsBid { get; set; }
    public bool IsAsk { get; set; }
}

public class IndicatorCandle
{
    public DateTime Time { get; set; }
    public decimal Open { get; set; }
    public decimal High { get; set; }
    public decimal Low { get; set; }
    public decimal Close { get; set; }
    public decimal Volume { get; set; }
}

public class CumulativeTrade
{
    public DateTime Time { get; set; }
    public decimal Lastprice { get; set; }
    public decimal Volume { get; set; }
    public List<MarketDataArg> Ticks { get; set; } = new();
}

public class CumulativeTradesRequest
{
    private static int _lastId;

    /// <summary>
    /// minVolume and maxVolume are dropped here, whereas ATAS uses them as volume bounds on the
    /// cumulative trades it returns.
    /// </summary>
    public CumulativeTradesRequest(DateTime from, DateTime to, int minVolume, int maxVolume)
    {
        From = from;
        To = to;
        RequestId = Interlocked.Increment(ref _lastId);
    }

    public DateTime From { get; }
    public DateTime To { get; }
    public int RequestId { get; }
}

public interface IChart
{
    string ChartType { get; }
    string TimeFrame { get; }
}

public interface IInstrumentInfo
{
    string Instrument { get; }
    decimal TickSize { get; }
    string Exchange { get; }
}

public interface IMarketDepthInfoProvider
{
    IEnumerable<MarketDataArg> GetMarketDepthSnapshot();
}
