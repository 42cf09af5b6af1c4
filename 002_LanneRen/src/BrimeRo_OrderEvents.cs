/*
 * Forwards platform position, order, fill and failure events to FenmeroCore, after the root and
 * registration check and a check that the event belongs to this chart's security. Order messages
 * carry the reference registered by SubmitOrder, found through _orderToRef, or an empty string for
 * orders this instance did not place. Every handler catches and logs its own exceptions.
 */
using System;
using ATAS.DataFeedsCore;
using ATAS.Indicators;

namespace LanneRen;

// --- Positions-/Order-Events ------------------------------------------------
public partial class BrimeRo
{
    protected override void OnPositionChanged(Position position)
    {
        try
        {
            if (MappedRoot.Length == 0 || !_registered || position == null) return;
            if (!IsOwnSecurity(position.Security, position.SecurityId)) return;
            long qty = (long)position.Volume;
            // Unlike the polling path, flat events are dropped only while no position was ever
            // reported; after that each flat event is sent.
            if (qty == 0 && !_posSeen && _lastPosQty == 0) return;
            _posSeen = true;
            _lastPosQty = qty;
            FenmeroCore.SendPos(AccountName(), BrokerSymbol, qty,
                            qty == 0 ? 0m : position.AveragePrice,
                            qty == 0 ? 0m : position.UnrealizedPnL);
        }
        catch (Exception e) { FenmeroLog.Info("pos-Fehler: " + e.Message); }
    }

    protected override void OnNewOrder(Order order) => EmitOrder(order, false);

    protected override void OnOrderChanged(Order order) => EmitOrder(order, false);

    internal void EmitOrder(Order order, bool snap)
    {
        try
        {
            if (MappedRoot.Length == 0 || !_registered || order == null) return;
            if (!IsOwnSecurity(order.Security, order.SecurityId)) return;
            string cookie;
            lock (_orderLock)
            {
                // Orders without a registered reference, e.g. placed manually, are still reported
                // with an empty reference.
                if (!_orderToRef.TryGetValue(order, out cookie))
                    cookie = "";
            }
            FenmeroCore.SendOrder(AccountName(), order, cookie, BrokerSymbol, snap, null, null);
        }
        catch (Exception e) { FenmeroLog.Info("order-Fehler: " + e.Message); }
    }

    /// <summary>Fill-Quelle: meldet eigene Ausfuehrungen an die Bridge.
    /// Ownership analog EmitOrder.</summary>
    protected override void OnNewMyTrade(MyTrade myTrade)
    {
        try
        {
            base.OnNewMyTrade(myTrade);
            if (MappedRoot.Length == 0 || !_registered || myTrade == null) return;
            if (!IsOwnSecurity(myTrade.Security, myTrade.SecurityId)) return;
            FenmeroCore.SendExec(AccountName(), myTrade, BrokerSymbol);
        }
        catch (Exception e) { FenmeroLog.Info("exec-Fehler: " + e.Message); }
    }

    protected override void OnOrderRegisterFailed(Order order, string message)
    {
        base.OnOrderRegisterFailed(order, message);
        // A failed registration is forced to state "Rejected"; cancel and modify failures pass
        // null so the order's own state is used.
        EmitOrderFailed(order, "Rejected", message);
    }

    protected override void OnOrderCancelFailed(Order order, string message)
    {
        base.OnOrderCancelFailed(order, message);
        EmitOrderFailed(order, null, message);
    }

    protected override void OnOrderModifyFailed(Order order, Order newOrder, string error)
    {
        base.OnOrderModifyFailed(order, newOrder, error);
        // Reports against the original order; newOrder is not used.
        EmitOrderFailed(order, null, error);
    }

    internal void EmitOrderFailed(Order order, string forcedState, string msg)
    {
        try
        {
            if (MappedRoot.Length == 0 || !_registered || order == null) return;
            if (!IsOwnSecurity(order.Security, order.SecurityId)) return;
            string cookie;
            lock (_orderLock)
            {
                if (!_orderToRef.TryGetValue(order, out cookie))
                    cookie = "";
            }
            FenmeroCore.SendOrder(AccountName(), order, cookie, BrokerSymbol, false, forcedState, msg);
        }
        catch (Exception e) { FenmeroLog.Info("order-failed-Fehler: " + e.Message); }
    }

    private bool IsOwnSecurity(Security sec, string secId)
    {
        Security own = Security;
        // Without an own security every event is accepted.
        if (own == null) return true;
        if (ReferenceEquals(sec, own)) return true;
        // Instrument names compare case-insensitively when the event security has one; the ids are
        // consulted only otherwise.
        if (sec != null && !string.IsNullOrEmpty(sec.Instrument))
            return string.Equals(sec.Instrument, own.Instrument, StringComparison.OrdinalIgnoreCase);
        // A missing id on either side counts as a match.
        return string.IsNullOrEmpty(secId) || string.IsNullOrEmpty(own.SecurityId)
            || string.Equals(secId, own.SecurityId, StringComparison.OrdinalIgnoreCase);
    }
}
