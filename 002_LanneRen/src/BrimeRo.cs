/*
 * Declares the shared state of a chart strategy whose members are spread over several partial
 * files: parameters, quote and depth throttles, position memory, history-chain bookkeeping guarded
 * by _histLock, and an order-reference registry guarded by _orderLock. The market-data and event
 * handlers in the other parts check MappedRoot and _registered before sending anything, so an
 * instance without a root or registration stays silent on those paths.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using ATAS.Strategies.Chart;

namespace LanneRen;

public partial class BrimeRo : ChartStrategy
{
    public BrimeRo() : base(true) { }

    // --- Parameter ---------------------------------------------------------
    public int Port { get; set; } = 8794;

    /// <summary>
    /// Optionaler Root-Override - sonst Praefix-Abgleich des Broker-Symbols
    /// mit den bekannten Roots.
    /// </summary>
    public string Root { get; set; } = "";

    // --- Zustand -----------------------------------------------------------
    internal string MappedRoot = "";
    /// <summary>
    /// Instrument name resolved in OnStarted; every message to FenmeroCore is tagged with it.
    /// </summary>
    internal string BrokerSymbol = "";
    /// <summary>
    /// Counts live trades that passed the root and registration gate; incremented with Interlocked
    /// because trade callbacks may race with readers.
    /// </summary>
    internal long TradeCount;
    /// <summary>
    /// Written by the history thread when a chain finishes without being aborted; true only when
    /// the tick download completed.
    /// </summary>
    internal volatile bool HistTickOk;
    /// <summary>
    /// Millisecond stamps of the last sent quote and depth snapshot, accessed through Interlocked
    /// for the 100 ms and 150 ms throttles.
    /// </summary>
    private long _lastQuoteMs, _lastDepthMs;
    /// <summary>
    /// Last reported position quantity and whether any report went out, shared by OnPositionChanged
    /// and the polling SnapshotPosition to suppress flat reports.
    /// </summary>
    private decimal _lastPosQty;
    private bool _posSeen;
    /// <summary>
    /// True only between a successful FenmeroCore.Register in OnStarted and OnStopping.
    /// </summary>
    private bool _registered;

    /// <summary>
    /// Start time of the running chain; QueueHistory replaces a running chain only once this is
    /// more than 120 s old.
    /// </summary>
    private long _histStartedMs;

    /// <summary>Eine Historie-Kette (1m + 1d + Ticks) = genau ein histdone.</summary>
    private sealed class HistChain
    {
        public volatile bool Superseded;                    // durch neuere Kette ersetzt
        public int Gen;                                      // Verbindungs-Generation
        public int PendingCumRequestId = -1;                 // RequestId der ausstehenden Cumulative-Anfrage
        public List<CumulativeTrade> CumResult;
        public readonly ManualResetEventSlim CumArrived = new(false);
    }

    /// <summary>
    /// Guards the chain fields below plus PendingCumRequestId and CumResult inside each HistChain.
    /// </summary>
    private readonly object _histLock = new();
    private bool _histRunning;
    /// <summary>
    /// Dedupe memory of the last successful chain; -1 for key and generation means none yet, so the
    /// first request is never deduped.
    /// </summary>
    private long _histDoneAtMs;
    private long _histDoneWindowKey = -1;
    private int _histDoneGen = -1;
    /// <summary>
    /// The only chain whose cumulative response is accepted; null while no chain runs.
    /// </summary>
    private HistChain _activeChain;

    // --- Order-Ref-Registry ------------------------------------------------
    private readonly Dictionary<string, Order> _refToOrder = new();
    /// <summary>
    /// Reverse map from order to reference; weak keys let entries disappear together with collected
    /// orders.
    /// </summary>
    private readonly ConditionalWeakTable<Order, string> _orderToRef = new();
    private readonly object _orderLock = new();
    /// <summary>
    /// Insertion order of references; once it holds more than 2000, the oldest are dropped from
    /// _refToOrder.
    /// </summary>
    private readonly Queue<string> _refOrderQueue = new();

    /// <summary>
    /// The first prefix match wins, so a root must come before any shorter root that is its prefix,
    /// e.g. SIL before SI.
    /// </summary>
    private static readonly string[] KnownRoots =
    {
        "MNQ", "MES", "MYM", "M2K", "MGC", "MCL", "MBT", "MET", "SIL", "FDAX", "FESX", "BTC", "ETH",
        "RTY", "NQ", "ES", "YM", "GC", "SI", "CL", "NG", "HG", "6E", "6B", "6J", "6A", "ZB", "ZN", "ZF", "ZT"
    };
}
