/*
 * Serves bridge commands and polls for this chart's instrument: provider name, instrument
 * metadata, flatten, cancel-all, and order and position snapshots. Trading calls are queued with
 * DoActionInGuiThread, so the returned counts say how many actions were queued, not how many
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ATAS.DataFeedsCore;
using ATAS.Indicators;

namespace LanneRen;

// --- Befehle; ATAS-Order-Arbeit + TradingManager-Aufrufe per DoActionInGuiThread ---
public partial class BrimeRo
{
    internal string ProviderName()
    {
        Security sec = Security;
        if (sec == null || string.IsNullOrEmpty(sec.ConnectorId)) return "atas";
        return sec.ConnectorId;
    }

    internal decimal ShrinkPriceSafe(decimal price)
    {
        // On failure the price goes out unrounded instead of failing the order.
        try { return ShrinkPrice(price); }
        catch { return price; }
    }

    internal Dictionary<string, object> InstrumentMeta()
    {
        Security sec = Security;
        IInstrumentInfo info = InstrumentInfo;
        // Security's tick size is preferred; InstrumentInfo fills in, else 0.
        decimal tick = (sec != null && sec.TickSize > 0m) ? sec.TickSize : (info != null ? info.TickSize : 0m);
        // Point value is tick cost per tick size, e.g. tick 0.25 with tick cost 0.5 gives 2; 0
        // when tick size is unknown.
        decimal pv = (sec != null && tick > 0m) ? sec.TickCost / tick : 0m;
        string exp = "";
        // Expiry stays empty unless Expiration lies after the fixed cutoff; otherwise formatted
        // yyyy-MM-dd.
        if (sec != null && sec.Expiration > new DateTime(1971, 1, 1))
            exp = sec.Expiration.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        return new Dictionary<string, object>
        {
            {"type","instrument"}, {"symbol",BrokerSymbol}, {"root",MappedRoot},
            {"tickSize",tick}, {"pointValue",pv},
            {"currency",sec != null ? (sec.QuoteCurrency ?? "") : ""},
            {"exchange",sec != null ? (sec.Exchange ?? "") : (info != null ? (info.Exchange ?? "") : "")},
            {"expiry",exp},
            {"description",sec != null ? (sec.SecurityId ?? "") : ""},
            {"depth",true}, {"ts",FenmeroCore.NowMs()}
        };
    }

    internal int FlattenOne()
    {
        Position pos = CurrentTmPosition();
        // Returns 0 without queueing anything when there is no position or it is flat.
        if (pos == null || pos.Volume == 0) return 0;   // schon flat
        DoActionInGuiThread(() =>
        {
            try { TradingManager.ClosePosition(pos, false, false); }
            catch (Exception e) { FenmeroLog.Info("flatten '" + BrokerSymbol + "': " + e.Message); }
        });
        // 1 means a close was queued; its outcome shows up only in later position events.
        return 1;
    }

    internal int CancelAllOne()
    {
        // Only orders that are not terminal are cancelled; each cancel is queued separately, and
        // errors are only logged.
        var working = CurrentOrders().Where(o => !IsTerminal(o)).ToList();
        foreach (Order order in working)
        {
            DoActionInGuiThread(() =>
            {
                try { TradingManager.CancelOrder(order, false, false); }
                catch (Exception e) { FenmeroLog.Info("cancelall '" + BrokerSymbol + "': " + e.Message); }
            });
        }
        return working.Count;
    }

    internal int SnapshotOrders()
    {
        var all = CurrentOrders().Where(o => !IsTerminal(o)).ToList();
        foreach (Order order in all)
            EmitOrder(order, true);
        return all.Count;
    }

    /// <summary>Polling-Position: Fallback neben OnPositionChanged.</summary>
    internal void SnapshotPosition()
    {
        if (MappedRoot.Length == 0 || !_registered) return;
        Position pos = CurrentTmPosition();
        if (pos == null) return;
        long qty = (long)pos.Volume;
        // A flat poll is suppressed unless the last report was non-zero: last 2, now 0 sends once
        // with zero price and PnL; the next flat poll is skipped.
        if (qty == 0 && (!_posSeen || _lastPosQty == 0)) return;   // flat ohne Aenderung
        _posSeen = true;
        _lastPosQty = qty;
        FenmeroCore.SendPos(AccountName(), BrokerSymbol, qty,
                        qty == 0 ? 0m : pos.AveragePrice,
                        qty == 0 ? 0m : pos.UnrealizedPnL);
    }
}
