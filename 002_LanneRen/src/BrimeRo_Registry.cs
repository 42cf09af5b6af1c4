/*
 * Maps request references to orders in both directions under _orderLock, keeping the 2000 most
 * recent references, and resolves a command key by reference, broker order id or external id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using ATAS.DataFeedsCore;
using ATAS.Indicators;

namespace LanneRen;

/// <summary>Order-Ref-Registry.</summary>
public partial class BrimeRo
{
    internal void RegisterRef(string reference, Order order)
    {
        // Empty references and null orders are ignored, so such orders are later reported with an
        // empty reference.
        if (string.IsNullOrEmpty(reference) || order == null) return;
        lock (_orderLock)
        {
            // A reused reference points to the newest order.
            _refToOrder[reference] = order;
            // Remove before Add because ConditionalWeakTable.Add throws when the key exists; an
            // order registered again gets the new reference.
            _orderToRef.Remove(order);
            _orderToRef.Add(order, reference);
            _refOrderQueue.Enqueue(reference);
            // Trimming never removes the reference just added, even if an earlier copy of it is
            // dequeued.
            while (_refOrderQueue.Count > 2000)
            {
                string old = _refOrderQueue.Dequeue();
                if (old != reference) _refToOrder.Remove(old);
            }
        }
    }

    internal Order FindOrder(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        lock (_orderLock)
        {
            Order hit;
            // References are tried first, then the platform's current orders.
            if (_refToOrder.TryGetValue(key, out hit)) return hit;
        }
        foreach (Order o in CurrentOrders())
        {
            if (o == null) continue;
            // Broker ids compare exactly; a non-zero ExtId matches its invariant decimal text,
            // e.g. key "12345" finds ExtId 12345.
            if (string.Equals(o.Id ?? "", key, StringComparison.Ordinal))
                return o;
            if (o.ExtId != 0)
            {
                if (o.ExtId.ToString(CultureInfo.InvariantCulture) == key)
                    return o;
            }
        }
        return null;
    }
}
