using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using ATAS.DataFeedsCore;

namespace LanneRen;

/// <summary>
/// Einzelinstanz-Kern: ein Indikator pro Chart, aber ein TCP-Client, denn die
/// SoldevelTradingSuite ist jetzt die Gegenseite. Eine Instanz wird geroutet, wenn sie
/// einen Instrumentnamen hat, den ATAS am Bridge-Instrument mappen kann - also auf
/// jedem Chart, dem man das Instrument gibt.
/// </summary>
internal static class FenmeroCore
{
    /// <summary>
    /// Reported to the peer in the hello line only.
    /// </summary>
    private const string Version = "1.8-atas";
    /// <summary>
    /// Serializes Register, so that starting the core, the root duplicate check and the TryAdd
    /// happen as one step when two charts register at once.
    /// </summary>
    private static readonly object _stateGate = new();
    /// <summary>
    /// Keeps the bytes of two lines from interleaving on the stream if WriteDirect is ever entered
    /// from more than one thread.
    /// </summary>
    private static readonly object _writeGate = new();
    /// <summary>
    /// Keyed by BrokerSymbol ignoring case, so "NQ" and "nq" count as the same instance and the
    /// second registration is refused.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BrimeRo> Instances =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Written by the reader thread in Dispatch and clamped there to 1..40; volatile so other
    /// threads see the new value without locking.
    /// </summary>
    internal static volatile int DepthLevels = 15; // vom TS-SuiteBook via {"cmd":"depth"} gesetzt

    // ---------------------------------------------------------- Transport
    // Manche ATAS-Threads, besonders Quote-Updates, blockieren nicht gern beim Schreiben
    // auf einen TCP-Client. Sie fuellen deshalb nur diese Queues; ein dedizierter Thread
    // schreibt alles auf das Socket und kann den ATAS-Livepreis dabei nicht anhalten.
    private static BlockingCollection<string> _control = null!;
    /// <summary>
    /// Both queues stay null until EnsureStarted runs, and EnqueueControl and EnqueueData silently
    /// return while they are null. Once full (20000 control, 400000 data lines), further data lines
    /// are only counted in _dropped.
    /// </summary>
    private static BlockingCollection<string> _data = null!;
    // Langsame Order-Kommandos dürfen keinen Datenthread blockieren. Eine begrenzte
    // Worker-Queue verhindert zusätzlich unkontrollierte Broker-Aufrufe bei einem Stau.
    private static BlockingCollection<Action> _orderQueue = null!;
    /// <summary>
    /// Replaced on every connect and nulled by CloseSocket; ReaderLoop compares its captured stream
    /// against _stream to tell whether it is still the live connection.
    /// </summary>
    private static TcpClient? _client;
    private static NetworkStream? _stream;
    private const int ControlCapacity = 20000;
    private const int DataCapacity = 400000;
    private static volatile bool _running;
    /// <summary>
    /// Becomes true only after the hello line has been written; Register and ReaderLoop both read
    /// it to decide whether a connection is live.
    /// </summary>
    private static volatile bool _linkUp;
    /// <summary>
    /// Default target port; the first Register call with a positive port replaces it, and later
    /// ports are ignored.
    /// </summary>
    private static int _port = 8794;
    // Erhöht sich bei jedem Verbindungsaufbau und -abbau.
    private static int _connGen;
    /// <summary>
    /// Changes on every transition, e.g. 0 to 1 on the first connect, 2 on link loss, 3 on
    /// reconnect, so a saved value that differs from the current one means at least one connect or
    /// disconnect happened.
    /// </summary>
    internal static int ConnGen => Volatile.Read(ref _connGen);
    /// <summary>
    /// Counts every SendQuote call, including lines that were later dropped; the status line
    /// reports it next to _dropped so the peer can compare the two.
    /// </summary>
    private static long _quotes;
    private static long _trades;
    private static long _dropped;
    // Control messages are safety-critical. If the control queue is full, the line falls
    // back to the data queue. This counter makes that overflow explicit on the TS side.
    private static long _droppedControl;
    /// <summary>
    /// Only read and written on the writer thread (WriterLoop and OnConnected via TryConnect), so
    /// no interlocked access is used.
    /// </summary>
    private static long _lastStatusMs;
    /// <summary>
    /// Throttle timestamp for EnqueueAccounts, which is also called from the order worker thread,
    /// hence the Interlocked reads and writes.
    /// </summary>
    private static long _lastAccountsLineMs;

    /// <summary>Routingregel: ein Instrumentname. Alles andere ist passiv.</summary>
    internal static bool Register(BrimeRo inst, int port)
    {
        // An instance without a broker symbol is never added to Instances, so FindInstance and the
        // account lookups cannot reach it.
        if (inst == null || string.IsNullOrEmpty(inst.BrokerSymbol))
        {
            FenmeroLog.Info("Register ohne Instrumentname - Instanz bleibt passiv");
            return false;
        }
        lock (_stateGate)
        {
            // Runs under the lock, so concurrent first registrations cannot start the writer and
            // order threads twice.
            EnsureStarted(port);
            // Root-Dedup: verschiedene Chart-Symbole desselben Roots (NQ||Globex vs NQ)
            // würden sonst den Stream duplizieren. MappedRoot ist absichtlich eng; darum
            // muss die Dedup auf diesem exakten Root basieren, nicht auf einem Präfix.
            if (inst.MappedRoot.Length > 0)
            {
                // Looks for another instance with the same root under a different broker symbol.
                // The same symbol is left to TryAdd. Example: "NQ||Globex" already maps root NQ
                // and a chart "NQ" with root NQ arrives, so the newcomer gets an empty root. It is
                // still added, so it takes part in accounts and position snapshots but is left out
                // of hello, history and order routing.
                var dup = Instances.Values.FirstOrDefault(i =>
                    i.MappedRoot.Length > 0
                    && string.Equals(i.MappedRoot, inst.MappedRoot, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(i.BrokerSymbol, inst.BrokerSymbol, StringComparison.OrdinalIgnoreCase));
                if (dup != null)
                {
                    FenmeroLog.Info($"root {inst.MappedRoot} already fed by {dup.BrokerSymbol} - close one chart");
                    inst.MappedRoot = ""; // passiv machen statt Konflikt
                }
            }
            // Fails when the same symbol, ignoring case, is already registered; the stored
            // instance stays in place and this one is neither stored nor streamed.
            if (!Instances.TryAdd(inst.BrokerSymbol, inst))
            {
                FenmeroLog.Info($"'{inst.BrokerSymbol}' streamt bereits von einem anderen Chart - Instanz passiv");
                return false;
            }
        }
        // Spät hinzugekommener Chart (z.B. war die Suite schon verbunden, ATAS-Chart
        // kommt minuten oder Stunden später): sein Instrument meldet der neue Client
        // jetzt mit. Ohne das bliebe die Suite dauerhaft bei "feed ok, Quotes 0" - der
        // OnConnected-Zeitpunkt liegt schlicht vor dem Chart.
        if (_linkUp && inst.MappedRoot.Length > 0)
        {
            // If the link is down this is skipped, and OnConnected sends the metadata of every
            // mapped instance on the next connect.
            EnqueueControl(Line(inst.InstrumentMeta()));
        }
        return true;
    }

    internal static void Deregister(BrimeRo inst)
    {
        // Removes the entry only if it is this exact object, so a refused second chart with the
        // same symbol cannot remove the chart that is actually streaming.
        if (inst == null || string.IsNullOrEmpty(inst.BrokerSymbol)) return;
        if (Instances.TryGetValue(inst.BrokerSymbol, out var cur) && ReferenceEquals(cur, inst))
            Instances.TryRemove(inst.BrokerSymbol, out _);
    }

    private static void EnsureStarted(int port)
    {
        // The core starts once per process; later calls only log a differing port and keep the
        // running one.
        if (_running)
        {
            if (port > 0 && port != _port)
                FenmeroLog.Info($"Port {port} ignoriert - Kern laeuft schon auf {_port}");
            return;
        }
        // A zero or negative port falls back to 8794.
        _port = port > 0 ? port : 8794;
        _control = new BlockingCollection<string>(ControlCapacity);
        _data = new BlockingCollection<string>(DataCapacity);
        // Holds at most 500 pending order commands; Dispatch uses TryAdd, so a full queue rejects
        // the command instead of blocking the reader thread.
        _orderQueue = new BlockingCollection<Action>(500);
        // Set before the threads start, because WriterLoop exits at once while it is false.
        _running = true;
        new Thread(WriterLoop)    { IsBackground = true, Name = "fenmero-atas-writer" }.Start();
        new Thread(OrderWorkerLoop){ IsBackground = true, Name = "fenmero-atas-orders"}.Start();
        FenmeroLog.Info($"Kern gestartet, Ziel 127.0.0.1:{_port}");
    }

    // ---------------------------------------------------------- Enqueue (thread-safe, instance-agnostic)
    internal static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// ATAS liefert Zeiten je nach API als Local oder Unspecified. Die Suite erwartet
    /// Epoch-ms; ohne klare Definition driftet jede Zeitsäule je nach Zeitzone.
    /// </summary>
    internal static DateTime ToUtc(DateTime t) =>
        t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);

    /// <summary>
    /// Unspecified times are taken as UTC rather than converted. Anything before 1971, such as a
    /// default DateTime, is replaced with the current time, so ts is never zero or negative.
    /// </summary>
    internal static long ToUtcMs(DateTime t)
    {
        var utc = ToUtc(t);
        if (utc < new DateTime(1971, 1, 1, 0, 0, 0, DateTimeKind.Utc)) return NowMs();
        return new DateTimeOffset(utc).ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Invariant culture with up to ten decimals and no trailing zeros, e.g. 4512.2500m gives
    /// "4512.25".
    /// </summary>
    internal static string Num(decimal d) => d.ToString("0.##########", CultureInfo.InvariantCulture);

    /// <summary>
    /// Options without indentation produce one line. Control characters inside strings are escaped,
    /// so a serialized line never contains a raw newline that would break the newline framing.
    /// </summary>
    private static string Line(Dictionary<string, object?> fields) =>
        JsonSerializer.Serialize(fields, JsonOpts);

    /// <summary>
    /// Never blocks the caller. A full control queue pushes the line onto the data queue, and if
    /// that is full too, the line is lost and counted in both _droppedControl and _dropped.
    /// </summary>
    private static void EnqueueControl(string line)
    {
        if (_control == null) return;
        if (!_control.TryAdd(line))
        {
            Interlocked.Increment(ref _droppedControl);
            // A no-wait fallback prevents a full control queue from back-pressuring ATAS callbacks.
            // The control stream is emitted at connect and every reconciliation path can resend it.
            EnqueueData(line);
        }
    }

    /// <summary>
    /// Non-blocking as well. Lines arriving before EnsureStarted are discarded without being
    /// counted.
    /// </summary>
    private static void EnqueueData(string line)
    {
        if (_data == null) return;
        if (!_data.TryAdd(line)) Interlocked.Increment(ref _dropped);
    }

    // ---------------------------------------------------------- Sends (control plane)
    internal static void SendQuote(string symbol, decimal bid, decimal ask, long bidSize, long askSize)
    {
        Interlocked.Increment(ref _quotes);
        EnqueueData(Line(new Dictionary<string, object?>
        {
            ["type"] = "quote", ["symbol"] = symbol,
            ["bid"] = bid, ["ask"] = ask, ["bidSize"] = bidSize, ["askSize"] = askSize,
            ["ts"] = NowMs(),
        }));
    }

    /// <summary>
    /// Unlike quotes, the trade timestamp comes from the caller rather than NowMs.
    /// </summary>
    internal static void SendTrade(string symbol, decimal p, long q, string? side,
                                   decimal bid, decimal ask, long ts)
    {
        Interlocked.Increment(ref _trades);
        EnqueueData(Line(new Dictionary<string, object?>
        {
            ["type"] = "trade", ["symbol"] = symbol,
            ["p"] = p, ["q"] = q, ["side"] = side, ["bid"] = bid, ["ask"] = ask, ["ts"] = ts,
        }));
    }

    internal static void SendDepth(string symbol, List<object[]> bids, List<object[]> asks)
    {
        EnqueueData(Line(new Dictionary<string, object?>
        {
            ["type"] = "depth", ["symbol"] = symbol, ["bids"] = bids, ["asks"] = asks, ["ts"] = NowMs(),
        }));
    }

    /// <summary>
    /// The type is chosen by the caller and data is already a string, so it is serialized as an
    /// escaped JSON string rather than a nested array; tf is omitted when null.
    /// </summary>
    internal static void SendHistBatch(string type, string symbol, string? tf, int n, string data)
    {
        var o = new Dictionary<string, object?> { ["type"] = type, ["symbol"] = symbol };
        if (tf != null) o["tf"] = tf;
        o["n"] = n;
        o["data"] = data;
        EnqueueData(Line(o));
    }

    /// <summary>
    /// reason is added only on failure with a non-empty text; a successful batch carries just
    /// ticks, ok and ts.
    /// </summary>
    internal static void SendHistDone(string symbol, long ticks, bool ok, string reason)
    {
        var o = new Dictionary<string, object?>
        {
            ["type"] = "histdone", ["symbol"] = symbol, ["ticks"] = ticks, ["ok"] = ok,
        };
        if (!ok && !string.IsNullOrEmpty(reason)) o["reason"] = reason;
        o["ts"] = NowMs();
        EnqueueData(Line(o));
    }

    /// <summary>
    /// Positions use the control queue, so they are written ahead of any backlog of market data.
    /// </summary>
    internal static void SendPos(string account, string symbol, long qty, decimal avg, decimal unrealized)
    {
        EnqueueControl(Line(new Dictionary<string, object?>
        {
            ["type"] = "pos", ["account"] = account, ["symbol"] = symbol,
            ["qty"] = qty, ["avg"] = avg, ["unrealized"] = unrealized, ["ts"] = NowMs(),
        }));
    }

    // ---------------------------------------------------------- Order/Routing-Control ATAS -> TS
    internal static void SendRouted(string reference, bool ok, string id, string msg, long count)
    {
        EnqueueControl(Line(new Dictionary<string, object?>
        {
            ["type"] = "routed", ["ref"] = reference ?? "", ["ok"] = ok, ["id"] = id ?? "",
            ["msg"] = msg ?? "", ["count"] = count, ["ts"] = NowMs(),
        }));
    }

    /// <summary>
    /// Status mapping in priority order: forcedState, then Canceled, then the ATAS state. Example:
    /// Done with QuantityToFill 3 and Unfilled 1 maps to "Cancelled" with qty 3 and filled 2, while
    /// Done with Unfilled 0 maps to "Filled". Any other state maps to "Working".
    /// </summary>
    internal static void SendOrder(string account, Order order, string reference,
                                   string symbol, bool snap, string? forcedState = null, string? msg = null)
    {
        string st;
        if (forcedState != null) st = forcedState;
        else if (order.Canceled) st = "Cancelled";
        else if (order.State == OrderStates.Active) st = "Working";
        else if (order.State == OrderStates.Done) st = order.Unfilled <= 0m ? "Filled" : "Cancelled";
        else if (order.State == OrderStates.Failed) st = "Rejected";
        else if (order.State == OrderStates.None) st = "Submitted";
        else st = "Working";

        // Types and time-in-force values outside the listed ones fall back to the lowercased enum
        // name.
        var ot = order.Type == OrderTypes.Market ? "market"
               : order.Type == OrderTypes.Limit ? "limit"
               : order.Type == OrderTypes.Stop ? "stop"
               : order.Type == OrderTypes.StopLimit ? "stoplimit"
               : order.Type.ToString().ToLowerInvariant();
        var tif = order.TimeInForce == TimeInForce.Day ? "day"
                : order.TimeInForce == TimeInForce.GTC ? "gtc"
                : order.TimeInForce == TimeInForce.Ioc ? "ioc"
                : order.TimeInForce == TimeInForce.Fok ? "fok"
                : order.TimeInForce.ToString().ToLowerInvariant();
        var qty = (long)order.QuantityToFill; // ursprüngliche Größe, nicht der Restbetrag
        // Clamped at zero, in case Unfilled is ever reported larger than the original quantity.
        var filled = qty - (long)order.Unfilled;
        if (filled < 0) filled = 0;

        // limit and stop are always sent as raw order values, whatever the order type; the peer
        // has to read them by otype.
        EnqueueControl(Line(new Dictionary<string, object?>
        {
            ["type"] = "order", ["account"] = account, ["id"] = order.Id ?? "",
            ["ref"] = reference ?? "", ["symbol"] = symbol,
            ["action"] = order.Direction == OrderDirections.Sell ? "sell" : "buy",
            ["otype"] = ot, ["qty"] = qty, ["filled"] = filled,
            ["limit"] = order.Price, ["stop"] = order.TriggerPrice,
            ["tif"] = tif, ["state"] = st, ["oco"] = order.OCOGroup ?? "",
            ["msg"] = msg ?? "", ["ts"] = NowMs(), ["oname"] = order.Comment ?? "", ["snap"] = snap,
        }));
    }

    /// <summary>
    /// The timestamp is the execution time converted through ToUtcMs, and a null commission is sent
    /// as 0.
    /// </summary>
    internal static void SendExec(string account, MyTrade t, string symbol)
    {
        EnqueueControl(Line(new Dictionary<string, object?>
        {
            ["type"] = "exec", ["account"] = account, ["id"] = t.Id ?? "",
            ["orderId"] = t.OrderId ?? "", ["symbol"] = symbol,
            ["action"] = t.OrderDirection == OrderDirections.Sell ? "sell" : "buy",
            ["qty"] = (long)t.Volume, ["price"] = t.Price, ["commission"] = t.Commission.GetValueOrDefault(),
            ["ts"] = ToUtcMs(t.Time),
        }));
    }

    internal static void SendOrdersSummary(string account, long count)
    {
        // Abschluss eines Order-Snapshots. Die TS-Seite ersetzt erst nach diesem Marker ihre
        // Auftragsansicht, sonst könnte ein verspäteter Snapshot Orders des aktuellen Zustands
        // entfernen oder uralte wieder einfügen.
        EnqueueControl(Line(new Dictionary<string, object?>
        {
            ["type"] = "orders", ["account"] = account, ["count"] = count, ["complete"] = true,
            ["ts"] = NowMs(),
        }));
    }

    // ---------------------------------------------------------- Status / Accounts / Instruments
    private static List<BrimeRo> MappedInstances() =>
        Instances.Values.Where(i => i.MappedRoot.Length > 0).ToList();

    /// <summary>
    /// Lists only instances with a mapped root, so passive charts are not announced to the peer.
    /// </summary>
    private static string HelloLine() => Line(new Dictionary<string, object?>
    {
        ["type"] = "hello", ["source"] = "atas", ["version"] = Version,
        ["symbols"] = MappedInstances().Select(i => i.BrokerSymbol).ToList(),
        ["ts"] = NowMs(),
    });

    /// <summary>
    /// Built on the data queue, so a status line can itself be dropped when that queue is full.
    /// queue is the data-queue length at build time, and depth is reported as 1 for every symbol.
    /// </summary>
    private static void EnqueueStatus()
    {
        var syms = new List<object?>();
        foreach (var i in MappedInstances())
        {
            syms.Add(new Dictionary<string, object?>
            {
                ["s"] = i.BrokerSymbol,
                ["hist"] = i.HistTickOk ? 1 : 0,
                ["depth"] = 1,
                ["trades"] = Interlocked.Read(ref i.TradeCount),
            });
        }
        EnqueueData(Line(new Dictionary<string, object?>
        {
            ["type"] = "status", ["trades"] = Interlocked.Read(ref _trades),
            ["quotes"] = Interlocked.Read(ref _quotes), ["dropped"] = Interlocked.Read(ref _dropped),
            ["droppedControl"] = Interlocked.Read(ref _droppedControl),
            ["queue"] = _data != null ? _data.Count : 0L,
            ["symbols"] = syms, ["ts"] = NowMs(),
        }));
    }

    /// <summary>
    /// Without force, a second call within 1000 ms is ignored. For example, calls at 10000 and
    /// 10400 send only the first, while a forced call always sends and restarts the one-second
    /// window.
    /// </summary>
    private static void EnqueueAccounts(bool force)
    {
        var now = NowMs();
        // Account-Balance / OpenPnL / ClosedPnL tick'en haeufig; ohne force hoechstens
        // ein accounts-Snapshot pro Sekunde.
        if (!force && now - Interlocked.Read(ref _lastAccountsLineMs) < 1000)
            return;
        Interlocked.Exchange(ref _lastAccountsLineMs, now);

        // Accounts are de-duplicated by AccountID, case-sensitively, so two charts on one account
        // produce one entry, filled from the first instance enumerated.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var accs = new List<object?>();
        foreach (var i in Instances.Values)
        {
            var pf = i.CurrentPortfolio();
            if (pf == null) continue;
            var name = pf.AccountID ?? "";
            if (name.Length == 0 || !seen.Add(name)) continue; // je Konto ein Eintrag, auch wenn zwei Charts es halten
            var provider = i.ProviderName();
            // IsRealAccount wins. Otherwise the lowercased "account|provider" text is searched for
            // demo, sim, test or replay, e.g. an account "DEMO-7" is reported as sim.
            var probe = (name + "|" + provider).ToLowerInvariant();
            var hintSim = probe.Contains("demo") || probe.Contains("sim")
                       || probe.Contains("test") || probe.Contains("replay");
            var sim = pf.IsRealAccount ? false : hintSim;
            // ATAS はプロバイダと未接続で同じ型 Portfolio を返す。フィードが死んでいる口座
            // で発注すると broker_rejected 待ちで固まるため、UI が接続中だけ発注面を出せるよう
            // 状態を持つ（未知なら true＝看板で絞らない）。
            bool connected = true;
            // Compared by enum name. A null connection state leaves connected true, so an unknown
            // state does not hide the account.
            if (pf.ConnectionState is { } cs) connected = cs.ToString() == "Connected";
            // feat, tifs and otypes are the same fixed strings for every account.
            accs.Add(new Dictionary<string, object?>
            {
                ["name"] = name, ["provider"] = provider,
                ["sim"] = sim, ["connected"] = connected,
                ["currency"] = pf.Currency?.ToString() ?? "",
                ["cash"] = pf.Balance, ["realized"] = pf.ClosedPnL,
                ["unrealized"] = pf.OpenPnL, ["buyingPower"] = pf.BalancePower,
                ["feat"] = "OrderChange|CustomOrders",
                ["tifs"] = "Day|Gtc|Ioc|Fok",
                ["otypes"] = "Market|Limit|StopMarket|StopLimit",
            });
        }
        EnqueueControl(Line(new Dictionary<string, object?>
        {
            ["type"] = "accounts", ["ts"] = NowMs(), ["accounts"] = accs,
        }));
    }

    // ---------------------------------------------------------- Writer thread
    // Der EINZIGE Thread, der auf das Socket schreibt. Er liest die Queues und
    // emittiert periodisch status/accounts.
    private static void WriterLoop()
    {
        while (_running)
        {
            try
            {
                if (!_linkUp)
                {
                    // Retries the connect every 3 seconds while the link is down; nothing is
                    // written meanwhile, so the queues keep filling and count drops once full.
                    if (!TryConnect()) { Thread.Sleep(3000); continue; }
                }
                var now = NowMs();
                // The first pass after a connect always enters here, because OnConnected resets
                // _lastStatusMs to 0.
                if (now - _lastStatusMs >= 15000)
                {
                    _lastStatusMs = now;
                    // status und accounts gehoeren zusammen: brokerAdmission darf
                    // "Simulation" nicht gegen ein alt gecachtes "live" auswerten. Den
                    // pos-Snapshot behalten wir hier als defensive Wiederholung.
                    EnqueueStatus();
                    EnqueueAccounts(false);
                    // Each instance snapshot is caught on its own, so one failing chart does not
                    // stop the rest or bring the link down.
                    foreach (var inst in Instances.Values)
                    {
                        try { inst.SnapshotPosition(); } catch (Exception e) { FenmeroLog.Info($"pos-Snapshot: {e.Message}"); }
                    }
                }
                // Priority order: control without waiting, data without waiting, control with a
                // wait of up to 200 ms, then one more non-blocking try on data. The bounded wait
                // keeps an idle loop from spinning and lets the 15-second status check run; line
                // stays null only when every attempt found nothing.
                if (!_control.TryTake(out var line)
                    && !_data.TryTake(out line)
                    && !_control.TryTake(out line, 200))
                    _data.TryTake(out line);
                if (line == null) continue;
                // Throws when the stream is gone or a write exceeds the 5-second timeout; the
                // catch below then drops the link, and this line is lost.
                WriteDirect(line);
            }
            catch (Exception e)
            {
                // Any exception here takes the link down and pauses 3 seconds before the next
                // connect attempt.
                FenmeroLog.Info($"Writer: {e.Message}");
                LinkDown();
                Thread.Sleep(3000);
            }
        }
    }

    private static void WriteDirect(string line)
    {
        var s = _stream;
        if (s == null) throw new InvalidOperationException("no stream");
        // Byte-[]/write + eine Newline, keine StreamWriter-Overloads.
        var bytes = Encoding.UTF8.GetBytes(line + "\n");
        lock (_writeGate) s.Write(bytes, 0, bytes.Length);
    }

    private static bool TryConnect()
    {
        try
        {
            // NoDelay sends each short line at once instead of coalescing it, and SendTimeout
            // turns a stalled peer into an exception.
            var c = new TcpClient { NoDelay = true, SendTimeout = 5000 };
            // Held before connecting, so a failed connect's CloseSocket closes it.
            _client = c;
            c.Connect("127.0.0.1", _port);
            var s = c.GetStream();
            s.WriteTimeout = 5000;
            _stream = s;
            // Der Hello muss die erste Zeile sein, <i>bevor</i> der Reader startet, sonst
            // koennte ein Kommando zuerst kommen und die TS-Seite verwirrt sich.
            WriteDirect(HelloLine());
            // Set after the hello and before OnConnected, so Register on other threads can start
            // enqueueing instrument metadata from here on.
            _linkUp = true;
            OnConnected();
            // Started only after _linkUp is true, because the reader loop exits immediately while
            // it is false.
            new Thread(ReaderLoop) { IsBackground = true, Name = "fenmero-atas-reader" }.Start();
            FenmeroLog.Info($"verbunden mit 127.0.0.1:{_port}");
            return true;
        }
        catch (Exception e)
        {
            FenmeroLog.Info($"Connect: {e.Message}");
            // Clears _client and _stream, so the next attempt starts with fresh objects.
            CloseSocket();
            return false;
        }
    }

    // Nach (Wieder)Verbindung: Instrumente melden, Konten und Positionen als Schnappschuss senden.
    private static void OnConnected()
    {
        // Runs on the writer thread after the hello, so everything enqueued here follows the hello
        // on the wire. Accounts are forced past the one-second throttle, and each instance
        // snapshot is caught separately.
        Interlocked.Increment(ref _connGen);
        foreach (var inst in MappedInstances())
        {
            try { EnqueueControl(Line(inst.InstrumentMeta())); }
            catch (Exception e) { FenmeroLog.Info($"instrument: {e.Message}"); }
        }
        EnqueueAccounts(true);
        foreach (var inst in Instances.Values)
        {
            try { inst.SnapshotPosition(); } catch (Exception e) { FenmeroLog.Info($"pos-Snapshot: {e.Message}"); }
        }
        // Status sofort im naechsten Writer-Durchlauf senden statt erst nach 15 Sekunden.
        _lastStatusMs = 0;
    }

    /// <summary>
    /// Order matters: the generation changes first, then the socket closes, which fails or ends a
    /// blocked Read in the reader, and only then is the link marked down so the writer reconnects.
    /// </summary>
    private static void LinkDown()
    {
        Interlocked.Increment(ref _connGen);
        CloseSocket();
        _linkUp = false;
    }

    private static void CloseSocket()
    {
        // Errors while closing are ignored. The fields are nulled afterwards, so WriteDirect
        // throws "no stream" until the next connect.
        try { _stream?.Dispose(); } catch { }
        try { _client?.Close(); } catch { }
        _stream = null;
        _client = null;
    }

    // ---------------------------------------------------------- Reader thread
    private static void ReaderLoop()
    {
        // Captures the stream of its own connection. The loop ends as soon as a reconnect replaces
        // _stream, even while this stream still works.
        var s = _stream;
        if (s == null) return;
        var decoder = Encoding.UTF8.GetDecoder(); // STATEFUL decoder: keeps partial multi-byte chars across reads
        var bytes = new byte[8192];
        var chars = new char[8192];
        var acc = new StringBuilder();
        try
        {
            while (_running && _linkUp && ReferenceEquals(s, _stream))
            {
                // Blocks until data arrives; 0 means the peer closed the connection.
                int n = s.Read(bytes, 0, bytes.Length);
                if (n <= 0) break;
                int nc = decoder.GetChars(bytes, 0, n, chars, 0);
                for (int i = 0; i < nc; i++)
                {
                    char ch = chars[i];
                    // A lone CR is dropped so CRLF endings work, and empty lines are skipped. A
                    // line longer than 65536 characters is cut: its start is discarded and the
                    // remainder is dispatched as its own line, which Dispatch logs if it does not
                    // parse.
                    if (ch == '\n')
                    {
                        string line = acc.ToString();
                        acc.Clear();
                        if (line.Length > 0) Dispatch(line);
                    }
                    else if (ch == '\r') { /* skip */ }
                    else { acc.Append(ch); if (acc.Length > 65536) acc.Clear(); }
                }
            }
        }
        catch (Exception e) { FenmeroLog.Info($"Reader: {e.Message}"); }
        // ReferenceEquals-Schutz: ein spaet endender Reader darf NIE eine bereits
        // neu aufgebaute Verbindung abbauen.
        if (ReferenceEquals(s, _stream)) LinkDown();
    }

    // ---------------------------------------------------------- JSON helpers
    private static string GetStr(JsonElement e, string name, string def = "")
    {
        // Numbers come back as their raw JSON text, e.g. {"ref":42} gives "42". Missing keys,
        // other kinds and non-object input give def.
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v))
        {
            if (v.ValueKind == JsonValueKind.String) return v.GetString() ?? def;
            if (v.ValueKind == JsonValueKind.Number) return v.GetRawText();
        }
        return def;
    }
    /// <summary>
    /// Accepts JSON numbers or numeric strings parsed with the invariant culture, e.g.
    /// "levels":"20" gives 20; anything unparsable gives def.
    /// </summary>
    private static decimal GetNum(JsonElement e, string name, decimal def = 0)
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v))
        {
            if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)) return d;
            if (v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(),
                NumberStyles.Any, CultureInfo.InvariantCulture, out var ds)) return ds;
        }
        return def;
    }
    /// <summary>
    /// Items that are not strings are skipped, and a missing or non-array property gives an empty
    /// list.
    /// </summary>
    private static List<string> GetStrList(JsonElement e, string name)
    {
        var list = new List<string>();
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.Array)
            foreach (var item in v.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String) list.Add(item.GetString() ?? "");
        return list;
    }

    /// <summary>
    /// The relaxed encoder leaves non-ASCII and HTML-sensitive characters unescaped; quotes,
    /// backslashes and control characters are still escaped.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Runs on the reader thread. Parse or handler errors are logged and end only this line, not
    /// the connection.
    /// </summary>
    private static void Dispatch(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            var cmd = GetStr(root, "cmd");
            if (cmd.Length == 0) return;
            switch (cmd)
            {
                case "ping":
                    // The pong goes through the data queue, so its delay reflects any data
                    // backlog.
                    EnqueueData(Line(new Dictionary<string, object?>
                    { ["type"] = "pong", ["ts"] = NowMs() }));
                    return;
                case "depth":
                    // The value is truncated to int and clamped, e.g. 55 becomes 40, 0 becomes 1,
                    // and a missing value gives 15.
                    var lv = (int)GetNum(root, "levels", 15);
                    DepthLevels = Math.Max(1, Math.Min(40, lv));
                    FenmeroLog.Info($"depth levels = {DepthLevels}");
                    return;
                case "subscribe":
                    // Only logs symbols with no mapped chart; no subscription state is kept.
                    foreach (var s in GetStrList(root, "symbols"))
                        if (FindInstance(s) == null)
                            FenmeroLog.Info($"subscribe: '{s}' hat keinen Chart - nicht lieferbar");
                    return;
                case "history":
                {
                    var sym = GetStr(root, "symbol");
                    var inst = FindInstance(sym);
                    // Day counts are clamped to 1..30 with a default of 3, and force is any value
                    // of 1 or more.
                    var barDays = Math.Max(1, Math.Min(30, (int)GetNum(root, "barDays", 3)));
                    var tickDays = Math.Max(1, Math.Min(30, (int)GetNum(root, "tickDays", 3)));
                    var force = GetNum(root, "force", 0) >= 1;
                    if (inst == null)
                    {
                        // Ohne Chart kein Historien-Datenlieferant - und das melden, statt
                        // stumm gar nichts zu senden.
                        FenmeroLog.Info($"history: '{sym}' hat keinen Chart");
                        // An unknown symbol is answered with a failed histdone, ticks 0 and reason
                        // "error", so the peer is not left waiting.
                        SendHistDone(sym, 0, false, "error");
                        return;
                    }
                    inst.QueueHistory(barDays, tickDays, force);
                    return;
                }
            }
            // The closure captures the raw line rather than root, because the JsonDocument is
            // disposed when Dispatch returns; HandleOrderCommand parses it again. A single
            // consumer keeps the FIFO order. A full queue is answered with a failed routed reply,
            // except for accounts.
            if (OrderVerbs.Contains(cmd))
            {
                // Auftragskommandos laufen auf einem eigenen Worker-Thread, damit der
                // Reader-Loop nie blockiert; die Reihenfolge bleibt dabei erhalten.
                if (!_orderQueue.TryAdd(() => HandleOrderCommand(line)))
                {
                    // Ein verworfenes `accounts` erzeugt keine Ablehnung beim Trader.
                    if (cmd != "accounts")
                        SendRouted(GetStr(root, "ref"), false, "", "addon order queue full, command dropped", 0);
                }
                return;
            }
            // Unknown commands are only logged; the peer gets no reply.
            FenmeroLog.Info($"unknown command: {cmd}");
        }
        catch (Exception e) { FenmeroLog.Info($"Dispatch: {e.Message}"); }
    }

    private static void OrderWorkerLoop()
    {
        // GetConsumingEnumerable blocks while the queue is empty. Commands run one at a time, and
        // an exception is logged without stopping the loop.
        foreach (var work in _orderQueue.GetConsumingEnumerable())
        {
            try { work(); } catch (Exception e) { FenmeroLog.Info($"OrderWorker: {e.Message}"); }
        }
    }

    /// <summary>Nach dem vollstaendigen Instrumentennamen adressieren - das ist der Instanzschluessel.</summary>
    private static BrimeRo? FindInstance(string key)
    {
        // An exact key match returns the instance only if it is mapped; a passive exact match
        // returns null without trying the root fallback. Otherwise the first mapped instance whose
        // root equals the key wins.
        if (string.IsNullOrEmpty(key)) return null;
        if (Instances.TryGetValue(key, out var inst))
            return inst.MappedRoot.Length > 0 ? inst : null;
        // Fallback: ein von uns gesendeter Rootname statt des Charts.
        foreach (var i in Instances.Values)
            if (i.MappedRoot.Length > 0 && string.Equals(i.MappedRoot, key, StringComparison.OrdinalIgnoreCase)) return i;
        return null;
    }

    /// <summary>
    /// Account names are compared case-sensitively, and passive instances are included, so they can
    /// still be reached by cancel, flatten and snapshot commands.
    /// </summary>
    private static List<BrimeRo> InstancesForAccount(string account) =>
        Instances.Values.Where(i => string.Equals(i.AccountName(), account, StringComparison.Ordinal)).ToList();

    private static void HandleOrderCommand(string line)
    {
        // Declared outside the try so the catch can still address its reply; both stay empty if
        // parsing fails.
        string cmd = "", reference = "";
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            cmd = GetStr(root, "cmd");
            reference = GetStr(root, "ref");
            var account = GetStr(root, "account");
            var symbol = GetStr(root, "symbol");

            switch (cmd)
            {
                case "accounts":
                    // Suite-Mode "accounts" - einmaliger Handshake beim Protokollstart. Darf nie
                    // eine "unknown account"-Ablehnung erzeugen, weder im Log noch beim Trader.
                    EnqueueAccounts(true);
                    // An exception from one position snapshot ends the loop and is only logged,
                    // because accounts never gets a routed reply.
                    foreach (var i in Instances.Values) i.SnapshotPosition();
                    break;
                case "order":
                {
                    // Order routing needs a mapped chart for the symbol. qty is rounded half to
                    // even (2.5 gives 2, 3.5 gives 4), text fields are lowercased, and a missing
                    // limit or stop is passed as 0.
                    var instSym = FindInstance(symbol);
                    if (instSym == null) { SendRouted(reference, false, "", $"unknown symbol: {symbol}", 0); break; }
                    instSym.SubmitOrder(reference, account, GetStr(root, "action").ToLowerInvariant(),
                        GetStr(root, "otype").ToLowerInvariant(), (long)Math.Round(GetNum(root, "qty")),
                        GetNum(root, "limit"), GetNum(root, "stop"), GetStr(root, "tif").ToLowerInvariant(),
                        GetStr(root, "label"));
                    break;
                }
                case "cancel":
                case "change":
                {
                    // The first instance of the account that knows the id handles it; its quantity
                    // is rounded the same way as for new orders.
                    var key = GetStr(root, "id");
                    var cands = InstancesForAccount(account);
                    if (cands.Count == 0) { SendRouted(reference, false, "", $"unknown account: {account}", 0); break; }
                    // Die Instanz suchen, die diese Order kennt.
                    var inst = cands.FirstOrDefault(i => i.FindOrder(key) != null);
                    if (inst == null) { SendRouted(reference, false, "", $"order not found: {key}", 0); break; }
                    if (cmd == "cancel") inst.CancelOrderCmd(reference, account, key);
                    else inst.ChangeOrderCmd(reference, account, key, GetNum(root, "limit"),
                        GetNum(root, "stop"), (long)Math.Round(GetNum(root, "qty")));
                    break;
                }
                case "flatten":
                {
                    // The optional symbol filter matches the broker symbol or the root. A filter
                    // that matches nothing still replies ok with flattened=0.
                    var cands = InstancesForAccount(account);
                    if (cands.Count == 0) { SendRouted(reference, false, "", $"unknown account: {account}", 0); break; }
                    if (symbol.Length > 0) cands = cands.Where(i =>
                        string.Equals(i.BrokerSymbol, symbol, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(i.MappedRoot, symbol, StringComparison.OrdinalIgnoreCase)).ToList();
                    var flat = cands.Sum(i => i.FlattenOne());
                    // Nur Maerkte mit einem offenen ATAS-Chart sind erreichbar - genau das
                    // sagt die Antwort.
                    var fmsg = $"flattened={flat}" + (symbol.Length == 0
                        ? "; only markets with an open ATAS chart are reachable" : "");
                    SendRouted(reference, true, "", fmsg, flat);
                    break;
                }
                case "cancelall":
                {
                    // Same account and symbol filtering as flatten; the reply count is the sum
                    // returned by CancelAllOne.
                    var cands = InstancesForAccount(account);
                    if (cands.Count == 0) { SendRouted(reference, false, "", $"unknown account: {account}", 0); break; }
                    if (symbol.Length > 0) cands = cands.Where(i =>
                        string.Equals(i.BrokerSymbol, symbol, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(i.MappedRoot, symbol, StringComparison.OrdinalIgnoreCase)).ToList();
                    var n = cands.Sum(i => i.CancelAllOne());
                    SendRouted(reference, true, "", $"cancelled={n}", n);
                    break;
                }
                case "orders":
                {
                    // Suite-Mode "orders" - Snapshot offener Auftraege des Kontos.
                    var cands = InstancesForAccount(account);
                    if (cands.Count == 0) { SendRouted(reference, false, "", $"unknown account: {account}", 0); break; }
                    // The per-instance snapshots come first, then the completion marker, then the
                    // routed acknowledgement carrying the same total.
                    var n = cands.Sum(i => i.SnapshotOrders());
                    SendOrdersSummary(account, n);
                    SendRouted(reference, true, "", $"orders={n}", n);
                    break;
                }
                default:
                    // Any verb that reaches the worker but has no case above is answered with a
                    // failed routed reply.
                    SendRouted(reference, false, "", $"unknown order command: {cmd}", 0);
                    break;
            }
        }
        catch (Exception e)
        {
            // Accounts stays silent toward the peer here too; every other failure is reported with
            // whatever ref was read before the error.
            if (cmd != "accounts") SendRouted(reference, false, "", $"addon error: {e.Message}", 0);
            FenmeroLog.Info($"HandleOrderCommand({cmd}): {e.Message}");
        }
    }

    /// <summary>
    /// Matched case-sensitively, so "Order" is not routed to the worker and ends up as an unknown
    /// command in the log.
    /// </summary>
    private static readonly HashSet<string> OrderVerbs = new(StringComparer.Ordinal)
    {
        "accounts", "order", "cancel", "change", "flatten", "cancelall", "bracket", "cancelgroup", "orders"
    };
}
