/*
 * Ties strategy start and stop to the bridge: OnStarted resolves the broker symbol and its root,
 * then registers with FenmeroCore on Port, and OnStopping deregisters. Registration happens even
 * without a root, while the handlers in the other parts stay silent as long as MappedRoot is
 * empty. The helpers below read portfolio, position and orders from the platform's TradingManager,
 * with the chart's own Portfolio preferred.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ATAS.DataFeedsCore;
using ATAS.Indicators;

namespace LanneRen;

// --- Lebenszyklus: Root-Mapping, Registrierung -------------
public partial class BrimeRo
{
    protected override void OnStarted()
    {
        try
        {
            base.OnStarted();
            // The symbol must be set before ResolveRoot, which matches against it.
            BrokerSymbol = ResolveBrokerSymbol();
            MappedRoot = ResolveRoot();
            if (MappedRoot.Length == 0)
                FenmeroLog.Info("kein Root fuer '" + BrokerSymbol + "' - Instanz streamt nichts (unmapped)");
            else
                FenmeroLog.Info("Chart '" + BrokerSymbol + "' -> Root '" + MappedRoot + "'");
            // A false result leaves _registered false, which keeps every gated handler silent.
            _registered = FenmeroCore.Register(this, Port);
        }
        catch (Exception e) { FenmeroLog.Info("OnStarted-Fehler: " + e.Message); }
    }

    protected override void OnStopping()
    {
        try
        {
            base.OnStopping();
            // Deregisters only once, even when stopping is reported repeatedly.
            if (_registered)
            {
                FenmeroCore.Deregister(this);
                _registered = false;
            }
        }
        catch (Exception e) { FenmeroLog.Info("OnStopping-Fehler: " + e.Message); }
    }

    private string ResolveBrokerSymbol()
    {
        return (Security != null && !string.IsNullOrEmpty(Security.Instrument))
            ? Security.Instrument
            : (InstrumentInfo?.Instrument ?? "");
    }

    private string ResolveRoot()
    {
        // A non-empty Root wins as typed, trimmed and upper-cased, without checking it against
        // KnownRoots.
        string ov = (Root ?? "").Trim().ToUpperInvariant();
        if (ov.Length > 0) return ov;                                  // expliziter Override
        string sym = (BrokerSymbol ?? "").Trim().ToUpperInvariant();
        if (sym.Length == 0) return "";
        foreach (string root in KnownRoots)
        {
            // Case-insensitive through upper-casing: a symbol "mnqz4 " becomes "MNQZ4" and maps to
            // MNQ; no match gives "", i.e. unmapped.
            if (sym.StartsWith(root, StringComparison.Ordinal))
                return root;
        }
        return "";
    }

    internal string AccountName()
    {
        Portfolio port = base.Portfolio ?? base.TradingManager?.Portfolio;
        if (port == null) return "";
        // An empty string when no portfolio or account id is known; order commands compare their
        // account with this.
        return port.AccountID ?? "";
    }

    internal Portfolio CurrentPortfolio()
    {
        return base.Portfolio ?? base.TradingManager?.Portfolio;
    }

    internal Position CurrentTmPosition()
    {
        return base.TradingManager?.Position;
    }

    internal IEnumerable<Order> CurrentOrders()
    {
        var tm = base.TradingManager;
        if (tm == null || tm.Orders == null)
            return Enumerable.Empty<Order>();
        // Copied into a list so callers enumerate a snapshot and not the live collection.
        return tm.Orders.ToList();
    }
}
