/*
 * Validates and places, cancels and modifies orders for bridge commands, answering each request
 * reference with exactly one routed ack built by RoutedOnce. Validation failures ack false at
 * once. Accepted requests queue the platform call on the GUI thread and ack true immediately, so a
 * later refusal by the platform arrives as a failed order message through EmitOrderFailed, not as
 * a second ack.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using ATAS.DataFeedsCore;
using ATAS.Indicators;

namespace LanneRen;

/// <summary>Order-Submit/Cancel/Change.</summary>
public partial class BrimeRo
{
    private static bool IsTerminal(Order o)
    {
        // Null counts as terminal, so callers can pass lookups unchecked.
        return o == null || o.Canceled || o.State == OrderStates.Done || o.State == OrderStates.Failed;
    }

    // routed-Antwort genau einmal je Referenz
    private static Action<bool, string, string> RoutedOnce(string reference)
    {
        int sent = 0;
        return (ok, id, msg) =>
        {
            // Only the first call per closure sends; a later call from the outer catch after an
            // ack is swallowed.
            if (Interlocked.Exchange(ref sent, 1) == 0)
                FenmeroCore.SendRouted(reference, ok, id, msg, 0);
        };
    }

    // jeder Fehlerpfad liefert sofort ack(ok=false)
    internal void SubmitOrder(string reference, string account, string action,
                              string otype, long qty, decimal limit, decimal stop,
                              string tif, string label)
    {
        var once = RoutedOnce(reference);
        try
        {
            Portfolio port = CurrentPortfolio();
            Security sec = Security;
            if (port == null || sec == null)
            { once(false, "", "chart has no portfolio/security"); return; }
            // The account must match the chart's portfolio exactly, case included.
            if (!string.Equals(port.AccountID ?? "", account, StringComparison.Ordinal))
            { once(false, "", "unknown account: " + account); return; }

            OrderDirections dir;
            if (action == "buy") dir = OrderDirections.Buy;
            else if (action == "sell") dir = OrderDirections.Sell;
            else { once(false, "", "bad action: " + action); return; }

            OrderTypes ot;
            switch (otype)
            {
                // Prices sent with a market order are zeroed so neither is set on the order.
                case "market": ot = OrderTypes.Market; limit = 0m; stop = 0m; break;
                case "limit": ot = OrderTypes.Limit; break;
                case "stop": ot = OrderTypes.Stop; break;
                case "stoplimit": ot = OrderTypes.StopLimit; break;
                default: once(false, "", "bad otype: " + otype); return;
            }
            if ((ot == OrderTypes.Limit || ot == OrderTypes.StopLimit) && limit <= 0m)
            { once(false, "", "limit price required"); return; }
            if ((ot == OrderTypes.Stop || ot == OrderTypes.StopLimit) && stop <= 0m)
            { once(false, "", "stop price required"); return; }

            TimeInForce tfv;
            switch (tif)
            {
                // An empty TIF means day.
                case "": case "day": tfv = TimeInForce.Day; break;
                case "gtc": tfv = TimeInForce.GoodTillCancel; break;
                case "ioc": tfv = TimeInForce.ImmediateOrCancel; break;
                case "fok": tfv = TimeInForce.FillOrKill; break;
                default: once(false, "", "bad tif: " + tif); return;
            }
            // Accepts 1 through 5000 contracts; other values are refused before any order is
            // built.
            if (qty < 1 || qty > 5000) { once(false, "", "bad qty: " + qty); return; }

            var order = new Order
            {
                Portfolio = port,
                Security = sec,
                AccountID = port.AccountID,
                Direction = dir,
                Type = ot,
                QuantityToFill = qty,
                TimeInForce = tfv,
                Comment = string.IsNullOrEmpty(label) ? "Soldevel" : label
            };
            // Prices are snapped to the tick grid via ShrinkPriceSafe; a limit or stop given for a
            // type that does not use it is still applied.
            if (limit > 0m)
                order.Price = ShrinkPriceSafe(limit);
            if (stop > 0m)
                order.TriggerPrice = ShrinkPriceSafe(stop);
            // Registered before queueing, so order events raised by OpenOrder already find the
            // reference.
            RegisterRef(reference, order);
            DoActionInGuiThread(() =>
            {
                try
                {
                    TradingManager.OpenOrder(order, false, false, false);
                }
                catch (Exception e)
                {
                    FenmeroLog.Info("submit '" + BrokerSymbol + "': " + e.Message);
                    // The ack has already gone out as ok, so a refusal is reported as a Rejected
                    // order message.
                    EmitOrderFailed(order, "Rejected", "submit refused: " + e.Message);
                }
            });
            // Sent before OpenOrder runs on the GUI thread, so the id may still be empty here.
            once(true, order.Id ?? "", "submitted");
        }
        catch (Exception e) { once(false, "", "addon error: " + e.Message); }
    }

    internal void CancelOrderCmd(string reference, string account, string key)
    {
        var once = RoutedOnce(reference);
        try
        {
            // Compared with AccountName, the same chart-portfolio account used for submit.
            if (!string.Equals(AccountName(), account, StringComparison.Ordinal))
            { once(false, "", "unknown account: " + account); return; }
            Order order = FindOrder(key);
            if (order == null) { once(false, "", "order not found: " + key); return; }
            // Cancelled, done or failed orders are refused instead of sending a cancel.
            if (IsTerminal(order)) { once(false, "", "order not working: " + key); return; }
            DoActionInGuiThread(() =>
            {
                try { TradingManager.CancelOrder(order, false, false); }
                catch (Exception e)
                {
                    FenmeroLog.Info("cancel '" + BrokerSymbol + "': " + e.Message);
                    EmitOrderFailed(order, null, "cancel refused: " + e.Message);
                }
            });
            once(true, order.Id ?? "", "cancel submitted");
        }
        catch (Exception e) { once(false, "", "addon error: " + e.Message); }
    }

    /// <summary>Preisaenderung: nur gelieferte Werte, qty nur ohne Aenderung akzeptiert.</summary>
    internal void ChangeOrderCmd(string reference, string account, string key,
                                 decimal limit, decimal stop, long qty)
    {
        var once = RoutedOnce(reference);
        try
        {
            if (!string.Equals(AccountName(), account, StringComparison.Ordinal))
            { once(false, "", "unknown account: " + account); return; }
            Order order = FindOrder(key);
            if (order == null) { once(false, "", "order not found: " + key); return; }
            if (IsTerminal(order)) { once(false, "", "order not working: " + key); return; }
            // A qty of 0 or less means unchanged; a positive qty must equal the order's current
            // quantity, e.g. 3 passes for a 3-lot, 4 is refused.
            if (qty >= 1 && qty != (long)order.QuantityToFill)
            { once(false, "", "qty change not supported on ATAS"); return; }
            if (limit <= 0m && stop <= 0m) { once(false, "", "nothing to change"); return; }

            // The clone carries the new prices; ModifyOrder gets the original and the clone, and
            // only supplied prices are changed.
            Order clone = order.Clone();
            if (limit > 0m)
                clone.Price = ShrinkPriceSafe(limit);
            if (stop > 0m)
                clone.TriggerPrice = ShrinkPriceSafe(stop);
            DoActionInGuiThread(() =>
            {
                try { TradingManager.ModifyOrder(order, clone, false, false); }
                catch (Exception e)
                {
                    FenmeroLog.Info("change '" + BrokerSymbol + "': " + e.Message);
                    EmitOrderFailed(order, null, "change refused: " + e.Message);
                }
            });
            once(true, order.Id ?? "", "change submitted");
        }
        catch (Exception e) { once(false, "", "addon error: " + e.Message); }
    }
}
