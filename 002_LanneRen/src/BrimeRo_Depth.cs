/*
 * Streams live market data for the chart symbol to FenmeroCore: best bid/ask quotes throttled to
 * one per 100 ms, every trade, and order-book snapshots throttled to one per 150 ms. Each handler
 * first checks that a root was mapped and registration succeeded, and logs any exception instead
 * of letting it escape into the platform callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ATAS.Indicators;

namespace LanneRen;

// --- Chart-/Depth-Events ---
public partial class BrimeRo
{
    protected override void OnCalculate(int bar, decimal value)
    {
        // bewusst leer: Bridge nutzt Level1/Trades/Depth + Positions-/Historienpfad
    }

    protected override void OnBestBidAskChanged(MarketDataArg depth)
    {
        try
        {
            base.OnBestBidAskChanged(depth);
            // Calls the base handler first so platform state is updated even when this instance
            // stays silent.
            if (MappedRoot.Length == 0 || !_registered) return;
            long now = FenmeroCore.NowMs();
            // Drops a quote arriving within 100 ms of the last sent one: last sent at 1000 ms, a
            // call at 1080 ms is dropped, one at 1100 ms is sent.
            if (now - Interlocked.Read(ref _lastQuoteMs) < 100) return;
            Interlocked.Exchange(ref _lastQuoteMs, now);
            var bid = BestBid;
            var ask = BestAsk;
            var bidPrice = bid?.Price ?? 0m;
            var askPrice = ask?.Price ?? 0m;
            // A missing side is sent as price 0 and volume 0; only when both prices are
            // non-positive is nothing sent.
            if (bidPrice <= 0m && askPrice <= 0m) return;
            FenmeroCore.SendQuote(BrokerSymbol, bidPrice, askPrice,
                              bid != null ? (long)bid.Volume : 0,
                              ask != null ? (long)ask.Volume : 0);
        }
        catch (Exception e) { FenmeroLog.Info("quote-Fehler: " + e.Message); }
    }

    protected override void OnNewTrade(MarketDataArg trade)
    {
        try
        {
            if (MappedRoot.Length == 0 || !_registered || trade == null) return;
            Interlocked.Increment(ref TradeCount);
            // Anything other than Buy or Sell is sent as "?".
            var side = trade.Direction == TradeDirection.Buy   ? "B"
                     : trade.Direction == TradeDirection.Sell  ? "S" : "?";
            // The current best bid and ask travel with each trade, 0 when a side is missing.
            FenmeroCore.SendTrade(BrokerSymbol, trade.Price, (long)trade.Volume, side,
                              BestBid?.Price ?? 0m, BestAsk?.Price ?? 0m,
                              FenmeroCore.ToUtcMs(trade.Time));
        }
        catch (Exception e) { FenmeroLog.Info("trade-Fehler: " + e.Message); }
    }

    protected override void MarketDepthsChanged(IEnumerable<MarketDataArg> depths)
    {
        try
        {
            if (MappedRoot.Length == 0 || !_registered) return;
            long now = FenmeroCore.NowMs();
            // The passed depths are ignored; after the throttle a full snapshot is pulled from
            // MarketDepthInfo instead.
            if (now - Interlocked.Read(ref _lastDepthMs) < 150) return;
            Interlocked.Exchange(ref _lastDepthMs, now);
            SendDepthSnapshot();
        }
        catch (Exception e) { FenmeroLog.Info("depth-Fehler: " + e.Message); }
    }

    /// <summary>Provider-Snapshot aus MarketDepthsChanged, Grenze 150 ms.</summary>
    internal void SendDepthSnapshot()
    {
        IEnumerable<MarketDataArg> depths = MarketDepthInfo?.GetMarketDepthSnapshot();
        if (depths == null) return;
        int n = FenmeroCore.DepthLevels;
        var bids = new List<object[]>();
        var asks = new List<object[]>();
        // Bids best first (highest price), asks best first (lowest price), each cut to
        // FenmeroCore.DepthLevels rows of [price, volume].
        foreach (var d in depths.Where(x => x != null && x.IsBid).OrderByDescending(x => x.Price).Take(n))
            bids.Add(new object[] { d.Price, (long)d.Volume });
        foreach (var d in depths.Where(x => x != null && x.IsAsk).OrderBy(x => x.Price).Take(n))
            asks.Add(new object[] { d.Price, (long)d.Volume });
        // An empty book on both sides sends nothing.
        if (bids.Count == 0 && asks.Count == 0) return;
        FenmeroCore.SendDepth(BrokerSymbol, bids, asks);
    }
}
