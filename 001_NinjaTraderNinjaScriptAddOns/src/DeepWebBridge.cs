#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Code;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    // Bridge add-on for NinjaTrader 8.
    //
    // It is a plain add-on, not an indicator, so it does not show up in
    // the chart indicator list.
    //
    // It streams live trades, Level 1 quotes and market depth for the five
    // futures front months to the JavaScript app on 127.0.0.1:8790 and
    // serves recent history back over the same socket on subscribe and
    // whenever the app asks for it again. While connected it also polls for
    // new accounts (Sim101, PlaybackXXX, every brokerage connection),
    // forwards account, position, order and execution updates, and routes
    // orders and flattens the client sends down. Protocol: one JSON object
    // per line.
    public class DeepWebBridge : AddOnBase
    {
        /// <summary>
        /// Loopback address only. Connect dials this host and port, and WriterLoop redials it with
        /// a growing backoff whenever the socket is gone.
        /// </summary>
        private const string Host = "127.0.0.1";
        private const int Port = 8790;
        /// <summary>
        /// Sent as the version field of the hello frame and written to the start log line, so the
        /// client and the log show which bridge it is talking to.
        /// </summary>
        private const string Version = "1.12";
        /// <summary>
        /// Separator placed between enum names in the feat, tifs and otypes fields of each account
        /// entry, for example "Market|Limit".
        /// </summary>
        private const char CAP_SEP = '|';
        /// <summary>
        /// Per-symbol quote rate limit. A bid or ask change inside this window updates the cached
        /// values but sends nothing; the first change after the window sends the latest cached bid,
        /// ask and sizes together.
        /// </summary>
        private const int QuoteThrottleMs = 100;
        /// <summary>
        /// Per-symbol depth rate limit. Every depth event still updates the book under bookLock, so
        /// the next frame that does go out shows the full current book.
        /// </summary>
        private const int DepthThrottleMs = 150;
        /// <summary>
        /// Starting number of levels per side in depth frames; the client's depth command can set
        /// it anywhere from 1 to 40.
        /// </summary>
        private const int DefaultDepthLevels = 15;
        /// <summary>
        /// Starting value of serverHistDays and the default barDays of a history command when the
        /// client leaves it out.
        /// </summary>
        private const int HistBarDays = 3;
        private const int HistTickDays = 3;
        /// <summary>
        /// Starting cap on prints sent by one tick backfill. The history command's maxTicks can
        /// move it within 50,000 to MaxHistTicksCeiling; when NinjaTrader returns more, the oldest
        /// are skipped.
        /// </summary>
        private const int MaxHistTicks = 4000000;
        private const int MaxHistTicksCeiling = 10000000;
        /// <summary>
        /// Prints per histticks frame. For example 12,345 prints go out as two frames of 5,000 and
        /// one of 2,345.
        /// </summary>
        private const int TickBatch = 5000;
        /// <summary>
        /// Bars per histbars or histdaily frame; a 3-day minute request of about 4,300 bars goes
        /// out as two frames of 2,000 and one of about 300.
        /// </summary>
        private const int BarBatch = 2000;
        /// <summary>
        /// Capacity of the data queue. Enqueue never waits: once this many frames are waiting, new
        /// ones are counted in dropped and discarded.
        /// </summary>
        private const int QueueCapacity = 400000;
        /// <summary>
        /// MaybeSendStatus builds a status frame and log line at most once in this many seconds.
        /// </summary>
        private const int StatusEverySec = 15;
        /// <summary>
        /// Pause between contract resolve attempts, used by both ResolveRoots and
        /// ServerContractLoop.
        /// </summary>
        private const int SubRetryMs = 10 * 1000;
        /// <summary>
        /// Attempt limit for both resolver loops; at SubRetryMs apart, 60 attempts come to about
        /// ten minutes before they give up.
        /// </summary>
        private const int SubMaxAttempts = 60;
        /// <summary>
        /// Delay before a failed BarsRequest is retried, and also the ceiling of the writer's
        /// reconnect backoff.
        /// </summary>
        private const int HistRetryMs = 15 * 1000;
        private const int HistMaxAttempts = 3;         // a first request plus two retries
        private const int HistStallMs = 120 * 1000;    // a BarsRequest still silent after this is dead
        /// <summary>
        /// Dedupe window passed by the history command: a repeat for the same symbol and day counts
        /// within 60 seconds of delivery on the current connection is ignored unless forced.
        /// </summary>
        private const int HistDedupeMs = 60 * 1000;
        private const int AccountsThrottleMs = 1000;   // at most one accounts frame per second
        private const int AccountRescanSec = 15;       // periodic check for newly appeared sim accounts
        private const int MaxOrderQty = 5000;          // add-on side contract cap
        /// <summary>
        /// Upper bound on orders held in the tracking maps; RegisterOrder forgets the oldest
        /// registered order once this is exceeded.
        /// </summary>
        private const int MaxTrackedOrders = 2000;
        private const int CmdQueueCapacity = 2000;     // order command backlog
        private const int HistQueueCapacity = 200;     // history requests waiting their turn
        private const int ControlCapacity = 20000;     // order/position receipts that must not be dropped
        private const string PosSep = "\u0001";        // account\u0001instrument map keys

        /// <summary>
        /// Built-in roots resolved to their front month at startup, unless a subscribe command from
        /// the client takes over first.
        /// </summary>
        private static readonly string[] Roots = new string[] { "NQ", "ES", "GC", "6E", "CL" };

        // What the app asked us to subscribe (via a subscribe command). When
        // a server list is present it replaces the built-in root list.
        private readonly List<string> serverContracts = new List<string>();

        // The still-unresolved part of the server list plus its resolved
        // full names (root -> contract), so the retry knows which bare roots
        // are still pending and which names are already taken.
        private readonly List<string> serverWanted = new List<string>();
        private readonly Dictionary<string, string> serverResolved = new Dictionary<string, string>();
        /// <summary>
        /// Bumped by every SetServerContracts; ApplyServerContracts and ServerContractLoop compare
        /// it before and after their work to notice that a newer list arrived in the meantime.
        /// </summary>
        private int serverListVersion;

        // History window the app asked for with its subscribe command.
        private volatile int serverHistDays = HistBarDays;

        // Accounts as NinjaTrader reports them. Keyed by Account.Name; the
        // dictionary only ever changes under acctLock and is never mutated
        // in place, so readers can work from a consistent snapshot.
        private Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        /// <summary>
        /// When set, the next writer pass re-enumerates Account.All without waiting for
        /// AccountRescanSec. It starts true so the first writer pass scans at once.
        /// </summary>
        private volatile bool accountsRescan = true;
        /// <summary>
        /// Marks that the accounts frame may be out of date; MaybeSendAccounts and the accounts
        /// command clear it after sending.
        /// </summary>
        private volatile bool accountsDirty;
        /// <summary>
        /// Written under acctLock by SendAccounts and read under it by MaybeSendAccounts to enforce
        /// AccountsThrottleMs.
        /// </summary>
        private DateTime lastAccountsSent = DateTime.MinValue;
        /// <summary>
        /// Time of the last rescan; only MaybeRescanAccounts on the writer thread reads or writes
        /// it.
        /// </summary>
        private DateTime lastRescan = DateTime.MinValue;

        // Account/instrument keys of the positions last reported to the client.
        private readonly Dictionary<string, bool> posSeen = new Dictionary<string, bool>();

        // Order tracking: the client's ref maps to NinjaTrader's OrderId so
        // later cancel/change commands can find the Order object again.
        //   ntIdToId - reverse index, latest NinjaTrader order id -> numeric id
        //   ntIdById - current NinjaTrader order id per numeric id (may lag)
        // Guarded by orderLock; never mutate outside it.
        private readonly Dictionary<string, long> refToId = new Dictionary<string, long>();
        private readonly Dictionary<long, string> idToRef = new Dictionary<long, string>();
        /// <summary>
        /// Order objects keyed by NinjaTrader's numeric Order.Id; FindOrder resolves both the
        /// client ref and the NinjaTrader order id string to this key.
        /// </summary>
        private readonly Dictionary<long, Order> orderById = new Dictionary<long, Order>();
        private readonly Dictionary<string, long> ntIdToId = new Dictionary<string, long>();
        private readonly Dictionary<long, string> ntIdById = new Dictionary<long, string>();
        /// <summary>
        /// Registration order of the ids in orderById, oldest first; RegisterOrder evicts from the
        /// front when it grows past MaxTrackedOrders.
        /// </summary>
        private readonly List<long> orderAges = new List<long>();

        // Inbound order command queue. The socket reader never waits here;
        // one dedicated worker takes these strictly in order.
        private readonly BlockingCollection<string> commands =
            new BlockingCollection<string>(new ConcurrentQueue<string>(), CmdQueueCapacity);
        /// <summary>
        /// Current order worker thread; EnsureOrderWorker replaces it when it has died.
        /// </summary>
        private Thread orderWorker;

        // Historical backfill job queue, drained on its own thread by
        // HistoryWorkerLoop() so a NinjaTrader history load never waits
        // behind order handling. HistJob is a value type on purpose - the
        // request queue must never hold a NinjaTrader object.
        private readonly BlockingCollection<HistJob> histCommands =
            new BlockingCollection<HistJob>(new ConcurrentQueue<HistJob>(), HistQueueCapacity);
        private Thread histWorker;

        // The account and connection status events are static, so they are
        // hooked exactly once.
        private int staticHooked;

        /// <summary>
        /// Single thread that owns the socket writes and the periodic chores.
        /// </summary>
        private Thread writer;
        /// <summary>
        /// Reader thread of the current connection; a new one is started by every successful
        /// Connect.
        /// </summary>
        private Thread reader;
        /// <summary>
        /// Runs ResolveRoots once at start.
        /// </summary>
        private Thread subscriber;
        /// <summary>
        /// Master switch. Start sets it before any thread starts, Stop clears it first, and every
        /// loop and retry checks it before doing more work.
        /// </summary>
        private volatile bool running;
        /// <summary>
        /// True from the moment the hello frame is written until LinkDown; it gates the accounts,
        /// position and status frames.
        /// </summary>
        private volatile bool linkUp;
        /// <summary>
        /// Set once a server contract list has at least one entry subscribed; ResolveRoots stops at
        /// its next check.
        /// </summary>
        private volatile bool serverPicksContracts;
        /// <summary>
        /// Guards ServerContractLoop so at most one copy runs; it is checked and set under subLock
        /// in EnsureServerContractRetry.
        /// </summary>
        private volatile bool serverRetryRunning;
        /// <summary>
        /// Levels per side in depth frames, written by the depth command and read once per
        /// SendDepth.
        /// </summary>
        private volatile int depthLevels = DefaultDepthLevels;
        /// <summary>
        /// Applies to every symbol's tick backfill, not just the one named in the history command
        /// that changed it.
        /// </summary>
        private volatile int histMaxTicks = MaxHistTicks;     // may be raised up to 10M by the app's maxTicks
        /// <summary>
        /// Incremented under statLock by every successful Connect; history delivery is tagged with
        /// it so that a new connection does not count history sent on an older one.
        /// </summary>
        private int connGen;
        private int downCount;           // times the link has gone down
        private DateTime lastStatus = DateTime.MinValue;
        /// <summary>
        /// Volatile because the writer swaps it on connect and close while the reader and
        /// CloseSocket read it from other threads.
        /// </summary>
        private volatile TcpClient client;
        /// <summary>
        /// Current network stream. ReaderLoop compares its own stream to this field to tell whether
        /// it still belongs to the live connection.
        /// </summary>
        private volatile NetworkStream stream;
        /// <summary>
        /// Data queue for market data, history and status frames; full means drop.
        /// </summary>
        private readonly BlockingCollection<string> queue =
            new BlockingCollection<string>(new ConcurrentQueue<string>(), QueueCapacity);
        /// <summary>
        /// Control queue for routing receipts and account, position, order and execution frames;
        /// when it is full EnqueueControl falls back to the data queue.
        /// </summary>
        private readonly BlockingCollection<string> control =
            new BlockingCollection<string>(new ConcurrentQueue<string>(), ControlCapacity);
        /// <summary>
        /// Frames discarded because the data queue was full, reported in status frames and logs.
        /// </summary>
        private long dropped;
        /// <summary>
        /// Control frames that found the control queue full and were moved to the data queue.
        /// </summary>
        private long droppedControl;

        // Level 2 books, one per instrument.
        private readonly Dictionary<string, Instrument> subscribed = new Dictionary<string, Instrument>();
        /// <summary>
        /// Bid side of each book, price to size, stored in ascending price order, so the best bid
        /// is the last key and SendDepth walks it from the end.
        /// </summary>
        private readonly Dictionary<string, SortedDictionary<double, long>> bidBook =
            new Dictionary<string, SortedDictionary<double, long>>();
        /// <summary>
        /// Ask side of each book in ascending order, so the best ask is the first key.
        /// </summary>
        private readonly Dictionary<string, SortedDictionary<double, long>> askBook =
            new Dictionary<string, SortedDictionary<double, long>>();
        /// <summary>
        /// Latest bid, ask and their sizes per symbol, guarded by quoteLock; trades read bid and
        /// ask from here to classify the aggressor side.
        /// </summary>
        private readonly Dictionary<string, double> lastBid = new Dictionary<string, double>();
        private readonly Dictionary<string, double> lastAsk = new Dictionary<string, double>();
        private readonly Dictionary<string, long> lastBidSize = new Dictionary<string, long>();
        private readonly Dictionary<string, long> lastAskSize = new Dictionary<string, long>();
        /// <summary>
        /// Time the last quote frame was sent per symbol, used for the QuoteThrottleMs check.
        /// </summary>
        private readonly Dictionary<string, DateTime> lastQuoteSent = new Dictionary<string, DateTime>();
        /// <summary>
        /// Time the last depth frame was sent per symbol, guarded by bookLock.
        /// </summary>
        private readonly Dictionary<string, DateTime> lastDepthSent = new Dictionary<string, DateTime>();
        /// <summary>
        /// NinjaTrader event times of the latest quote and depth change, used as the ts of those
        /// frames.
        /// </summary>
        private readonly Dictionary<string, DateTime> lastQuoteTime = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, DateTime> lastDepthTime = new Dictionary<string, DateTime>();
        /// <summary>
        /// Whether the last tick backfill for a symbol completed, shown as hist in status frames.
        /// </summary>
        private readonly Dictionary<string, bool> histDone = new Dictionary<string, bool>();
        /// <summary>
        /// Day counts of the last accepted history request, packed as barDays * 1000 + tickDays.
        /// </summary>
        private readonly Dictionary<string, long> histLastDays = new Dictionary<string, long>();
        /// <summary>
        /// Environment.TickCount when the current backfill chain started; an entry present means a
        /// chain is still open.
        /// </summary>
        private readonly Dictionary<string, int> backfilling = new Dictionary<string, int>();
        /// <summary>
        /// Connection generation under which a symbol's history counts as delivered.
        /// </summary>
        private readonly Dictionary<string, int> histGen = new Dictionary<string, int>();
        /// <summary>
        /// Epoch milliseconds when delivery was stamped, used by HistoryServed for the dedupe
        /// window.
        /// </summary>
        private readonly Dictionary<string, long> histAt = new Dictionary<string, long>();
        /// <summary>
        /// downCount at the start of the chain, compared at the end to see whether the link dropped
        /// in between.
        /// </summary>
        private readonly Dictionary<string, int> histStartDown = new Dictionary<string, int>();

        // BarsRequests asked of NinjaTrader that have not come back yet, per
        // instrument; the stall sweep drops them when they never come back.
        private readonly Dictionary<string, List<BarsRequest>> histRequests =
            new Dictionary<string, List<BarsRequest>>();
        /// <summary>
        /// Whether the depth handler could be attached for a symbol; an absent entry is treated as
        /// available.
        /// </summary>
        private readonly Dictionary<string, bool> depthOk = new Dictionary<string, bool>();
        /// <summary>
        /// Live trades seen per symbol since its first subscription, reported in status frames.
        /// </summary>
        private readonly Dictionary<string, long> tradesBySymbol = new Dictionary<string, long>();
        /// <summary>
        /// Guards bidBook, askBook, lastDepthTime and lastDepthSent.
        /// </summary>
        private readonly object bookLock = new object();
        /// <summary>
        /// Guards subscribed, the server contract lists, serverListVersion and serverRetryRunning.
        /// </summary>
        private readonly object subLock = new object();
        /// <summary>
        /// Guards the last quote caches and lastQuoteSent.
        /// </summary>
        private readonly object quoteLock = new object();
        /// <summary>
        /// Guards the history and status dictionaries, histRequests, lastStatus, and the linkUp,
        /// downCount and connGen transitions.
        /// </summary>
        private readonly object statLock = new object();
        /// <summary>
        /// Guards the accounts reference swap and lastAccountsSent.
        /// </summary>
        private readonly object acctLock = new object();
        /// <summary>
        /// Guards every order tracking map.
        /// </summary>
        private readonly object orderLock = new object();
        /// <summary>
        /// Totals since start, updated with Interlocked from NinjaTrader callbacks and read with
        /// Interlocked.Read for status.
        /// </summary>
        private long tradesSeen;
        private long quotesSeen;

        /// <summary>
        /// One queued backfill request: bar and tick day counts, the dedupe window and whether
        /// dedupe is skipped.
        /// </summary>
        private struct HistJob
        {
            public string Symbol;
            public int BarDays;
            public int TickDays;
            public int DedupeMs;
            public bool Force;
        }

        /// <summary>
        /// One non-flat position captured while the account's position collection is locked,
        /// emitted after the lock is released.
        /// </summary>
        private struct PosRow
        {
            public string Account;
            public string Symbol;
            public int Qty;
            public double Avg;
            public double Unrealized;
        }

        /// <summary>
        /// NinjaTrader lifecycle entry point: SetDefaults gives the add-on its name, Active starts
        /// the bridge and Terminated stops it. Failures are only logged, so the lifecycle itself
        /// goes on.
        /// </summary>
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name = "DeepWebBridge";
            }
            else if (State == State.Active)
            {
                try
                {
                    Start();
                }
                catch (Exception ex)
                {
                    Log("start failed: " + ex.Message);
                }
            }
            else if (State == State.Terminated)
            {
                try
                {
                    Stop();
                }
                catch (Exception ex)
                {
                    Log("stop failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Does nothing if already running. running is set first because EnsureOrderWorker and
        /// EnsureHistoryWorker refuse to start threads while it is false.
        /// </summary>
        private void Start()
        {
            if (running)
            {
                return;
            }
            running = true;

            HookAccountEvents();
            EnsureOrderWorker();
            EnsureHistoryWorker();
            // The writer thread also performs the first connect, so nothing is sent before it
            // starts looping.
            writer = new Thread(WriterLoop) { IsBackground = true, Name = "DeepWebBridgeWriter" };
            writer.Start();
            // Contract resolving runs on its own thread because it can sleep and retry for
            // minutes.
            subscriber = new Thread(SubscriptionLoop) { IsBackground = true, Name = "DeepWebBridgeSubscriber" };
            subscriber.Start();
            Log("bridge starting, version " + Version + ", target " + Host + ":" + Port);
        }

        /// <summary>
        /// Only the caller that moves staticHooked from 0 to 1 adds the handlers. On failure the
        /// flag is reset so the next MaybeRescanAccounts pass tries again.
        /// </summary>
        private void HookAccountEvents()
        {
            if (Interlocked.CompareExchange(ref staticHooked, 1, 0) != 0)
            {
                return;
            }
            try
            {
                Account.AccountStatusUpdate += OnAccountStatus;
                Connection.ConnectionStatusUpdate += OnConnectionStatus;
            }
            catch (Exception ex)
            {
                Interlocked.Exchange(ref staticHooked, 0);
                Log("account events not hooked: " + ex.Message);
            }
        }

        /// <summary>
        /// Only the caller that moves staticHooked from 1 to 0 removes the handlers; each removal
        /// has its own try so one failure does not leave the other handler attached.
        /// </summary>
        private void UnhookAccountEvents()
        {
            if (Interlocked.CompareExchange(ref staticHooked, 0, 1) != 1)
            {
                return;
            }
            try
            {
                Account.AccountStatusUpdate -= OnAccountStatus;
            }
            catch (Exception ex)
            {
                Log("account status unhook failed: " + ex.Message);
            }
            try
            {
                Connection.ConnectionStatusUpdate -= OnConnectionStatus;
            }
            catch (Exception ex)
            {
                Log("connection status unhook failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Called at Start and on every writer pass, so an order worker that died from an unhandled
        /// error is replaced within about half a second.
        /// </summary>
        private void EnsureOrderWorker()
        {
            if (!running)
            {
                return;
            }
            // Reads the field once so the alive check and the "was dead" log refer to the same
            // thread object.
            Thread worker = orderWorker;
            if (worker != null && worker.IsAlive)
            {
                return;
            }
            // After Stop calls CompleteAdding no new worker is started, since it could never take
            // anything.
            if (commands.IsAddingCompleted)
            {
                return; // shutting down for good
            }
            try
            {
                Thread fresh = new Thread(OrderWorkerLoop) { IsBackground = true, Name = "DeepWebBridgeOrders" };
                orderWorker = fresh;
                fresh.Start();
                if (worker != null)
                {
                    Log("order worker was dead, restarted");
                }
            }
            catch (Exception ex)
            {
                Log("order worker could not be started: " + ex.Message);
            }
        }

        /// <summary>
        /// Same watchdog as EnsureOrderWorker, for the history worker.
        /// </summary>
        private void EnsureHistoryWorker()
        {
            if (!running)
            {
                return;
            }
            Thread worker = histWorker;
            if (worker != null && worker.IsAlive)
            {
                return;
            }
            if (histCommands.IsAddingCompleted)
            {
                return;
            }
            try
            {
                Thread fresh = new Thread(HistoryWorkerLoop) { IsBackground = true, Name = "DeepWebBridgeHistory" };
                histWorker = fresh;
                fresh.Start();
                if (worker != null)
                {
                    Log("history worker was dead, restarted");
                }
            }
            catch (Exception ex)
            {
                Log("history worker could not be started: " + ex.Message);
            }
        }

        /// <summary>
        /// Shutdown order matters: running goes false first so loops and callbacks stop queueing,
        /// the queues are completed to wake blocked consumers, threads are joined, and only then
        /// are requests, account hooks and market data handlers removed and the socket closed.
        /// </summary>
        private void Stop()
        {
            running = false;
            LinkDown();
            UnhookAccountEvents();

            // Wake every blocking consumer so the threads below can see
            // running == false instead of sitting out a poll.
            try { queue.CompleteAdding(); } catch (Exception) { }
            try { control.CompleteAdding(); } catch (Exception) { }
            try { commands.CompleteAdding(); } catch (Exception) { }
            try { histCommands.CompleteAdding(); } catch (Exception) { }

            // Each join waits at most 1.5 s; the threads are background threads, so one that is
            // still busy does not keep the process alive.
            JoinThread(subscriber);
            JoinThread(orderWorker);
            JoinThread(histWorker);
            JoinThread(writer);

            PurgeRequests();   // no NinjaTrader callbacks should fire into a dead add-on
            DetachAllAccounts();
            // Market data and depth handlers come off under subLock, so a concurrent
            // SubscribeSymbol either finishes before this or sees running false and adds nothing.
            lock (subLock)
            {
                foreach (KeyValuePair<string, Instrument> pair in subscribed)
                {
                    try
                    {
                        if (pair.Value == null)
                        {
                            continue;
                        }
                        pair.Value.MarketData.Update -= OnMarketData;
                        pair.Value.MarketDepth.Update -= OnMarketDepth;
                    }
                    catch (Exception ex)
                    {
                        Log("unsubscribe failed: " + ex.Message);
                    }
                }
                subscribed.Clear();
                serverContracts.Clear();
                serverWanted.Clear();
            }

            // Closing the socket last makes a reader blocked in ReadByte fail with an IO or
            // disposed error and exit.
            CloseSocket();
            Log("bridge stopped");
        }

        /// <summary>
        /// Bounded join that swallows thread-state errors so one bad thread cannot break the rest
        /// of Stop.
        /// </summary>
        private static void JoinThread(Thread thread)
        {
            try
            {
                if (thread != null)
                {
                    thread.Join(1500);
                }
            }
            catch (Exception)
            {
            }
        }

        // count is bumped every time the link goes down; a backfill that
        // started before the drop sees that and does not count as delivered.
        private void LinkDown()
        {
            // Under statLock so linkUp and downCount move together with the connGen update in
            // Connect. The early return makes a reader exit and a CloseSocket for the same drop
            // count only once.
            lock (statLock)
            {
                if (!linkUp)
                {
                    return;
                }
                linkUp = false;
                downCount++;
            }
        }

        /// <summary>
        /// Writes to NinjaTrader's output window, first tab, with a fixed prefix so bridge lines
        /// can be picked out.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                Output.Process("DEEPWEB: " + message, PrintTo.OutputTab1);
            }
            catch (Exception)
            {
                // Never let logging take the bridge down with it.
            }
        }

        /// <summary>
        /// Sleeps in 250 ms steps and stops as soon as running is false, so Stop never waits out a
        /// 10 or 15 second retry delay. For 10,000 ms that is at most 40 steps.
        /// </summary>
        private void SleepSlices(int totalMs)
        {
            for (int slept = 0; running && slept < totalMs; slept += 250)
            {
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Body of the subscriber thread; an exception ends automatic resolving but leaves the
        /// server-list path usable.
        /// </summary>
        private void SubscriptionLoop()
        {
            try
            {
                ResolveRoots();
            }
            catch (Exception ex)
            {
                Log("contract resolving stopped: " + ex.Message);
            }
        }

        // Resolves and subscribes the five front months. If NinjaTrader is
        // not fully up yet the instrument lookup can fail, so it retries
        // every SubRetryMs until everything is in. A server list, once
        // known, takes over this loop through ApplyServerContracts.
        private void ResolveRoots()
        {
            // Roots still waiting for a subscription; entries leave only once SubscribeSymbol
            // succeeds.
            List<string> pending = new List<string>();
            for (int n = 0; n < Roots.Length; n++)
            {
                pending.Add(Roots[n]);
            }
            // Roots whose successful resolve has been logged, so ResolveFrontMonth prints its
            // detail line only the first time.
            List<string> announced = new List<string>();
            // Roots already logged as failing, so the retry messages appear once per root until it
            // succeeds.
            List<string> notified = new List<string>();

            Log("resolving front month contracts for " + string.Join(", ", Roots));
            // The loop ends on Stop, when a server list takes over, when attempts run out, or once
            // every root is subscribed.
            for (int attempt = 1; running && !serverPicksContracts && attempt <= SubMaxAttempts && pending.Count > 0; attempt++)
            {
                // Walks backwards so RemoveAt(n) cannot shift an entry that has not been visited
                // yet in this pass.
                for (int n = pending.Count - 1; n >= 0 && running && !serverPicksContracts; n--)
                {
                    string root = pending[n];
                    string resolved = null;
                    try
                    {
                        resolved = ResolveFrontMonth(root, !announced.Contains(root));
                    }
                    catch (Exception ex)
                    {
                        Log("resolve error for " + root + ": " + ex.Message);
                    }
                    if (resolved == null)
                    {
                        if (!notified.Contains(root))
                        {
                            notified.Add(root);
                            Log("no tradable contract for " + root + " yet - retrying every " + (SubRetryMs / 1000) + "s (instrument database or data feed not up?)");
                        }
                        continue;
                    }
                    if (!announced.Contains(root))
                    {
                        announced.Add(root);
                    }
                    // Failure chatter from SubscribeSymbol is only shown while the root has not
                    // been logged as failing yet.
                    if (SubscribeSymbol(resolved, !notified.Contains(root)))
                    {
                        pending.RemoveAt(n);
                        notified.Remove(root);
                    }
                    else if (!notified.Contains(root))
                    {
                        notified.Add(root);
                    }
                }

                // Skips the sleep once everything is in, so the final log line appears at once.
                if (pending.Count == 0)
                {
                    break;
                }
                SleepSlices(SubRetryMs);
            }

            if (!running)
            {
                return;
            }
            if (serverPicksContracts)
            {
                Log("server picked the contracts, auto resolving stopped");
            }
            else if (pending.Count > 0)
            {
                Log("gave up on " + string.Join(", ", pending.ToArray()) + " after " + SubMaxAttempts + " attempts - the server can still set contracts with the subscribe command");
            }
            else
            {
                Log("all " + Roots.Length + " roots subscribed");
            }
        }

        // ---------------- Server contract list ----------------

        private void SetServerContracts(List<string> want)
        {
            lock (subLock)
            {
                serverContracts.Clear();
                serverWanted.Clear();
                serverResolved.Clear();
                for (int i = 0; i < want.Count; i++)
                {
                    serverContracts.Add(want[i]);
                    serverWanted.Add(want[i]);
                }
                serverListVersion++;
            }
        }

        /// <summary>
        /// An entry without a space after trimming is a bare root such as "GC"; one with a space
        /// such as "GC 08-26" is taken as a full contract name.
        /// </summary>
        private static bool IsBareRoot(string entry)
        {
            return entry != null && entry.Trim().IndexOf(' ') < 0;
        }

        // Fits the server list into the subscriptions as far as possible:
        // bare roots resolve to their front month (announceFailure chatter is
        // only shown from the first explicit server command), full names
        // subscribe directly. Returns true while some entries are still
        // missing and a resolver retry is worth running.
        private bool ApplyServerContracts(bool announceFailure)
        {
            // Copies the lists under subLock and then does the slow instrument lookups without
            // holding it, so market data subscription and status frames are not blocked meanwhile.
            List<string> entries = new List<string>();
            List<string> wanted = new List<string>();
            int version;
            lock (subLock)
            {
                version = serverListVersion;
                for (int n = 0; n < serverContracts.Count; n++)
                {
                    entries.Add(serverContracts[n]);
                }
                for (int n = 0; n < serverWanted.Count; n++)
                {
                    wanted.Add(serverWanted[n]);
                }
            }
            if (entries.Count == 0)
            {
                return false;
            }

            List<string> missing = new List<string>();
            Dictionary<string, string> resolvedNow = new Dictionary<string, string>();
            // Only entries still in serverWanted are tried; ones resolved by an earlier pass are
            // not looked up again.
            for (int n = 0; n < wanted.Count; n++)
            {
                if (!running)
                {
                    return false;
                }
                string root = wanted[n];
                // A full name is passed to SubscribeSymbol unchanged, which itself checks that
                // NinjaTrader knows it.
                string name = root;
                if (IsBareRoot(root))
                {
                    try
                    {
                        name = ResolveFrontMonth(root.Trim(), announceFailure);
                    }
                    catch (Exception ex)
                    {
                        name = null;
                        if (announceFailure)
                        {
                            Log("resolve error for " + root + ": " + ex.Message);
                        }
                    }
                    if (name == null)
                    {
                        missing.Add(root);
                        continue;
                    }
                }
                if (SubscribeSymbol(name, announceFailure))
                {
                    // Keyed by the entry exactly as the client wrote it, which is also what the
                    // entries list holds.
                    resolvedNow[root] = name;
                }
                else
                {
                    missing.Add(root);
                }
            }

            bool subscribedAny = false;
            bool stale;
            List<string> want = new List<string>();
            lock (subLock)
            {
                // If the version moved, this pass's results belong to an old list and are thrown
                // away.
                stale = serverListVersion != version;
                if (!stale)
                {
                    foreach (KeyValuePair<string, string> pair in resolvedNow)
                    {
                        serverResolved[pair.Key] = pair.Value;
                    }
                    serverWanted.Clear();
                    for (int n = 0; n < missing.Count; n++)
                    {
                        serverWanted.Add(missing[n]);
                    }

                    // Builds the keep list for UnsubscribeAllExcept: resolved names for entries
                    // that resolved, the raw text otherwise. A still-unresolved bare root matches
                    // no subscription key, so it keeps nothing alive.
                    for (int n = 0; n < entries.Count; n++)
                    {
                        string resolvedName;
                        if (!serverResolved.TryGetValue(entries[n], out resolvedName))
                        {
                            resolvedName = entries[n];
                        }
                        want.Add(resolvedName);
                        // Checks whether at least one entry of the list is now really subscribed.
                        if (!subscribedAny && subscribed.ContainsKey(resolvedName))
                        {
                            subscribedAny = true;
                        }
                    }
                }
            }

            if (stale)
            {
                // A newer server list arrived while we worked on this one.
                return true;
            }

            // Auto-resolved subscriptions are dropped only when at least one server entry is live,
            // so the client keeps receiving data while the whole server list is still unresolved.
            if (subscribedAny)
            {
                if (!serverPicksContracts)
                {
                    Log("server contract list applied, auto resolving stops");
                }
                serverPicksContracts = true;
                UnsubscribeAllExcept(want);
            }
            else if (announceFailure)
            {
                Log("none of the server contracts resolved yet - keeping the auto resolved subscriptions and retrying every " + (SubRetryMs / 1000) + "s");
            }

            // The return tells the caller whether a retry loop is worth starting.
            return missing.Count > 0;
        }

        // Keeps retrying the still-missing server contracts every SubRetryMs
        // until all of them are in, the server picks a new list, or
        // SubMaxAttempts is used up. One loop at a time.
        private void EnsureServerContractRetry()
        {
            // Check and set under one lock, so two subscribe commands arriving together start at
            // most one retry thread.
            lock (subLock)
            {
                if (serverRetryRunning || !running || serverWanted.Count == 0)
                {
                    return;
                }
                serverRetryRunning = true;
            }
            try
            {
                Thread worker = new Thread(ServerContractLoop) { IsBackground = true, Name = "DeepWebBridgeServerSub" };
                worker.Start();
            }
            catch (Exception ex)
            {
                // The thread never started, so the flag is cleared to let a later call try again.
                serverRetryRunning = false;
                Log("could not schedule contract retry: " + ex.Message);
            }
        }

        /// <summary>
        /// Retries the missing server entries every SubRetryMs. It sleeps before each attempt
        /// because the caller has just run ApplyServerContracts itself.
        /// </summary>
        private void ServerContractLoop()
        {
            bool exhausted = false;
            try
            {
                int version;
                lock (subLock)
                {
                    version = serverListVersion;
                }
                for (int attempt = 1; running && attempt <= SubMaxAttempts; attempt++)
                {
                    SleepSlices(SubRetryMs);
                    if (!running)
                    {
                        return;
                    }
                    ApplyServerContracts(false);

                    lock (subLock)
                    {
                        if (serverWanted.Count == 0)
                        {
                            return;
                        }
                        // A new list restarts the count: attempt becomes 0 here and the loop's
                        // increment makes the next try attempt 1 again.
                        if (serverListVersion != version)
                        {
                            version = serverListVersion;
                            attempt = 0;
                        }
                    }
                }

                // The normal loop end means the attempts ran out, and then no further loop is
                // started from the finally block.
                exhausted = true;
                if (!running)
                {
                    return;
                }
                List<string> left = new List<string>();
                lock (subLock)
                {
                    for (int n = 0; n < serverWanted.Count; n++)
                    {
                        left.Add(serverWanted[n]);
                    }
                }
                if (left.Count > 0)
                {
                    Log("gave up on the server contracts " + string.Join(", ", left.ToArray()) + " after " + SubMaxAttempts + " attempts");
                }
            }
            catch (Exception ex)
            {
                exhausted = true;
                Log("contract retry error: " + ex.Message);
            }
            finally
            {
                // Clears the guard and restarts the loop only when it ended without running out
                // and entries are still wanted, for example a new list set just after the last
                // check, whose own EnsureServerContractRetry call was turned away while the guard
                // was still set.
                bool retryAgain;
                lock (subLock)
                {
                    serverRetryRunning = false;
                    retryAgain = running && !exhausted && serverWanted.Count > 0;
                }
                if (retryAgain)
                {
                    EnsureServerContractRetry();
                }
            }
        }

        // Walks the next 18 months for the first contract month of the root
        // that NinjaTrader knows and that has not rolled yet. Returns the
        // full symbol name like "NQ 06-26" or null.
        private static string ResolveFrontMonth(string root, bool announce)
        {
            // Month numbers in which the root has contracts, as given by
            // DeepWebRollCalendar.ActiveMonths; other calendar months are skipped.
            int[] months = DeepWebRollCalendar.ActiveMonths(root);
            DateTime today = DateTime.Now.Date;
            // Checks this month and the following 17 calendar months and returns the first that
            // exists and has not rolled.
            for (int n = 0; n < 18; n++)
            {
                // AddMonths clamps the day of month, so starting on the 31st still steps through
                // every calendar month without skipping one.
                DateTime month = today.AddMonths(n);
                if (Array.IndexOf(months, month.Month) < 0)
                {
                    continue;
                }
                // Contract name as root, two-digit month and two-digit year, for example root CL
                // and December 2026 give "CL 12-26".
                string name = root + " " + month.Month.ToString("00", CultureInfo.InvariantCulture)
                    + "-" + (month.Year % 100).ToString("00", CultureInfo.InvariantCulture);
                try
                {
                    Instrument instrument = Instrument.GetInstrument(name, false);
                    if (instrument == null || instrument.MasterInstrument == null)
                    {
                        continue;
                    }
                    // ExpiryFor decides which expiry date to test, from the instrument's own
                    // expiry and the contract's year and month; IsRolled then compares it with
                    // today, and a rolled contract sends the search on to the next listed month.
                    DateTime expiry = DeepWebRollCalendar.ExpiryFor(root, instrument.Expiry, month.Year, month.Month);
                    if (DeepWebRollCalendar.IsRolled(root, expiry, today))
                    {
                        continue;
                    }
                    if (announce)
                    {
                        Log("resolved " + root + " -> " + name + " (expiry "
                            + instrument.Expiry.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                            + (expiry != instrument.Expiry.Date ? ", outside this contract - month marker used" : "")
                            + ", last trading day " + DeepWebRollCalendar.LastTradingDay(root, expiry).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                            + ", next contract from " + DeepWebRollCalendar.RollDate(root, expiry).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ")");
                    }
                    return name;
                }
                catch (Exception)
                {
                    // Any lookup or calendar error just moves the search on to the next month.
                    continue;
                }
            }
            return null;
        }

        // ---------------- Subscriptions ----------------

        private bool SubscribeSymbol(string name, bool announceFailure)
        {
            // After Stop nothing new is subscribed.
            if (!running)
            {
                return false;
            }
            lock (subLock)
            {
                // Cheap early exit for names that are already live; it is checked again under the
                // same lock before handlers are attached.
                if (subscribed.ContainsKey(name))
                {
                    return true;
                }
            }
            try
            {
                Instrument instrument = Instrument.GetInstrument(name, false);
                if (instrument == null || instrument.MasterInstrument == null)
                {
                    if (announceFailure)
                    {
                        Log("instrument not available yet: " + name);
                    }
                    return false;
                }
                // Starts each subscription with empty books, so levels left from an earlier
                // subscription of the same contract are not shown.
                lock (bookLock)
                {
                    bidBook[instrument.FullName] = new SortedDictionary<double, long>();
                    askBook[instrument.FullName] = new SortedDictionary<double, long>();
                }
                lock (statLock)
                {
                    // Set only when missing, so re-subscribing a contract keeps its history flag
                    // and trade count.
                    if (!histDone.ContainsKey(instrument.FullName))
                    {
                        histDone[instrument.FullName] = false;
                    }
                    if (!tradesBySymbol.ContainsKey(instrument.FullName))
                    {
                        tradesBySymbol[instrument.FullName] = 0;
                    }
                }

                bool depth = true;
                string depthError = string.Empty;
                lock (subLock)
                {
                    // Two threads can get here at once (the subscriber and the reader through
                    // ApplyServerContracts); only the first attaches handlers, so events are never
                    // delivered twice.
                    if (subscribed.ContainsKey(name))
                    {
                        return true;
                    }
                    if (!running)
                    {
                        return false;
                    }
                    // Level 1 and trades are attached first; a depth attach failure is tolerated
                    // and the symbol stays subscribed without level 2.
                    instrument.MarketData.Update += OnMarketData;
                    try
                    {
                        instrument.MarketDepth.Update += OnMarketDepth;
                    }
                    catch (Exception ex)
                    {
                        depth = false;
                        depthError = ex.Message;
                    }
                    // Keyed by the name passed in, which the keep-list matching in
                    // UnsubscribeAllExcept depends on.
                    subscribed[name] = instrument;
                }
                lock (statLock)
                {
                    depthOk[instrument.FullName] = depth;
                }
                if (depth)
                {
                    Log("subscribed " + instrument.FullName);
                }
                else
                {
                    Log("subscribed " + instrument.FullName + " WITHOUT level 2 (" + depthError + ") - level 1 and the tape keep running");
                }
                // Metadata goes out before the history job is queued, so the client knows the
                // symbol before any history frame arrives.
                SendInstrumentMeta(instrument);
                int days = serverHistDays;
                // Bars and ticks both use the current serverHistDays, with a dedupe window of 0:
                // HistoryServed then skips the request whenever history for these day counts was
                // already delivered on this connection.
                QueueHistory(instrument.FullName, days, days, 0);
                return true;
            }
            catch (Exception ex)
            {
                if (announceFailure)
                {
                    Log("subscribe failed for " + name + ": " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Removes every subscription whose key is not in keep, detaches its handlers, clears its
        /// per-symbol history and status state and disposes its pending BarsRequests.
        /// </summary>
        private void UnsubscribeAllExcept(List<string> keep)
        {
            List<string> drop = new List<string>();
            List<string> removed = new List<string>();
            List<string> failures = new List<string>();
            lock (subLock)
            {
                foreach (KeyValuePair<string, Instrument> pair in subscribed)
                {
                    if (!keep.Contains(pair.Key))
                    {
                        drop.Add(pair.Key);
                    }
                }
                for (int n = 0; n < drop.Count; n++)
                {
                    Instrument instrument;
                    if (!subscribed.TryGetValue(drop[n], out instrument))
                    {
                        continue;
                    }
                    subscribed.Remove(drop[n]);
                    if (instrument == null)
                    {
                        continue;
                    }
                    // Falls back to the key when FullName cannot be read, so the cleanup below
                    // still has a name to use.
                    string fullName = drop[n];
                    try
                    {
                        fullName = instrument.FullName;
                        instrument.MarketData.Update -= OnMarketData;
                        instrument.MarketDepth.Update -= OnMarketDepth;
                    }
                    catch (Exception ex)
                    {
                        failures.Add(drop[n] + ": " + ex.Message);
                    }
                    removed.Add(fullName);
                }
            }

            // statLock is taken only after subLock has been released, so the two locks are never
            // held together here.
            lock (statLock)
            {
                for (int n = 0; n < removed.Count; n++)
                {
                    histDone.Remove(removed[n]);
                    tradesBySymbol.Remove(removed[n]);
                    histGen.Remove(removed[n]);
                    histAt.Remove(removed[n]);
                    histStartDown.Remove(removed[n]);
                    histLastDays.Remove(removed[n]);
                    depthOk.Remove(removed[n]);
                }
            }
            for (int n = 0; n < removed.Count; n++)
            {
                // Disposes outstanding BarsRequests of the dropped contracts so their callbacks do
                // not stream history for a symbol no longer subscribed.
                PurgeRequests(removed[n]);
            }
            for (int n = 0; n < removed.Count; n++)
            {
                Log("unsubscribed " + removed[n]);
            }
            for (int n = 0; n < failures.Count; n++)
            {
                Log("unsubscribe failed: " + failures[n]);
            }
        }

        /// <summary>
        /// Sends the instrument frame: name, root, tick size, point value, currency, exchange,
        /// expiry date, description and whether depth is available.
        /// </summary>
        private void SendInstrumentMeta(Instrument instrument)
        {
            try
            {
                MasterInstrument master = instrument.MasterInstrument;
                StringBuilder sb = NewObject("instrument");
                Field(sb, "symbol", instrument.FullName);
                Field(sb, "root", master.Name);
                Field(sb, "tickSize", master.TickSize);
                Field(sb, "pointValue", master.PointValue);
                Field(sb, "currency", master.Currency.ToString());
                Field(sb, "exchange", instrument.Exchange.ToString());
                Field(sb, "expiry", instrument.Expiry.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                Field(sb, "description", master.Description == null ? "" : master.Description);
                // Relies on depthOk having been set in SubscribeSymbol before this call; without
                // an entry depth is reported as available.
                FieldBool(sb, "depth", DepthAvailable(instrument.FullName));
                Enqueue(Close(sb));
            }
            catch (Exception ex)
            {
                Log("instrument meta failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A symbol with no depthOk entry counts as having depth.
        /// </summary>
        private bool DepthAvailable(string symbol)
        {
            lock (statLock)
            {
                bool ok;
                if (!depthOk.TryGetValue(symbol, out ok))
                {
                    return true;
                }
                return ok;
            }
        }

        // ---------------- Market data ----------------

        private void OnMarketData(object sender, MarketDataEventArgs e)
        {
            // Runs on NinjaTrader's data thread. Bid and ask events update the quote cache and
            // maybe send a quote; Last events become trade frames; every other type is ignored.
            try
            {
                if (e == null || e.Instrument == null)
                {
                    return;
                }
                string symbol = e.Instrument.FullName;
                // The size is cast to long only by storage; the time kept here becomes the quote's
                // ts.
                if (e.MarketDataType == MarketDataType.Bid)
                {
                    lock (quoteLock)
                    {
                        lastBid[symbol] = e.Price;
                        lastBidSize[symbol] = e.Volume;
                        lastQuoteTime[symbol] = e.Time;
                    }
                    Interlocked.Increment(ref quotesSeen);
                    MaybeSendQuote(symbol);
                    return;
                }
                if (e.MarketDataType == MarketDataType.Ask)
                {
                    lock (quoteLock)
                    {
                        lastAsk[symbol] = e.Price;
                        lastAskSize[symbol] = e.Volume;
                        lastQuoteTime[symbol] = e.Time;
                    }
                    Interlocked.Increment(ref quotesSeen);
                    MaybeSendQuote(symbol);
                    return;
                }
                if (e.MarketDataType != MarketDataType.Last)
                {
                    return;
                }

                // Reads the current quote to tag the trade's aggressor side and to include bid and
                // ask in the trade frame.
                double bid;
                double ask;
                lock (quoteLock)
                {
                    bid = lastBid.ContainsKey(symbol) ? lastBid[symbol] : 0;
                    ask = lastAsk.ContainsKey(symbol) ? lastAsk[symbol] : 0;
                }
                string side = "?";
                // A side is only guessed with a two-sided, uncrossed quote; otherwise it stays
                // "?".
                if (bid > 0 && ask > bid)
                {
                    // At or above the ask is a buy, at or below the bid a sell, and inside the
                    // spread the midpoint decides. For example with bid 100.00 and ask 100.50, a
                    // print at 100.30 is above the 100.25 midpoint and tagged B, one at 100.20 is
                    // tagged S.
                    if (e.Price >= ask)
                    {
                        side = "B";
                    }
                    else if (e.Price <= bid)
                    {
                        side = "S";
                    }
                    else
                    {
                        side = e.Price > (bid + ask) / 2 ? "B" : "S";
                    }
                }
                Interlocked.Increment(ref tradesSeen);
                // Per-symbol count under statLock because status frames read it there.
                lock (statLock)
                {
                    long count;
                    tradesBySymbol.TryGetValue(symbol, out count);
                    tradesBySymbol[symbol] = count + 1;
                }
                StringBuilder sb = NewObject("trade");
                Field(sb, "symbol", symbol);
                Field(sb, "p", e.Price);
                Field(sb, "q", e.Volume);
                Field(sb, "side", side);
                Field(sb, "bid", bid);
                Field(sb, "ask", ask);
                // NinjaTrader's event time converted to UTC epoch milliseconds.
                Field(sb, "ts", ToEpochMs(e.Time));
                Enqueue(Close(sb));
            }
            catch (Exception ex)
            {
                Log("OnMarketData error: " + ex.Message);
            }
        }

        /// <summary>
        /// Throttles quote frames per symbol to one per QuoteThrottleMs and sends the latest cached
        /// bid, ask and sizes.
        /// </summary>
        private void MaybeSendQuote(string symbol)
        {
            DateTime now = DateTime.UtcNow;
            double bid;
            double ask;
            long bidSize;
            long askSize;
            long ts;
            lock (quoteLock)
            {
                DateTime sentAt;
                if (lastQuoteSent.TryGetValue(symbol, out sentAt) && (now - sentAt).TotalMilliseconds < QuoteThrottleMs)
                {
                    return;
                }
                // The send time is stamped before the empty-quote check below, so a skipped empty
                // quote still starts a new window.
                lastQuoteSent[symbol] = now;
                bid = lastBid.ContainsKey(symbol) ? lastBid[symbol] : 0;
                ask = lastAsk.ContainsKey(symbol) ? lastAsk[symbol] : 0;
                bidSize = lastBidSize.ContainsKey(symbol) ? lastBidSize[symbol] : 0;
                askSize = lastAskSize.ContainsKey(symbol) ? lastAskSize[symbol] : 0;
                DateTime quoteTime;
                // Uses the NinjaTrader time of the latest bid or ask change, falling back to the
                // current time when none is known.
                ts = lastQuoteTime.TryGetValue(symbol, out quoteTime) ? ToEpochMs(quoteTime) : NowMs();
            }
            // Nothing is sent until at least one side has a positive price.
            if (bid <= 0 && ask <= 0)
            {
                return;
            }
            StringBuilder sb = NewObject("quote");
            Field(sb, "symbol", symbol);
            Field(sb, "bid", bid);
            Field(sb, "ask", ask);
            Field(sb, "bidSize", bidSize);
            Field(sb, "askSize", askSize);
            Field(sb, "ts", ts);
            Enqueue(Close(sb));
        }

        // ---------------- Market depth ----------------

        private void OnMarketDepth(object sender, MarketDepthEventArgs e)
        {
            try
            {
                if (e == null || e.Instrument == null)
                {
                    return;
                }
                string symbol = e.Instrument.FullName;
                bool send;
                lock (bookLock)
                {
                    // Books are created here too in case a depth event arrives for a symbol that
                    // SubscribeSymbol did not set up.
                    if (!bidBook.ContainsKey(symbol))
                    {
                        bidBook[symbol] = new SortedDictionary<double, long>();
                        askBook[symbol] = new SortedDictionary<double, long>();
                    }
                    // Only Bid goes to the bid side; any other depth type updates the ask side.
                    SortedDictionary<double, long> book = e.MarketDataType == MarketDataType.Bid ? bidBook[symbol] : askBook[symbol];
                    // Any non-Remove operation, Add or Update, overwrites the size at that price. An
                    // Update replaces the level at its position first, whose price may have moved;
                    // bids are stored ascending, so their positions count from the end.
                    if (e.Operation == Operation.Remove)
                    {
                        book.Remove(e.Price);
                    }
                    else
                    {
                        // For an Update at a known position the level at that rank is removed
                        // first. Example: bids {99.75, 100.00, 100.25} and position 0 map to index
                        // 3 - 1 - 0 = 2, so 100.25 is removed and the new price written; on the
                        // ask side position 0 is index 0, the lowest ask.
                        if (e.Operation == Operation.Update && e.Position < book.Count)
                        {
                            List<double> prices = new List<double>(book.Keys);
                            book.Remove(prices[e.MarketDataType == MarketDataType.Bid ? prices.Count - 1 - e.Position : e.Position]);
                        }
                        book[e.Price] = e.Volume;
                    }
                    lastDepthTime[symbol] = e.Time;
                    DateTime now = DateTime.UtcNow;
                    DateTime sentAt;
                    // Throttled per symbol: send only if no depth frame went out in the last
                    // DepthThrottleMs.
                    send = !lastDepthSent.TryGetValue(symbol, out sentAt) || (now - sentAt).TotalMilliseconds >= DepthThrottleMs;
                    if (send)
                    {
                        lastDepthSent[symbol] = now;
                    }
                }
                if (send)
                {
                    // Called after bookLock is released; SendDepth takes it again to read a
                    // consistent book.
                    SendDepth(symbol);
                }
            }
            catch (Exception ex)
            {
                Log("OnMarketDepth error: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes bids best first (highest price down) and asks best first (lowest price up), each
        /// capped at depthLevels, as [price,size] pairs.
        /// </summary>
        private void SendDepth(string symbol)
        {
            // Read once so both sides use the same limit even if a depth command changes it
            // meanwhile.
            int levels = depthLevels;
            StringBuilder sb = NewObject("depth");
            Field(sb, "symbol", symbol);
            lock (bookLock)
            {
                if (!bidBook.ContainsKey(symbol))
                {
                    // Returns without sending when the symbol has no book.
                    return;
                }
                sb.Append(",\"bids\":[");
                List<double> prices = new List<double>(bidBook[symbol].Keys);
                int written = 0;
                for (int n = prices.Count - 1; n >= 0 && written < levels; n--, written++)
                {
                    if (written > 0)
                    {
                        sb.Append(',');
                    }
                    sb.Append('[').Append(Fmt(prices[n])).Append(',')
                        .Append(bidBook[symbol][prices[n]].ToString(CultureInfo.InvariantCulture)).Append(']');
                }
                sb.Append("],\"asks\":[");
                written = 0;
                foreach (KeyValuePair<double, long> level in askBook[symbol])
                {
                    if (written >= levels)
                    {
                        break;
                    }
                    if (written > 0)
                    {
                        sb.Append(',');
                    }
                    sb.Append('[').Append(Fmt(level.Key)).Append(',')
                        .Append(level.Value.ToString(CultureInfo.InvariantCulture)).Append(']');
                    written++;
                }
                sb.Append(']');
            }
            long ts;
            lock (bookLock)
            {
                DateTime depthTime;
                // Timestamp is the NinjaTrader time of the latest depth change, or now when none
                // is recorded.
                ts = lastDepthTime.TryGetValue(symbol, out depthTime) ? ToEpochMs(depthTime) : NowMs();
            }
            Field(sb, "ts", ts);
            Enqueue(Close(sb));
        }

        // ---------------- History ----------------

        private bool BeginBackfill(string symbol)
        {
            // Allows one backfill chain per symbol. A chain older than HistStallMs is treated as
            // dead and replaced; a younger one makes the new request be ignored.
            lock (statLock)
            {
                int startedAt;
                if (backfilling.TryGetValue(symbol, out startedAt))
                {
                    // Int subtraction of TickCount values gives the right elapsed time even across
                    // the counter's wrap, as long as the gap is under about 24 days.
                    if (Environment.TickCount - startedAt < HistStallMs)
                    {
                        return false;
                    }
                    Log("backfill for " + symbol + " stalled for " + ((Environment.TickCount - startedAt) / 1000) + "s - starting a new chain");
                }
                backfilling[symbol] = Environment.TickCount;
                // Remembers downCount at the start so MarkHistoryDelivered can tell whether the
                // link dropped while this chain ran.
                histStartDown[symbol] = downCount;
            }
            // Disposes requests still left from a stalled earlier chain before new ones are made.
            PurgeRequests(symbol);
            return true;
        }

        private void EndBackfill(string symbol)
        {
            lock (statLock)
            {
                // Removing the entry reopens the symbol for a new chain.
                backfilling.Remove(symbol);
            }
        }

        /// <summary>
        /// Records an outstanding BarsRequest so Stop, unsubscribe or the stall sweep can dispose
        /// it if NinjaTrader never answers.
        /// </summary>
        private void TrackRequest(string symbol, BarsRequest request)
        {
            if (request == null)
            {
                return;
            }
            lock (statLock)
            {
                List<BarsRequest> list;
                if (!histRequests.TryGetValue(symbol, out list))
                {
                    list = new List<BarsRequest>();
                    histRequests[symbol] = list;
                }
                list.Add(request);
            }
        }

        /// <summary>
        /// Returns true only when this call removed the request. ReleaseRequest disposes only then,
        /// and PurgeRequests takes whole lists out of the map, so each request is disposed at most
        /// once by these paths.
        /// </summary>
        private bool UntrackRequest(string symbol, BarsRequest request)
        {
            if (request == null)
            {
                return false;
            }
            lock (statLock)
            {
                List<BarsRequest> list;
                if (!histRequests.TryGetValue(symbol, out list))
                {
                    return false;
                }
                bool removed = list.Remove(request);
                if (list.Count == 0)
                {
                    histRequests.Remove(symbol);
                }
                return removed;
            }
        }

        private void ReleaseRequest(string symbol, BarsRequest request)
        {
            if (!UntrackRequest(symbol, request))
            {
                return;
            }
            try
            {
                request.Dispose();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Takes the symbol's list out under statLock and disposes outside it; returns how many
        /// requests were dropped, for the timeout log.
        /// </summary>
        private int PurgeRequests(string symbol)
        {
            List<BarsRequest> list = null;
            lock (statLock)
            {
                if (histRequests.TryGetValue(symbol, out list))
                {
                    histRequests.Remove(symbol);
                }
            }
            if (list == null)
            {
                return 0;
            }
            for (int n = 0; n < list.Count; n++)
            {
                try
                {
                    if (list[n] != null)
                    {
                        list[n].Dispose();
                    }
                }
                catch (Exception) { }
            }
            return list.Count;
        }

        /// <summary>
        /// Copies the symbol list first because PurgeRequests(symbol) changes histRequests.
        /// </summary>
        private void PurgeRequests()
        {
            List<string> symbols;
            lock (statLock)
            {
                symbols = new List<string>(histRequests.Keys);
            }
            for (int n = 0; n < symbols.Count; n++)
            {
                PurgeRequests(symbols[n]);
            }
        }

        /// <summary>
        /// Runs on every writer pass. Any chain open for HistStallMs or longer has its requests
        /// disposed and is closed with a histdone frame with ok false and reason timeout.
        /// </summary>
        private void SweepStalledBackfills()
        {
            List<string> stalled = null;
            lock (statLock)
            {
                foreach (KeyValuePair<string, int> pair in backfilling)
                {
                    if (Environment.TickCount - pair.Value >= HistStallMs)
                    {
                        if (stalled == null)
                        {
                            stalled = new List<string>();
                        }
                        stalled.Add(pair.Key);
                    }
                }
            }
            if (stalled == null)
            {
                return;
            }
            for (int n = 0; n < stalled.Count; n++)
            {
                int purged = PurgeRequests(stalled[n]);
                Log("backfill timeout for " + stalled[n] + " after " + (HistStallMs / 1000) + "s - NinjaTrader never answered the BarsRequest (check the Historical Data Server connection), " + purged + " request(s) dropped");
                // FinishTickBackfill also removes the backfilling entry, so a stalled chain is
                // reported only once.
                FinishTickBackfill(stalled[n], 0, false, "timeout");
            }
        }

        /// <summary>
        /// True when history for the symbol counts as delivered on the current connection and, when
        /// dedupeMs is positive, that delivery is younger than dedupeMs. Example with 60,000:
        /// delivered at t, a request at t+30 s is skipped, one at t+90 s runs.
        /// </summary>
        private bool HistoryServed(string symbol, int dedupeMs)
        {
            lock (statLock)
            {
                int gen;
                if (!histGen.TryGetValue(symbol, out gen) || gen != connGen)
                {
                    return false;
                }
                if (dedupeMs <= 0)
                {
                    return true;
                }
                long at;
                if (!histAt.TryGetValue(symbol, out at))
                {
                    // Delivery under the current generation without a stamp counts as served.
                    return true;
                }
                return NowMs() - at < dedupeMs;
            }
        }

        /// <summary>
        /// Records the end of a tick backfill. Any failure, an unknown start, or a link drop since
        /// the start clears the delivered marks so the next request runs in full.
        /// </summary>
        private void MarkHistoryDelivered(string symbol, bool complete)
        {
            lock (statLock)
            {
                // histDone follows the latest outcome, success or not.
                histDone[symbol] = complete;
                int startDown;
                bool known = histStartDown.TryGetValue(symbol, out startDown);
                histStartDown.Remove(symbol);
                if (!complete || !known || startDown != downCount)
                {
                    histGen.Remove(symbol);
                    histAt.Remove(symbol);
                    return;
                }
                // Link still up: history went out on this connection, so it is tagged with connGen
                // and stamped now.
                if (linkUp)
                {
                    histGen[symbol] = connGen;
                    histAt[symbol] = NowMs();
                    return;
                }
                // The chain started and ended while the link was already down, so its frames sit
                // in the queue for the next connection; the tag is the generation that connection
                // will get, and StampQueuedHistory adds the time when it connects.
                histGen[symbol] = connGen + 1;
                histAt.Remove(symbol);
            }
        }

        // Called under statLock.
        private void StampQueuedHistory()
        {
            // Called by Connect right after connGen++, so entries tagged for the new generation
            // get their delivery stamp at connect time.
            long now = NowMs();
            List<string> symbols = new List<string>(histGen.Keys);
            for (int n = 0; n < symbols.Count; n++)
            {
                if (histGen[symbols[n]] == connGen)
                {
                    histAt[symbols[n]] = now;
                }
            }
        }

        /// <summary>
        /// Waits at most 500 ms per take so running is checked regularly; the take throws once
        /// CompleteAdding has been called, which ends the loop.
        /// </summary>
        private void HistoryWorkerLoop()
        {
            while (running)
            {
                HistJob job;
                try
                {
                    if (!histCommands.TryTake(out job, 500))
                    {
                        continue;
                    }
                }
                catch (Exception)
                {
                    break; // collection completed: shutting down
                }
                try
                {
                    // A failing job is logged and the worker moves on to the next one.
                    RunHistoryJob(job);
                }
                catch (Exception ex)
                {
                    Log("history job error: " + ex.Message);
                }
            }
        }

        private void QueueHistory(string symbol, int barDays, int tickDays, int dedupeMs)
        {
            // Overload without force, used by SubscribeSymbol.
            QueueHistory(symbol, barDays, tickDays, dedupeMs, false);
        }

        private void QueueHistory(string symbol, int barDays, int tickDays, int dedupeMs, bool force)
        {
            // Null or empty symbols are ignored.
            if (string.IsNullOrEmpty(symbol))
            {
                return;
            }
            HistJob job = new HistJob();
            job.Symbol = symbol;
            job.BarDays = barDays;
            job.TickDays = tickDays;
            job.DedupeMs = dedupeMs;
            job.Force = force;
            // Makes sure there is a live worker before the job is queued.
            EnsureHistoryWorker();
            bool queued;
            try
            {
                queued = histCommands.TryAdd(job);
            }
            catch (Exception)
            {
                queued = false;
            }
            if (queued)
            {
                return;
            }
            Log("history queue would not take " + symbol + " - requesting inline");
            // When the queue is full or already completed the job runs on the calling thread,
            // which is the reader or subscriber thread.
            RunHistoryJob(job);
        }

        private void RunHistoryJob(HistJob job)
        {
            // History is only served for subscribed symbols.
            Instrument instrument = FindSubscribed(job.Symbol);
            if (instrument == null)
            {
                Log("history requested for unknown symbol " + job.Symbol);
                return;
            }
            RequestHistory(instrument, job.BarDays, job.TickDays, job.DedupeMs, job.Force);
        }

        /// <summary>
        /// Tries the subscription key first, then a case-insensitive match on FullName, so a client
        /// can name a contract by either form.
        /// </summary>
        private Instrument FindSubscribed(string symbol)
        {
            if (string.IsNullOrEmpty(symbol))
            {
                return null;
            }
            lock (subLock)
            {
                Instrument found;
                if (subscribed.TryGetValue(symbol, out found) && found != null)
                {
                    return found;
                }
                foreach (KeyValuePair<string, Instrument> pair in subscribed)
                {
                    if (pair.Value != null && string.Equals(pair.Value.FullName, symbol, StringComparison.OrdinalIgnoreCase))
                    {
                        return pair.Value;
                    }
                }
            }
            return null;
        }

        private void RequestHistory(Instrument instrument, int barDays, int tickDays, int dedupeMs)
        {
            // Overload without force.
            RequestHistory(instrument, barDays, tickDays, dedupeMs, false);
        }

        private void RequestHistory(Instrument instrument, int barDays, int tickDays, int dedupeMs, bool force)
        {
            string symbol = instrument.FullName;
            // Packs both day counts into one number, for example 3 bar days and 3 tick days give
            // 3003, so a request with different windows is never treated as a duplicate.
            long daysKey = barDays * 1000L + tickDays;
            // Skipped only when not forced, already served under the dedupe rules, and asked with
            // the same day counts as last time.
            if (!force && HistoryServed(symbol, dedupeMs) && SameHistDays(symbol, daysKey))
            {
                Log("history for " + symbol + " already sent on this connection, request ignored");
                return;
            }
            if (!BeginBackfill(symbol))
            {
                Log("backfill for " + symbol + " still running, request ignored");
                return;
            }
            lock (statLock)
            {
                histLastDays[symbol] = daysKey;
            }
            // Fires minute, daily and tick requests together; only the tick request's completion
            // closes the chain and sends histdone.
            RequestMinuteBars(instrument, barDays, 1);
            // The daily request always asks for 10 days, whatever the command said.
            RequestDailyBars(instrument, 10, 1);
            RequestTicks(instrument, tickDays, 1);
        }

        /// <summary>
        /// With no earlier request on record the day counts count as the same.
        /// </summary>
        private bool SameHistDays(string symbol, long daysKey)
        {
            lock (statLock)
            {
                long last;
                if (!histLastDays.TryGetValue(symbol, out last))
                {
                    return true;
                }
                return last == daysKey;
            }
        }

        /// <summary>
        /// Runs the action on a new background thread after HistRetryMs, unless the bridge stopped
        /// meanwhile; returns false when the thread could not be started.
        /// </summary>
        private bool RetryLater(string what, ThreadStart action)
        {
            try
            {
                ThreadStart delayed = () =>
                {
                    try
                    {
                        SleepSlices(HistRetryMs);
                        if (!running)
                        {
                            return;
                        }
                        action();
                    }
                    catch (Exception ex)
                    {
                        Log(what + " retry failed: " + ex.Message);
                    }
                };
                new Thread(delayed) { IsBackground = true, Name = "DeepWebBridgeRetry" }.Start();
                return true;
            }
            catch (Exception ex)
            {
                Log("could not schedule " + what + " retry: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Requests one-minute bars from days + 1 days ago to now; for 3 days that is a 4-day
        /// window.
        /// </summary>
        private void RequestMinuteBars(Instrument instrument, int days, int attempt)
        {
            string fullName = instrument.FullName;
            BarsRequest request = null;
            try
            {
                request = new BarsRequest(instrument, DateTime.Now.AddDays(-days - 1), DateTime.Now);
                request.BarsPeriod = new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 1 };
                request.TradingHours = instrument.MasterInstrument.TradingHours;
                request.MergePolicy = MergePolicy.DoNotMerge;
                // Tracked before Request is called, so a request whose callback never comes can
                // still be disposed by the stall sweep.
                TrackRequest(fullName, request);
                // Captured for the callback's finally block so it releases exactly this request.
                BarsRequest held = request;
                request.Request((req, errorCode, errorMessage) =>
                {
                    try
                    {
                        if (errorCode != ErrorCode.NoError || req == null || req.Bars == null)
                        {
                            Log("minute backfill failed for " + fullName + " (attempt " + attempt + "/" + HistMaxAttempts + "): " + errorMessage);
                            // Attempts count 1, 2, 3; a retry is only scheduled while attempt is
                            // below HistMaxAttempts and the bridge is running.
                            if (attempt < HistMaxAttempts && running)
                            {
                                RetryLater("minute backfill", () => RequestMinuteBars(instrument, days, attempt + 1));
                            }
                            return;
                        }
                        StreamBars(fullName, "1m", req.Bars);
                        Log("minute backfill done for " + fullName + " (" + req.Bars.Count + " bars)");
                    }
                    catch (Exception ex)
                    {
                        Log("minute backfill callback: " + ex.Message);
                    }
                    finally
                    {
                        // Releases the request whatever happened; if a purge already took it,
                        // nothing is disposed a second time.
                        ReleaseRequest(fullName, held);
                    }
                });
            }
            catch (Exception ex)
            {
                // request is null when the constructor itself threw, and ReleaseRequest then does
                // nothing.
                ReleaseRequest(fullName, request);
                Log("minute backfill request failed for " + fullName + ": " + ex.Message);
                if (attempt < HistMaxAttempts && running)
                {
                    RetryLater("minute backfill", () => RequestMinuteBars(instrument, days, attempt + 1));
                }
            }
        }

        /// <summary>
        /// Requests daily bars from days * 2 + 5 calendar days ago, so the fixed 10 days gives a
        /// 25-day window.
        /// </summary>
        private void RequestDailyBars(Instrument instrument, int days, int attempt)
        {
            string fullName = instrument.FullName;
            BarsRequest request = null;
            try
            {
                request = new BarsRequest(instrument, DateTime.Now.AddDays(-days * 2 - 5), DateTime.Now);
                request.BarsPeriod = new BarsPeriod { BarsPeriodType = BarsPeriodType.Day, Value = 1 };
                request.TradingHours = instrument.MasterInstrument.TradingHours;
                request.MergePolicy = MergePolicy.DoNotMerge;
                TrackRequest(fullName, request);
                BarsRequest held = request;
                request.Request((req, errorCode, errorMessage) =>
                {
                    try
                    {
                        if (errorCode != ErrorCode.NoError || req == null || req.Bars == null)
                        {
                            Log("daily backfill failed for " + fullName + " (attempt " + attempt + "/" + HistMaxAttempts + "): " + errorMessage);
                            if (attempt < HistMaxAttempts && running)
                            {
                                RetryLater("daily backfill", () => RequestDailyBars(instrument, days, attempt + 1));
                            }
                            return;
                        }
                        StreamBars(fullName, "1d", req.Bars);
                    }
                    catch (Exception ex)
                    {
                        Log("daily backfill callback: " + ex.Message);
                    }
                    finally
                    {
                        ReleaseRequest(fullName, held);
                    }
                });
            }
            catch (Exception ex)
            {
                ReleaseRequest(fullName, request);
                Log("daily backfill request failed for " + fullName + ": " + ex.Message);
                if (attempt < HistMaxAttempts && running)
                {
                    RetryLater("daily backfill", () => RequestDailyBars(instrument, days, attempt + 1));
                }
            }
        }

        /// <summary>
        /// Streams bars as records of epoch ms, open, high, low, close and volume joined by
        /// semicolons, flushing a frame every BarBatch bars and once more for the rest.
        /// </summary>
        private void StreamBars(string symbol, string tf, Bars bars)
        {
            int count = bars.Count;
            // Capacity sized for a full batch of bar records.
            StringBuilder sb = new StringBuilder(96000);
            int inBatch = 0;
            for (int n = 0; n < count; n++)
            {
                if (inBatch > 0)
                {
                    sb.Append(';');
                }
                sb.Append(ToEpochMs(bars.GetTime(n))).Append(',')
                    .Append(Fmt(bars.GetOpen(n))).Append(',')
                    .Append(Fmt(bars.GetHigh(n))).Append(',')
                    .Append(Fmt(bars.GetLow(n))).Append(',')
                    .Append(Fmt(bars.GetClose(n))).Append(',')
                    .Append(bars.GetVolume(n).ToString(CultureInfo.InvariantCulture));
                inBatch++;
                if (inBatch >= BarBatch)
                {
                    EmitBarBatch(symbol, tf, sb.ToString(), inBatch);
                    sb.Length = 0;
                    inBatch = 0;
                }
            }
            if (inBatch > 0)
            {
                EmitBarBatch(symbol, tf, sb.ToString(), inBatch);
            }
        }

        /// <summary>
        /// Daily bars go out as histdaily frames and everything else as histbars; the payload
        /// travels as one escaped JSON string.
        /// </summary>
        private void EmitBarBatch(string symbol, string tf, string payload, int n)
        {
            StringBuilder sb = NewObject(tf == "1d" ? "histdaily" : "histbars");
            Field(sb, "symbol", symbol);
            Field(sb, "tf", tf);
            Field(sb, "n", (long)n);
            Field(sb, "data", payload);
            Enqueue(Close(sb));
        }

        /// <summary>
        /// Requests one-tick bars from days ago to now, so every print comes back as a bar whose
        /// close and volume are the price and size.
        /// </summary>
        private void RequestTicks(Instrument instrument, int days, int attempt)
        {
            string fullName = instrument.FullName;
            BarsRequest request = null;
            try
            {
                request = new BarsRequest(instrument, DateTime.Now.AddDays(-days), DateTime.Now);
                request.BarsPeriod = new BarsPeriod { BarsPeriodType = BarsPeriodType.Tick, Value = 1 };
                request.TradingHours = instrument.MasterInstrument.TradingHours;
                request.MergePolicy = MergePolicy.DoNotMerge;
                // Reflection is used for MarketDataType: it is set to Last only when the request
                // type exposes a writable property of that name, and otherwise left as it is.
                PropertyInfo typeProperty = request.GetType().GetProperty("MarketDataType");
                if (typeProperty != null && typeProperty.CanWrite)
                {
                    try
                    {
                        typeProperty.SetValue(request, MarketDataType.Last, null);
                    }
                    catch (Exception) { }
                }
                TrackRequest(fullName, request);
                BarsRequest held = request;
                request.Request((req, errorCode, errorMessage) =>
                {
                    int sent = 0;
                    bool ok = false;
                    bool retrying = false;
                    try
                    {
                        if (errorCode != ErrorCode.NoError || req == null || req.Bars == null)
                        {
                            Log("tick backfill failed for " + fullName + " (attempt " + attempt + "/" + HistMaxAttempts + "): " + errorMessage);
                            // retrying is true only when a retry thread was really started; the
                            // finally block then leaves the chain open for that retry.
                            retrying = attempt < HistMaxAttempts && running && ScheduleTickRetry(instrument, days, attempt + 1);
                            return;
                        }
                        Bars bars = req.Bars;
                        int count = bars.Count;
                        int cap = histMaxTicks;
                        // Keeps the newest prints. For example 4,500,000 prints with a cap of
                        // 4,000,000 give skip 500,000, so only the last four million are sent.
                        int skip = Math.Max(0, count - cap);
                        if (skip > 0)
                        {
                            Log("tick history capped at " + cap + " of " + count + " for " + fullName + " - the OLDEST prints are dropped, so a previous-session profile can come up short");
                        }
                        // Each record is epoch ms, price and size; frames are flushed every
                        // TickBatch prints.
                        StringBuilder sb = new StringBuilder(130000);
                        int inBatch = 0;
                        for (int n = skip; n < count; n++)
                        {
                            if (inBatch > 0)
                            {
                                sb.Append(';');
                            }
                            sb.Append(ToEpochMs(bars.GetTime(n))).Append(',')
                                .Append(Fmt(bars.GetClose(n))).Append(',')
                                .Append(bars.GetVolume(n).ToString(CultureInfo.InvariantCulture));
                            inBatch++;
                            if (inBatch >= TickBatch)
                            {
                                EmitTickBatch(fullName, sb.ToString(), inBatch);
                                sent += inBatch;
                                sb.Length = 0;
                                inBatch = 0;
                            }
                        }
                        if (inBatch > 0)
                        {
                            EmitTickBatch(fullName, sb.ToString(), inBatch);
                            sent += inBatch;
                        }
                        Log("tick backfill done for " + fullName + " (" + sent + " prints)");
                        ok = true;
                    }
                    catch (Exception ex)
                    {
                        Log("tick backfill callback: " + ex.Message);
                        ok = false;
                    }
                    finally
                    {
                        // Every callback that does not hand off to a retry closes the chain once,
                        // with the count sent on success and 0 otherwise.
                        if (!retrying)
                        {
                            FinishTickBackfill(fullName, ok ? sent : 0, ok, ok ? "" : "error");
                        }
                        ReleaseRequest(fullName, held);
                    }
                });
            }
            catch (Exception ex)
            {
                ReleaseRequest(fullName, request);
                Log("tick backfill request failed for " + fullName + ": " + ex.Message);
                // A retry that started keeps the chain open; otherwise the chain is closed with
                // reason error.
                if (attempt < HistMaxAttempts && running && ScheduleTickRetry(instrument, days, attempt + 1))
                {
                    return;
                }
                FinishTickBackfill(fullName, 0, false, "error");
            }
        }

        /// <summary>
        /// Like RetryLater, but tied to the backfill chain: on Stop it just ends the chain, and if
        /// the retry itself throws it closes the chain with reason error.
        /// </summary>
        private bool ScheduleTickRetry(Instrument instrument, int days, int attempt)
        {
            string fullName = instrument.FullName;
            try
            {
                ThreadStart delayed = () =>
                {
                    try
                    {
                        SleepSlices(HistRetryMs);
                        if (!running)
                        {
                            EndBackfill(fullName);
                            return;
                        }
                        RequestTicks(instrument, days, attempt);
                    }
                    catch (Exception ex)
                    {
                        Log("tick retry failed for " + fullName + ": " + ex.Message);
                        try
                        {
                            FinishTickBackfill(fullName, 0, false, "error");
                        }
                        catch (Exception) { }
                    }
                };
                new Thread(delayed) { IsBackground = true, Name = "DeepWebBridgeHistRetry" }.Start();
                return true;
            }
            catch (Exception ex)
            {
                Log("could not schedule tick retry for " + fullName + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Order of steps: the delivered marks first, then the histdone frame, and last the
        /// backfilling entry is removed so a new chain can start.
        /// </summary>
        private void FinishTickBackfill(string symbol, int ticks, bool complete, string reason)
        {
            MarkHistoryDelivered(symbol, complete);
            EmitHistDone(symbol, ticks, complete, reason);
            EndBackfill(symbol);
        }

        private void EmitTickBatch(string symbol, string payload, int n)
        {
            // One histticks frame holding up to TickBatch semicolon-separated records.
            StringBuilder sb = NewObject("histticks");
            Field(sb, "symbol", symbol);
            Field(sb, "n", (long)n);
            Field(sb, "data", payload);
            Enqueue(Close(sb));
        }

        private void EmitHistDone(string symbol, int ticks, bool ok, string reason)
        {
            // Closing frame of a tick backfill; reason is left out when empty, which is the case
            // on success.
            StringBuilder sb = NewObject("histdone");
            Field(sb, "symbol", symbol);
            Field(sb, "ticks", (long)ticks);
            FieldBool(sb, "ok", ok);
            if (!string.IsNullOrEmpty(reason))
            {
                Field(sb, "reason", reason);
            }
            Enqueue(Close(sb));
        }

        // ---------------- Accounts ----------------

        private void RescanAccounts()
        {
            // Re-reads Account.All, diffs it against the tracked accounts, moves event handlers
            // accordingly and marks the accounts frame dirty when anything changed.
            if (!running)
            {
                return;
            }
            List<Account> found = new List<Account>();
            try
            {
                IList<Account> all = Account.All;
                // NinjaTrader's account collection is locked only while it is copied; the rest
                // works from the copy.
                lock (all)
                {
                    for (int n = 0; n < all.Count; n++)
                    {
                        if (all[n] != null)
                        {
                            found.Add(all[n]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("account scan failed: " + ex.Message);
                return;
            }

            List<Account> added = new List<Account>();
            List<Account> removed = new List<Account>();
            // Builds a fresh dictionary and swaps it in, so readers that copied the old one are
            // never affected.
            lock (acctLock)
            {
                Dictionary<string, Account> next = new Dictionary<string, Account>();
                for (int n = 0; n < found.Count; n++)
                {
                    string name = SafeName(found[n]);
                    // Nameless accounts are skipped, and when two share a name the first one seen
                    // wins.
                    if (name.Length == 0 || next.ContainsKey(name))
                    {
                        continue;
                    }
                    next[name] = found[n];
                    Account known;
                    if (!accounts.TryGetValue(name, out known))
                    {
                        added.Add(found[n]);
                    }
                    else if (!ReferenceEquals(known, found[n]))
                    {
                        removed.Add(known);
                        added.Add(found[n]);
                    }
                }
                foreach (KeyValuePair<string, Account> pair in accounts)
                {
                    if (!next.ContainsKey(pair.Key))
                    {
                        removed.Add(pair.Value);
                    }
                }
                for (int n = 0; n < removed.Count; n++)
                {
                    // Handlers come off removed accounts before new ones are attached, all under
                    // acctLock so two rescans cannot interleave their hooks.
                    DetachAccount(removed[n]);
                }
                for (int n = 0; n < added.Count; n++)
                {
                    AttachAccount(added[n]);
                }
                accounts = next;
            }

            if (added.Count == 0 && removed.Count == 0)
            {
                return;
            }
            accountsDirty = true;
            for (int n = 0; n < added.Count; n++)
            {
                Log("account tracked: " + Describe(added[n]));
            }
            for (int n = 0; n < removed.Count; n++)
            {
                Log("account dropped: " + SafeName(removed[n]));
            }
        }

        /// <summary>
        /// Each hook is attached in its own try, so one failing event does not stop the others.
        /// </summary>
        private void AttachAccount(Account account)
        {
            if (account == null)
            {
                return;
            }
            try
            {
                account.OrderUpdate += OnAccountOrder;
            }
            catch (Exception ex)
            {
                Log("order hook failed: " + ex.Message);
            }
            try
            {
                account.ExecutionUpdate += OnAccountExecution;
            }
            catch (Exception ex)
            {
                Log("execution hook failed: " + ex.Message);
            }
            try
            {
                account.PositionUpdate += OnAccountPosition;
            }
            catch (Exception ex)
            {
                Log("position hook failed: " + ex.Message);
            }
            try
            {
                account.AccountItemUpdate += OnAccountItem;
            }
            catch (Exception ex)
            {
                Log("account item hook failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Mirrors AttachAccount; errors are ignored so every hook is at least tried.
        /// </summary>
        private void DetachAccount(Account account)
        {
            if (account == null)
            {
                return;
            }
            try { account.OrderUpdate -= OnAccountOrder; } catch (Exception) { }
            try { account.ExecutionUpdate -= OnAccountExecution; } catch (Exception) { }
            try { account.PositionUpdate -= OnAccountPosition; } catch (Exception) { }
            try { account.AccountItemUpdate -= OnAccountItem; } catch (Exception) { }
        }

        /// <summary>
        /// Empties the tracked set under the lock, then detaches outside it.
        /// </summary>
        private void DetachAllAccounts()
        {
            List<Account> known = new List<Account>();
            lock (acctLock)
            {
                foreach (KeyValuePair<string, Account> pair in accounts)
                {
                    known.Add(pair.Value);
                }
                accounts = new Dictionary<string, Account>();
            }
            for (int n = 0; n < known.Count; n++)
            {
                DetachAccount(known[n]);
            }
        }

        /// <summary>
        /// Exact name first, then a case-insensitive match.
        /// </summary>
        private Account FindAccount(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            lock (acctLock)
            {
                Account found;
                if (accounts.TryGetValue(name, out found))
                {
                    return found;
                }
                foreach (KeyValuePair<string, Account> pair in accounts)
                {
                    if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return pair.Value;
                    }
                }
            }
            return null;
        }

        // ---------------- Accounts, sim availability and orders ----------------

        private void OnAccountStatus(object sender, AccountStatusEventArgs e)
        {
            // Only sets flags; the rescan and accounts frame happen on the writer thread.
            accountsRescan = true;
            accountsDirty = true;
        }

        private void OnConnectionStatus(object sender, ConnectionStatusEventArgs e)
        {
            accountsRescan = true;
            accountsDirty = true;
        }

        private void OnAccountItem(object sender, AccountItemEventArgs e)
        {
            accountsDirty = true;
        }

        // Re-enumerates Account.All at most every AccountRescanSec, plus
        // whenever NinjaTrader reports an account or connection change.
        private void MaybeRescanAccounts()
        {
            DateTime now = DateTime.UtcNow;
            // A rescan is due when an event asked for one or AccountRescanSec has passed since the
            // last.
            bool due = accountsRescan || (now - lastRescan).TotalSeconds >= AccountRescanSec;
            if (!due)
            {
                return;
            }
            accountsRescan = false;
            lastRescan = now;

            // Re-hooking here is a no-op once hooked; it only matters when an earlier hook attempt
            // failed.
            HookAccountEvents();
            RescanAccounts();
            // A position snapshot follows every rescan, so positions are re-sent at least every
            // AccountRescanSec while the link is up.
            SendPositionSnapshot();
        }

        // Per-account, per-instrument net position. Emitted as control-queue
        // frames so a reconnecting client re-syncs its positions and P&L
        // from truth instead of trusting a cached value.
        private void SendPositionSnapshot()
        {
            // Nothing is sent while the link is down; posSeen is kept as it is, so the next
            // snapshot still clears positions that went flat.
            if (!linkUp)
            {
                return;
            }

            List<Account> known = new List<Account>();
            lock (acctLock)
            {
                foreach (KeyValuePair<string, Account> pair in accounts)
                {
                    known.Add(pair.Value);
                }
            }

            Dictionary<string, bool> sentNow = new Dictionary<string, bool>();
            Dictionary<string, bool> accountSeen = new Dictionary<string, bool>();
            List<PosRow> rows = new List<PosRow>();
            for (int n = 0; n < known.Count; n++)
            {
                Account acct = known[n];
                string acctName = SafeName(acct);
                if (acctName.Length == 0)
                {
                    continue;
                }
                try
                {
                    ICollection<Position> positions = acct.Positions;
                    // The account's position collection is locked while it is read and released
                    // before any frame is built.
                    lock (positions)
                    {
                        foreach (Position position in positions)
                        {
                            if (position == null || position.Instrument == null || position.MarketPosition == MarketPosition.Flat)
                            {
                                continue;
                            }
                            PosRow row = new PosRow();
                            row.Account = acctName;
                            row.Symbol = position.Instrument.FullName;
                            // Long positions are positive and shorts negative; a zero result is
                            // skipped like a flat position.
                            row.Qty = SignedQuantity(position.MarketPosition, position.Quantity);
                            if (row.Qty == 0)
                            {
                                continue;
                            }
                            try { row.Avg = position.AveragePrice; } catch (Exception) { }
                            try
                            {
                                // Double.MinValue is passed as the price for unrealized P&L in
                                // currency.
                                row.Unrealized = position.GetUnrealizedProfitLoss(PerformanceUnit.Currency, Double.MinValue);
                            }
                            catch (Exception) { }
                            rows.Add(row);
                        }
                    }
                    // Only accounts whose positions were read without error are marked seen; the
                    // flat reports below depend on this.
                    accountSeen[acctName] = true;
                }
                catch (Exception ex)
                {
                    Log("position snapshot failed for " + acctName + ": " + ex.Message);
                }
            }

            for (int i = 0; i < rows.Count; i++)
            {
                string key = PosKey(rows[i].Account, rows[i].Symbol);
                sentNow[key] = true;
                EmitPosition(rows[i].Account, rows[i].Symbol, rows[i].Qty, rows[i].Avg, rows[i].Unrealized);
            }

            // Anything sent before but missing from the snapshot is now
            // flat: report qty=0 once so the client clears it. Keys whose
            // account could not be read stay silent and are kept.
            Dictionary<string, bool> previous = new Dictionary<string, bool>(sentNow);
            foreach (KeyValuePair<string, bool> pair in posSeen)
            {
                if (sentNow.ContainsKey(pair.Key))
                {
                    continue;
                }
                int split = pair.Key.IndexOf(PosSep, StringComparison.Ordinal);
                // A key without PosSep after its first character cannot be split and is skipped.
                if (split <= 0)
                {
                    continue;
                }
                string acct = pair.Key.Substring(0, split);
                // The account could not be read this time, so its old key is kept rather than
                // reported flat.
                if (!accountSeen.ContainsKey(acct))
                {
                    previous[pair.Key] = true;
                    continue;
                }
                // The account was read and this position is gone: one qty 0 frame, after which the
                // key is dropped from posSeen.
                EmitPosition(acct, pair.Key.Substring(split + 1), 0, 0, 0);
            }
            posSeen.Clear();
            foreach (KeyValuePair<string, bool> pair in previous)
            {
                posSeen[pair.Key] = true;
            }
        }

        /// <summary>
        /// The snapshot splits at the first PosSep to get the account name back.
        /// </summary>
        private static string PosKey(string account, string symbol)
        {
            return account + PosSep + symbol;
        }

        /// <summary>
        /// Flat rows carry 0 for average and unrealized; Safe turns NaN or infinity into 0 so the
        /// frame stays valid JSON.
        /// </summary>
        private void EmitPosition(string account, string symbol, int qty, double avg, double unrealized)
        {
            StringBuilder sb = NewObject("pos");
            Field(sb, "account", account);
            Field(sb, "symbol", symbol);
            Field(sb, "qty", (long)qty);
            Field(sb, "avg", qty == 0 ? 0.0 : Safe(avg));
            Field(sb, "unrealized", qty == 0 ? 0.0 : Safe(unrealized));
            Field(sb, "ts", NowMs());
            EnqueueControl(Close(sb));
        }

        // Sends the accounts frame now if something changed, at most once
        // per AccountsThrottleMs.
        private void MaybeSendAccounts()
        {
            // Skipped while the link is down or nothing changed.
            if (!linkUp || !accountsDirty)
            {
                return;
            }
            bool throttled;
            lock (acctLock)
            {
                throttled = (DateTime.UtcNow - lastAccountsSent).TotalMilliseconds < AccountsThrottleMs;
            }
            if (throttled)
            {
                return;
            }
            // The dirty flag is cleared only after the frame is queued.
            SendAccounts();
            accountsDirty = false;
        }

        /// <summary>
        /// Copies the account list and stamps the send time under acctLock, then builds the frame
        /// without the lock.
        /// </summary>
        private void SendAccounts()
        {
            List<Account> known = new List<Account>();
            lock (acctLock)
            {
                foreach (KeyValuePair<string, Account> pair in accounts)
                {
                    known.Add(pair.Value);
                }
                lastAccountsSent = DateTime.UtcNow;
            }

            StringBuilder sb = NewObject("accounts");
            Field(sb, "ts", ToEpochMs(DateTime.Now));
            sb.Append(",\"accounts\":[");
            int emitted = 0;
            for (int n = 0; n < known.Count; n++)
            {
                string item = AccountJson(known[n]);
                // Accounts without a name give null and are left out.
                if (item == null)
                {
                    continue;
                }
                if (emitted > 0)
                {
                    sb.Append(',');
                }
                sb.Append(item);
                emitted++;
            }
            sb.Append(']');
            EnqueueControl(Close(sb));
        }

        /// <summary>
        /// Joins the non-null values' names with CAP_SEP; for example Market and Limit give
        /// "Market|Limit", and null gives an empty string.
        /// </summary>
        private static string NamesOf(Array values)
        {
            if (values == null)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder(96);
            for (int n = 0; n < values.Length; n++)
            {
                object value = values.GetValue(n);
                if (value == null)
                {
                    continue;
                }
                if (sb.Length > 0)
                {
                    sb.Append(CAP_SEP);
                }
                sb.Append(value.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Empty when the account has no connection or reading it throws; the same holds for the
        /// tifs and order type helpers below.
        /// </summary>
        private static string FeatureText(Account account)
        {
            try
            {
                Connection connection = account.Connection;
                return connection == null ? "" : NamesOf(connection.Features);
            }
            catch (Exception) { return ""; }
        }

        private static string TifsText(Account account)
        {
            try
            {
                Connection connection = account.Connection;
                return connection == null ? "" : NamesOf(connection.TimeInForces);
            }
            catch (Exception) { return ""; }
        }

        private static string OrderTypesText(Account account)
        {
            try
            {
                Connection connection = account.Connection;
                return connection == null ? "" : NamesOf(connection.OrderTypes);
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// One JSON object for an account, or null without a name. Money values use the account's
        /// denomination and fall back to 0 when NinjaTrader cannot supply them.
        /// </summary>
        private string AccountJson(Account account)
        {
            if (account == null)
            {
                return null;
            }
            string name = SafeName(account);
            if (name.Length == 0)
            {
                return null;
            }
            // Falls back to US dollars when the denomination cannot be read.
            Currency denomination = Currency.UsDollar;
            try { denomination = account.Denomination; } catch (Exception) { }

            StringBuilder sb = new StringBuilder(224);
            sb.Append("{\"name\":\"").Append(Escape(name)).Append('"');
            Field(sb, "provider", ProviderText(account));
            sb.Append(",\"sim\":").Append(IsSimAccount(account) ? "true" : "false");
            sb.Append(",\"connected\":").Append(IsConnected(account) ? "true" : "false");
            Field(sb, "currency", CurrencyCode(denomination));
            Field(sb, "cash", Safe(AccountValue(account, AccountItem.CashValue, denomination)));
            Field(sb, "realized", Safe(AccountValue(account, AccountItem.RealizedProfitLoss, denomination)));
            Field(sb, "unrealized", Safe(AccountValue(account, AccountItem.UnrealizedProfitLoss, denomination)));
            Field(sb, "buyingPower", Safe(AccountValue(account, AccountItem.BuyingPower, denomination)));
            Field(sb, "feat", FeatureText(account));
            Field(sb, "tifs", TifsText(account));
            Field(sb, "otypes", OrderTypesText(account));
            sb.Append('}');
            return sb.ToString();
        }

        private static double AccountValue(Account account, AccountItem item, Currency denomination)
        {
            try
            {
                // Any error reading the item gives 0.
                return account.Get(item, denomination);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Two steps: the name must look like a simulation account (Sim or Playback prefix, the
        /// legacy prefix, or the backtest name), and then the provider must be Playback or Replay
        /// or the connection must run in Simulation mode. A Sim-named account on a connection not
        /// in simulation mode is not counted as sim.
        /// </summary>
        private static bool IsSimAccount(Account account)
        {
            string name = SafeName(account);
            if (name.Length == 0)
            {
                return false;
            }
            bool byName = name.StartsWith("Sim", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("Playback", StringComparison.OrdinalIgnoreCase);
            if (!byName)
            {
                string legacy = Account.PFSimulationAccountPrefixLegacy;
                if (!string.IsNullOrEmpty(legacy) && name.StartsWith(legacy, StringComparison.OrdinalIgnoreCase))
                {
                    byName = true;
                }
            }
            if (!byName)
            {
                string backtest = Account.BackTestAccountName;
                if (!string.IsNullOrEmpty(backtest) && string.Equals(name, backtest, StringComparison.OrdinalIgnoreCase))
                {
                    byName = true;
                }
            }
            if (!byName)
            {
                return false;
            }
            try
            {
                Provider provider = account.Provider;
                if (provider == Provider.Playback || provider == Provider.Replay)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // If the provider cannot be read the account is not counted as sim.
                return false;
            }
            try
            {
                Connection connection = account.Connection;
                if (connection != null)
                {
                    ConnectOptions options = connection.Options;
                    if (options != null && options.Mode == Mode.Simulation)
                    {
                        return true;
                    }
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Connected means ConnectionStatus equals Connected; any error counts as not connected.
        /// </summary>
        private static bool IsConnected(Account account)
        {
            try
            {
                return account.ConnectionStatus == ConnectionStatus.Connected;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Prefers NinjaTrader's brand name for the provider, then the enum name, and "unknown"
        /// when the provider cannot be read.
        /// </summary>
        private static string ProviderText(Account account)
        {
            Provider provider;
            try
            {
                provider = account.Provider;
            }
            catch (Exception)
            {
                return "unknown";
            }
            try
            {
                string brand = ConnectOptions.GetBrandName(provider, true);
                if (!string.IsNullOrEmpty(brand))
                {
                    return brand;
                }
            }
            catch (Exception) { }
            return provider.ToString();
        }

        /// <summary>
        /// Never null: null accounts, null names and read errors all give an empty string, which
        /// callers treat as unusable.
        /// </summary>
        private static string SafeName(Account account)
        {
            if (account == null)
            {
                return string.Empty;
            }
            try
            {
                string name = account.Name;
                return name == null ? string.Empty : name;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// One log-friendly line with name, provider, sim flag and connection state.
        /// </summary>
        private static string Describe(Account account)
        {
            return SafeName(account) + " provider=" + ProviderText(account)
                + " sim=" + (IsSimAccount(account) ? "yes" : "no")
                + " connected=" + (IsConnected(account) ? "yes" : "no");
        }

        // ---------------- Order worker ----------------

        private void OrderWorkerLoop()
        {
            // Takes at most one command per 500 ms wait so running is checked regularly; a
            // completed collection ends the loop.
            while (running)
            {
                string frame = null;
                try
                {
                    if (!commands.TryTake(out frame, 500))
                    {
                        continue;
                    }
                }
                catch (Exception)
                {
                    break; // collection completed: shutting down
                }
                if (frame == null)
                {
                    continue;
                }
                try
                {
                    // Commands run one at a time in arrival order, so a cancel queued after a
                    // submit sees that order.
                    DispatchOrderCommand(frame);
                }
                catch (Exception ex)
                {
                    Log("order command error: " + ex.Message);
                    try
                    {
                        // A command that threw still gets its routed refusal, except accounts,
                        // which sends no routed frame.
                        string failedCmd = ExtractString(frame, "cmd");
                        if (failedCmd != null && failedCmd != "accounts")
                        {
                            EmitRouted(Text(ExtractString(frame, "ref")), false, "", "addon error: " + ex.Message);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        // Called from the socket reader thread - must never block.
        private bool QueueOrderCommand(string json)
        {
            // TryAdd without a timeout returns false at once when the backlog is full; after
            // CompleteAdding it throws and false is returned as well.
            try
            {
                return commands.TryAdd(json);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Order of checks: account first (unknown or not connected), then
        // the command's own validation. Accounts, positions, orders and
        // executions come back as control frames, every
        // submit/cancel/change/flatten gets exactly one ok-or-not routed
        // frame keyed by the client's "ref".
        private void DispatchOrderCommand(string json)
        {
            // A frame without a string cmd is ignored.
            string cmd = ExtractString(json, "cmd");
            if (cmd == null)
            {
                return;
            }
            // The accounts command needs no account and answers with the full accounts frame.
            if (cmd == "accounts")
            {
                SendAccounts();
                accountsDirty = false;
                return;
            }

            string reference = Text(ExtractString(json, "ref"));
            string accountName = Text(ExtractString(json, "account"));
            // Every other command needs a known, connected, not disabled account.
            Account account = FindAccount(accountName);
            if (account == null)
            {
                EmitRouted(reference, false, "", "unknown account: " + (accountName.Length > 0 ? accountName : "<missing>"));
                return;
            }
            if (!IsConnected(account))
            {
                string status = "unknown";
                try { status = account.ConnectionStatus.ToString(); } catch (Exception) { }
                EmitRouted(reference, false, "", "account " + accountName + " not connected (status=" + status + ")");
                return;
            }
            // If the account status cannot be read the check is skipped.
            try
            {
                if (account.AccountStatus == AccountStatus.Disabled)
                {
                    EmitRouted(reference, false, "", "account " + accountName + " is disabled");
                    return;
                }
            }
            catch (Exception) { }

            if (cmd == "order")
            {
                DoSubmit(json, reference, account, accountName);
            }
            else if (cmd == "cancel")
            {
                DoCancel(json, reference, account);
            }
            else if (cmd == "change")
            {
                DoChange(json, reference, account);
            }
            else if (cmd == "flatten")
            {
                DoFlatten(json, reference, account);
            }
            else if (cmd == "cancelall")
            {
                DoCancelAll(json, reference, account);
            }
            else if (cmd == "bracket")
            {
                DoBracket(json, reference, account, accountName);
            }
            else if (cmd == "cancelgroup")
            {
                DoCancelGroup(json, reference, account);
            }
            else if (cmd == "orders")
            {
                DoOrderSnapshot(reference, account);
            }
            else
            {
                EmitRouted(reference, false, "", "unknown order command: " + cmd);
            }
        }

        /// <summary>
        /// Validation order: instrument, action, order type, time in force, quantity, account
        /// support for the type, then the prices the type needs. Each refusal sends one routed
        /// frame with ok false and stops.
        /// </summary>
        private void DoSubmit(string json, string reference, Account account, string accountName)
        {
            string symbol = Text(ExtractString(json, "symbol"));
            Instrument instrument = ResolveInstrument(symbol);
            if (instrument == null || instrument.MasterInstrument == null)
            {
                EmitRouted(reference, false, "", "unknown instrument: " + (symbol.Length > 0 ? symbol : "<missing>"));
                return;
            }
            OrderAction action;
            if (!TryAction(Text(ExtractString(json, "action")), out action))
            {
                EmitRouted(reference, false, "", "unknown action: " + Text(ExtractString(json, "action")));
                return;
            }
            OrderType orderType;
            if (!TryOrderType(Text(ExtractString(json, "otype")), out orderType))
            {
                EmitRouted(reference, false, "", "unknown order type: " + Text(ExtractString(json, "otype")));
                return;
            }
            TimeInForce tif;
            if (!TryTif(Text(ExtractString(json, "tif")), out tif))
            {
                EmitRouted(reference, false, "", "unknown tif: " + Text(ExtractString(json, "tif")));
                return;
            }
            // Rounded with Math.Round's default to-even rule, so 2.5 gives 2 and 3.5 gives 4; a
            // missing qty is 0 and fails CheckQuantity.
            int qty = (int)Math.Round(ExtractNumber(json, "qty", 0));
            string qtyError = CheckQuantity(account, qty);
            if (qtyError != null)
            {
                EmitRouted(reference, false, "", qtyError);
                return;
            }
            // If the support check itself throws, the order is not refused for it.
            try
            {
                if (!account.IsOrderTypeSupported(orderType))
                {
                    EmitRouted(reference, false, "", accountName + " does not support " + OrderTypeText(orderType) + " orders");
                    return;
                }
            }
            catch (Exception) { }

            MasterInstrument master = instrument.MasterInstrument;
            double limit = ExtractNumber(json, "limit", 0);
            double stop = ExtractNumber(json, "stop", 0);
            // Positive prices are rounded with the instrument's RoundToTickSize; zero or negative
            // means not given.
            if (limit > 0)
            {
                limit = master.RoundToTickSize(limit);
            }
            if (stop > 0)
            {
                stop = master.RoundToTickSize(stop);
            }
            // Market orders never carry a limit or stop price.
            if (orderType == OrderType.Market)
            {
                limit = 0;
                stop = 0;
            }
            // Limit and stop-limit orders need a positive limit price after rounding.
            if ((orderType == OrderType.Limit || orderType == OrderType.StopLimit) && limit <= 0)
            {
                EmitRouted(reference, false, "", "limit price required for " + OrderTypeText(orderType));
                return;
            }
            // Stop-market and stop-limit orders need a positive stop price after rounding.
            if (orderType == OrderType.StopMarket || orderType == OrderType.StopLimit)
            {
                if (stop <= 0)
                {
                    EmitRouted(reference, false, "", "stop price required for " + OrderTypeText(orderType));
                    return;
                }
            }

            string ocoId = Text(ExtractString(json, "oco"));
            string label = Text(ExtractString(json, "label"));
            // Orders without a label get the default name.
            if (label.Length == 0)
            {
                label = "DeepWeb";
            }

            Order order = null;
            try
            {
                // Created as a manual-entry order with Globals.MaxDate as the good-till date.
                order = account.CreateOrder(instrument, action, orderType, OrderEntry.Manual,
                    tif, qty, limit, stop, ocoId, label, Globals.MaxDate, null);
            }
            catch (Exception ex)
            {
                EmitRouted(reference, false, "", "CreateOrder refused: " + ex.Message);
                return;
            }
            if (order == null)
            {
                EmitRouted(reference, false, "", "NinjaTrader returned no order");
                return;
            }

            // Registered before Submit so order events raised once it is submitted can already be
            // mapped back to the client's ref.
            RegisterOrder(reference, order);
            try
            {
                account.Submit(new Order[] { order });
            }
            catch (Exception ex)
            {
                // A failed Submit still reports the order's NinjaTrader id so the client can match
                // later events.
                EmitRouted(reference, false, NtIdOf(order), "Submit refused: " + ex.Message);
                return;
            }
            // The log marks sim versus live accounts using IsSimAccount.
            Log("routed " + OrderActionText(action) + " " + qty + " " + instrument.FullName
                + " " + OrderTypeText(orderType) + " to " + accountName
                + (IsSimAccount(account) ? " (sim)" : " (LIVE)") + " ref=" + reference);
            EmitRouted(reference, true, NtIdOf(order), "submitted");
        }

        /// <summary>
        /// The id may be the client's ref or NinjaTrader's order id; CheckWorking refuses unknown,
        /// foreign or finished orders.
        /// </summary>
        private void DoCancel(string json, string reference, Account account)
        {
            string key = Text(ExtractString(json, "id"));
            Order order = FindOrder(account, key);
            string gate = CheckWorking(order, account, key);
            if (gate != null)
            {
                EmitRouted(reference, false, key, gate);
                return;
            }
            string onBehalf = Text(ExtractString(json, "obo"));
            // Sets OnBehalfOf only when the command carries an obo value.
            if (onBehalf.Length > 0)
            {
                order.OnBehalfOf = onBehalf;
            }
            try
            {
                account.Cancel(new Order[] { order });
            }
            catch (Exception ex)
            {
                EmitRouted(reference, false, NtIdOf(order), "Cancel refused: " + ex.Message);
                return;
            }
            EmitRouted(reference, true, NtIdOf(order), "cancel submitted");
        }

        /// <summary>
        /// Quantity below 1 keeps the current quantity, and a zero limit or stop keeps the current
        /// price; positive prices are rounded to the instrument's tick size when it is known.
        /// </summary>
        private void DoChange(string json, string reference, Account account)
        {
            string key = Text(ExtractString(json, "id"));
            Order order = FindOrder(account, key);
            string gate = CheckWorking(order, account, key);
            if (gate != null)
            {
                EmitRouted(reference, false, key, gate);
                return;
            }
            int qty = (int)Math.Round(ExtractNumber(json, "qty", 0));
            double limit = ExtractNumber(json, "limit", 0);
            double stop = ExtractNumber(json, "stop", 0);
            try
            {
                MasterInstrument master = order.Instrument == null ? null : order.Instrument.MasterInstrument;
                if (qty >= 1)
                {
                    // A new quantity must pass the same limits as a fresh order.
                    string qtyError = CheckQuantity(account, qty);
                    if (qtyError != null)
                    {
                        EmitRouted(reference, false, NtIdOf(order), qtyError);
                        return;
                    }
                    order.QuantityChanged = qty;
                }
                else
                {
                    order.QuantityChanged = order.Quantity;
                }
                order.LimitPriceChanged = limit > 0
                    ? (master == null ? limit : master.RoundToTickSize(limit))
                    : order.LimitPrice;
                order.StopPriceChanged = stop > 0
                    ? (master == null ? stop : master.RoundToTickSize(stop))
                    : order.StopPrice;
                string onBehalf = Text(ExtractString(json, "obo"));
                if (onBehalf.Length > 0)
                {
                    order.OnBehalfOf = onBehalf;
                }
                // Sends the changed values through Account.Change; a failure is reported with the
                // order id.
                account.Change(new Order[] { order });
            }
            catch (Exception ex)
            {
                EmitRouted(reference, false, NtIdOf(order), "Change refused: " + ex.Message);
                return;
            }
            EmitRouted(reference, true, NtIdOf(order), "change submitted");
        }

        // symbol omitted = every open position (the "cover all" button);
        // given, only that instrument.
        private void DoFlatten(string json, string reference, Account account)
        {
            // With a symbol, only that instrument is flattened and only if the account holds it;
            // without one, every non-flat position is targeted.
            string symbol = Text(ExtractString(json, "symbol"));
            List<Instrument> targets = new List<Instrument>();
            if (symbol.Length > 0)
            {
                Instrument instrument = ResolveInstrument(symbol);
                if (instrument == null)
                {
                    EmitRouted(reference, false, "", "unknown instrument: " + symbol);
                    return;
                }
                // A flat instrument adds nothing, so the command succeeds with flattened=0.
                if (OpenQuantity(account, instrument) != 0)
                {
                    targets.Add(instrument);
                }
            }
            else
            {
                try
                {
                    ICollection<Position> positions = account.Positions;
                    lock (positions)
                    {
                        foreach (Position position in positions)
                        {
                            if (position == null || position.Instrument == null || position.MarketPosition == MarketPosition.Flat)
                            {
                                continue;
                            }
                            targets.Add(position.Instrument);
                        }
                    }
                }
                catch (Exception ex)
                {
                    EmitRouted(reference, false, "", "position scan failed: " + ex.Message);
                    return;
                }
            }
            if (targets.Count == 0)
            {
                // Nothing to flatten counts as success with count 0.
                EmitRouted(reference, true, "", "flattened=0", 0);
                return;
            }
            try
            {
                // One Account.Flatten call for all targets; the routed count is the number of
                // instruments targeted.
                account.Flatten(targets);
            }
            catch (Exception ex)
            {
                EmitRouted(reference, false, "", "Flatten refused: " + ex.Message);
                return;
            }
            Log("flattened " + targets.Count + " position(s) on " + SafeName(account));
            EmitRouted(reference, true, "", "flattened=" + targets.Count, targets.Count);
        }

        /// <summary>
        /// Builds a protective stop-market leg, a limit target leg, or both, with the same action,
        /// quantity and time in force, and submits them in one call.
        /// </summary>
        private void DoBracket(string json, string reference, Account account, string accountName)
        {
            string symbol = Text(ExtractString(json, "symbol"));
            Instrument instrument = ResolveInstrument(symbol);
            if (instrument == null || instrument.MasterInstrument == null)
            {
                EmitRouted(reference, false, "", "unknown instrument: " + (symbol.Length > 0 ? symbol : "<missing>"));
                return;
            }
            OrderAction action;
            if (!TryAction(Text(ExtractString(json, "action")), out action))
            {
                EmitRouted(reference, false, "", "unknown action: " + Text(ExtractString(json, "action")));
                return;
            }
            TimeInForce tif;
            if (!TryTif(Text(ExtractString(json, "tif")), out tif))
            {
                EmitRouted(reference, false, "", "unknown tif: " + Text(ExtractString(json, "tif")));
                return;
            }
            int qty = (int)Math.Round(ExtractNumber(json, "qty", 0));
            string qtyError = CheckQuantity(account, qty);
            if (qtyError != null)
            {
                EmitRouted(reference, false, "", qtyError);
                return;
            }
            MasterInstrument master = instrument.MasterInstrument;
            double slPrice = ExtractNumber(json, "slPrice", 0);
            double tpPrice = ExtractNumber(json, "tpPrice", 0);
            // Prices are rounded to the instrument's tick size; at least one leg must have a
            // positive price.
            if (slPrice > 0) slPrice = master.RoundToTickSize(slPrice);
            if (tpPrice > 0) tpPrice = master.RoundToTickSize(tpPrice);
            if (slPrice <= 0 && tpPrice <= 0)
            {
                EmitRouted(reference, false, "", "a bracket needs a stop price, a target price or both");
                return;
            }
            string group = Text(ExtractString(json, "group"));
            string onBehalf = Text(ExtractString(json, "obo"));
            string slRef = Text(ExtractString(json, "slRef"));
            string tpRef = Text(ExtractString(json, "tpRef"));
            string slName = Text(ExtractString(json, "slName"));
            string tpName = Text(ExtractString(json, "tpName"));
            if (slName.Length == 0) slName = "DeepWeb";
            if (tpName.Length == 0) tpName = "DeepWeb";
            // The legs share an OCO id, the group text, only when both exist; a single leg carries
            // no OCO id.
            bool oco = slPrice > 0 && tpPrice > 0;
            string ocoId = oco ? group : "";
            try
            {
                // Each leg's order type must be supported by the account; a failing check is
                // ignored.
                if (slPrice > 0 && !account.IsOrderTypeSupported(OrderType.StopMarket))
                {
                    EmitRouted(reference, false, "", accountName + " does not support stop market orders");
                    return;
                }
                if (tpPrice > 0 && !account.IsOrderTypeSupported(OrderType.Limit))
                {
                    EmitRouted(reference, false, "", accountName + " does not support limit orders");
                    return;
                }
            }
            catch (Exception) { }
            List<Order> built = new List<Order>();
            List<string> builtRefs = new List<string>();
            try
            {
                if (slPrice > 0)
                {
                    Order stopOrder = account.CreateOrder(instrument, action, OrderType.StopMarket, OrderEntry.Manual, tif, qty, 0, slPrice, ocoId, slName, Globals.MaxDate, null);
                    // A null leg from CreateOrder ends the command with a refusal; nothing is
                    // submitted, not even a leg already built.
                    if (stopOrder == null) { EmitRouted(reference, false, "", "NinjaTrader returned no stop order"); return; }
                    if (onBehalf.Length > 0) stopOrder.OnBehalfOf = onBehalf;
                    built.Add(stopOrder);
                    builtRefs.Add(slRef);
                }
                if (tpPrice > 0)
                {
                    Order targetOrder = account.CreateOrder(instrument, action, OrderType.Limit, OrderEntry.Manual, tif, qty, tpPrice, 0, ocoId, tpName, Globals.MaxDate, null);
                    if (targetOrder == null) { EmitRouted(reference, false, "", "NinjaTrader returned no target order"); return; }
                    if (onBehalf.Length > 0) targetOrder.OnBehalfOf = onBehalf;
                    built.Add(targetOrder);
                    builtRefs.Add(tpRef);
                }
            }
            catch (Exception ex)
            {
                EmitRouted(reference, false, "", "CreateOrder refused: " + ex.Message);
                return;
            }
            // Legs are tracked only when the client gave them a ref.
            for (int n = 0; n < built.Count; n++)
            {
                if (builtRefs[n].Length > 0)
                {
                    RegisterOrder(builtRefs[n], built[n]);
                }
            }
            try
            {
                // Both legs go in one Submit call.
                account.Submit(built.ToArray());
            }
            catch (Exception ex)
            {
                EmitRouted(reference, false, "", "Bracket refused: " + ex.Message);
                return;
            }
            Log("bracket " + OrderActionText(action) + " " + qty + " " + instrument.FullName
                + " stop=" + Fmt(slPrice) + " target=" + Fmt(tpPrice) + " oco=" + (ocoId.Length > 0 ? ocoId : "<single leg>")
                + " to " + accountName + (IsSimAccount(account) ? " (sim)" : " (LIVE)") + " ref=" + reference);
            // The routed count is the number of legs submitted.
            EmitRouted(reference, true, "", "bracket submitted", built.Count);
        }

        /// <summary>
        /// Cancels every working order of the account whose OCO id equals the group or whose name
        /// starts with "dw:" followed by the group and a colon; for group g7 that prefix is
        /// "dw:g7:".
        /// </summary>
        private void DoCancelGroup(string json, string reference, Account account)
        {
            string group = Text(ExtractString(json, "group"));
            if (group.Length == 0)
            {
                EmitRouted(reference, false, "", "cancelgroup needs a group");
                return;
            }
            string onBehalf = Text(ExtractString(json, "obo"));
            List<Order> targets = new List<Order>();
            try
            {
                ICollection<Order> open = account.Orders;
                lock (open)
                {
                    // Orders in a terminal state are skipped.
                    foreach (Order order in open)
                    {
                        if (order == null || Order.IsTerminalState(order.OrderState))
                        {
                            continue;
                        }
                        bool byRef = order.Oco != null && order.Oco.Length > 0 && order.Oco == group;
                        bool byTag = order.Name != null && order.Name.StartsWith("dw:" + group + ":", StringComparison.Ordinal);
                        if (byRef || byTag)
                        {
                            targets.Add(order);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EmitRouted(reference, false, "", "order scan failed: " + ex.Message);
                return;
            }
            if (targets.Count == 0)
            {
                // An empty match counts as success with count 0.
                EmitRouted(reference, true, "", "cancelled=0", 0);
                return;
            }
            try
            {
                for (int n = 0; n < targets.Count; n++)
                {
                    if (onBehalf.Length > 0)
                    {
                        targets[n].OnBehalfOf = onBehalf;
                    }
                }
                account.Cancel(targets.ToArray());
            }
            catch (Exception ex)
            {
                EmitRouted(reference, false, "", "CancelGroup refused: " + ex.Message);
                return;
            }
            Log("cancelled group " + group + " (" + targets.Count + " order(s)) on " + SafeName(account));
            EmitRouted(reference, true, "", "cancelled=" + targets.Count, targets.Count);
        }

        // Sends one frame per working order on the account, then a single
        // terminal frame carrying the count - the client must never infer an
        // empty order book from a missing child frame.
        private void DoOrderSnapshot(string reference, Account account)
        {
            // Builds every order line while the account's order collection is locked, then queues
            // them after the lock is released.
            List<string> lines = new List<string>();
            try
            {
                ICollection<Order> open = account.Orders;
                lock (open)
                {
                    foreach (Order order in open)
                    {
                        if (order == null || Order.IsTerminalState(order.OrderState))
                        {
                            continue;
                        }
                        lines.Add(OrderSnapshotLine(account, order));
                    }
                }
            }
            catch (Exception ex)
            {
                EmitRouted(reference, false, "", "order scan failed: " + ex.Message);
                return;
            }
            // Order lines first, then the closing orders frame with the count, then the routed
            // receipt, all on the control queue so they reach the client in that order.
            for (int n = 0; n < lines.Count; n++)
            {
                EnqueueControl(lines[n]);
            }
            StringBuilder sb = NewObject("orders");
            Field(sb, "account", SafeName(account));
            Field(sb, "count", (long)lines.Count);
            FieldBool(sb, "complete", true);
            Field(sb, "ts", NowMs());
            EnqueueControl(Close(sb));
            EmitRouted(reference, true, "", "orders=" + lines.Count, lines.Count);
        }

        /// <summary>
        /// Same fields as OnAccountOrder's frame, with snap true and msg and ntTime left empty.
        /// </summary>
        private string OrderSnapshotLine(Account account, Order order)
        {
            string ntId = NtIdOf(order);
            string clientRef = string.Empty;
            long id = -1;
            try { id = order.Id; } catch (Exception) { }
            if (id >= 0)
            {
                // Refreshes the id-to-order mapping for orders this bridge tracks and picks up the
                // client ref when there is one.
                LearnNtId(id, ntId);
                clientRef = RefOf(id);
            }
            StringBuilder sb = NewObject("order");
            Field(sb, "account", SafeName(account));
            Field(sb, "id", ntId);
            Field(sb, "ref", clientRef);
            Field(sb, "symbol", SymbolOf(order));
            Field(sb, "action", OrderActionText(order.OrderAction));
            Field(sb, "otype", OrderTypeText(order.OrderType));
            Field(sb, "qty", (long)order.Quantity);
            Field(sb, "filled", (long)order.Filled);
            Field(sb, "limit", Safe(order.LimitPrice));
            Field(sb, "stop", Safe(order.StopPrice));
            Field(sb, "tif", TifText(order.TimeInForce));
            Field(sb, "state", order.OrderState.ToString());
            Field(sb, "oco", order.Oco == null ? "" : order.Oco);
            Field(sb, "msg", "");
            Field(sb, "ts", NowMs());
            Field(sb, "ntTime", "");
            Field(sb, "oname", NameOf(order));
            FieldBool(sb, "simStop", IsSimStop(order));
            FieldBool(sb, "snap", true);
            return Close(sb);
        }

        /// <summary>
        /// With a symbol the working orders of that instrument are cancelled through
        /// CancelAllOrders; without one the collected orders are cancelled directly. The routed
        /// count is the number collected.
        /// </summary>
        private void DoCancelAll(string json, string reference, Account account)
        {
            string symbol = Text(ExtractString(json, "symbol"));
            Instrument instrument = null;
            if (symbol.Length > 0)
            {
                instrument = ResolveInstrument(symbol);
                if (instrument == null)
                {
                    EmitRouted(reference, false, "", "unknown instrument: " + symbol);
                    return;
                }
            }
            List<Order> targets = new List<Order>();
            try
            {
                ICollection<Order> open = account.Orders;
                lock (open)
                {
                    foreach (Order order in open)
                    {
                        if (order == null || Order.IsTerminalState(order.OrderState))
                        {
                            continue;
                        }
                        // Instruments are compared by Id.
                        if (instrument != null && (order.Instrument == null || order.Instrument.Id != instrument.Id))
                        {
                            continue;
                        }
                        targets.Add(order);
                    }
                }
            }
            catch (Exception ex)
            {
                EmitRouted(reference, false, "", "order scan failed: " + ex.Message);
                return;
            }
            if (targets.Count == 0)
            {
                EmitRouted(reference, true, "", "cancelled=0", 0);
                return;
            }
            string onBehalf = Text(ExtractString(json, "obo"));
            // obo is applied to the collected orders before either cancel path.
            for (int n = 0; n < targets.Count; n++)
            {
                if (onBehalf.Length > 0)
                {
                    targets[n].OnBehalfOf = onBehalf;
                }
            }
            try
            {
                if (instrument != null)
                {
                    account.CancelAllOrders(instrument);
                }
                else
                {
                    account.Cancel(targets.ToArray());
                }
            }
            catch (Exception ex)
            {
                EmitRouted(reference, false, "", "CancelAll refused: " + ex.Message);
                return;
            }
            Log("cancelled " + targets.Count + " working order(s) on " + SafeName(account));
            EmitRouted(reference, true, "", "cancelled=" + targets.Count, targets.Count);
        }

        // qty must lie in 1..5000 (addon cap) and within the account's own
        // MaxOrderSize when that is set
        private static string CheckQuantity(Account account, int qty)
        {
            // Checks the add-on cap first, then the account's own MaxOrderSize.
            if (qty < 1)
            {
                return "quantity must be at least 1, got " + qty;
            }
            if (qty > MaxOrderQty)
            {
                return "quantity " + qty + " above addon cap " + MaxOrderQty;
            }
            try
            {
                // A MaxOrderSize of 0 or less means no account limit; a read error skips the
                // check.
                int accountMax = account.MaxOrderSize;
                if (accountMax > 0 && qty > accountMax)
                {
                    return "quantity " + qty + " above account MaxOrderSize " + accountMax;
                }
            }
            catch (Exception) { }
            return null;
        }

        // null when the order may be changed or cancelled; otherwise the
        // client-visible reason why not
        private static string CheckWorking(Order order, Account account, string key)
        {
            if (order == null)
            {
                // Null order means neither the tracking maps nor the account's order list knew the
                // key.
                return "unknown order: " + (key.Length > 0 ? key : "<missing>");
            }
            try
            {
                // An order that belongs to another account object is refused, so one account's
                // command cannot touch another account's order.
                if (order.Account != null && !ReferenceEquals(order.Account, account))
                {
                    return "order " + key + " belongs to " + SafeName(order.Account);
                }
            }
            catch (Exception) { }
            try
            {
                // Filled, cancelled and rejected orders are refused with their state in the
                // message.
                if (Order.IsTerminalState(order.OrderState))
                {
                    return "order " + key + " already " + order.OrderState.ToString();
                }
            }
            catch (Exception) { }
            return null;
        }

        // null when the symbol does not resolve to a usable instrument
        private static Instrument ResolveInstrument(string symbol)
        {
            // Empty symbol, unknown symbol, a missing master instrument or any lookup error all
            // give null.
            if (string.IsNullOrEmpty(symbol))
            {
                return null;
            }
            try
            {
                Instrument found = Instrument.GetInstrument(symbol, false);
                if (found == null || found.MasterInstrument == null)
                {
                    return null;
                }
                return found;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Signed open quantity for one instrument on the account (0 if flat).
        private static int OpenQuantity(Account account, Instrument instrument)
        {
            try
            {
                ICollection<Position> positions = account.Positions;
                lock (positions)
                {
                    foreach (Position position in positions)
                    {
                        // Returns the first position on the instrument, matched by Id; errors and
                        // no match give 0.
                        if (position != null && position.Instrument != null && position.Instrument.Id == instrument.Id)
                        {
                            return SignedQuantity(position.MarketPosition, position.Quantity);
                        }
                    }
                }
            }
            catch (Exception) { }
            return 0;
        }

        private static int SignedQuantity(MarketPosition marketPosition, int quantity)
        {
            // Short 3 becomes -3, long 3 stays 3, flat is always 0.
            if (marketPosition == MarketPosition.Short)
            {
                return -quantity;
            }
            if (marketPosition == MarketPosition.Flat)
            {
                return 0;
            }
            return quantity;
        }

        /// <summary>
        /// Adds or refreshes an order in the tracking maps; the ref maps are only written when a
        /// ref was given.
        /// </summary>
        private void RegisterOrder(string reference, Order order)
        {
            long id;
            try
            {
                id = order.Id;
            }
            catch (Exception)
            {
                return;
            }
            lock (orderLock)
            {
                if (reference.Length > 0)
                {
                    refToId[reference] = id;
                    idToRef[id] = reference;
                }
                orderById[id] = order;
                // Remove and re-add moves the id to the newest end, so an order registered again
                // is evicted last.
                orderAges.Remove(id);
                orderAges.Add(id);
                // Evicts oldest first until the count fits; the 2,001st tracked order drops the
                // first.
                while (orderAges.Count > MaxTrackedOrders)
                {
                    Forget(orderAges[0]);
                }
            }
        }

        /// <summary>
        /// Must be called under orderLock; it clears the id from every tracking map, including the
        /// NinjaTrader id index.
        /// </summary>
        private void Forget(long id)
        {
            orderAges.Remove(id);
            string reference;
            if (idToRef.TryGetValue(id, out reference))
            {
                refToId.Remove(reference);
            }
            idToRef.Remove(id);
            orderById.Remove(id);
            string ntId;
            if (ntIdById.TryGetValue(id, out ntId))
            {
                ntIdToId.Remove(ntId);
            }
            ntIdById.Remove(id);
        }

        // The client's ref is found first; NinjaTrader's own OrderId string
        // (echoed back as `id` in our events) works for every order this
        // add-on has seen, including ones submitted outside the client.
        private Order FindOrder(Account account, string key)
        {
            // An empty key never matches.
            if (key.Length == 0)
            {
                return null;
            }
            Order found = null;
            lock (orderLock)
            {
                long id;
                // NinjaTrader's order id is checked before the client ref, then both fall back to
                // the account's own order list.
                if (ntIdToId.TryGetValue(key, out id))
                {
                    orderById.TryGetValue(id, out found);
                }
                if (found == null && refToId.TryGetValue(key, out id))
                {
                    orderById.TryGetValue(id, out found);
                }
            }
            if (found != null)
            {
                return found;
            }
            try
            {
                IList<Order> open = account.Orders;
                lock (open)
                {
                    // The account's order list is locked while Account.FindOrderById searches it.
                    found = Account.FindOrderById(open, key);
                }
            }
            catch (Exception) { }
            return found;
        }

        private string NtIdOf(Order order)
        {
            if (order == null)
            {
                return string.Empty;
            }
            // Empty when the order is null, has no OrderId or reading it throws.
            try
            {
                string id = order.OrderId;
                return id == null ? string.Empty : id;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Empty string when the order was not registered with a ref.
        /// </summary>
        private string RefOf(long id)
        {
            lock (orderLock)
            {
                string reference;
                if (idToRef.TryGetValue(id, out reference) && reference != null)
                {
                    return reference;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Keeps ntIdById and ntIdToId in step when the NinjaTrader id of a tracked order changes:
        /// the old string leaves the index before the new one is added.
        /// </summary>
        private void LearnNtId(long id, string ntId)
        {
            // An empty NinjaTrader id is never indexed.
            if (ntId.Length == 0)
            {
                return;
            }
            lock (orderLock)
            {
                if (!orderById.ContainsKey(id))
                {
                    return; // not one of ours - pass-through working orders stay untracked
                }
                string previous;
                if (ntIdById.TryGetValue(id, out previous) && previous == ntId)
                {
                    return;
                }
                if (previous != null)
                {
                    ntIdToId.Remove(previous);
                }
                ntIdById[id] = ntId;
                ntIdToId[ntId] = id;
            }
        }

        // ---------------- NinjaTrader account callbacks ----------------
        // Called on NinjaTrader's own dispatcher thread - only queueing.

        private void OnAccountOrder(object sender, OrderEventArgs e)
        {
            // Builds one order frame per NinjaTrader order update and puts it on the control
            // queue; nothing else is done on NinjaTrader's thread.
            try
            {
                if (e == null)
                {
                    return;
                }
                Order order = e.Order;
                // Uses the sender as the account when it is one, else the order's own account.
                Account acct = sender as Account;
                if (acct == null && order != null)
                {
                    acct = order.Account;
                }
                // Prefers the id carried by the event, falling back to the order's current
                // OrderId.
                string ntId = Text(e.OrderId);
                if (ntId.Length == 0)
                {
                    ntId = NtIdOf(order);
                }
                string clientRef = string.Empty;
                if (order != null)
                {
                    long id = -1;
                    try { id = order.Id; } catch (Exception) { }
                    if (id >= 0)
                    {
                        LearnNtId(id, ntId);
                        clientRef = RefOf(id);
                    }
                }

                StringBuilder sb = NewObject("order");
                Field(sb, "account", SafeName(acct));
                Field(sb, "id", ntId);
                Field(sb, "ref", clientRef);
                Field(sb, "symbol", SymbolOf(order));
                Field(sb, "action", order == null ? "" : OrderActionText(order.OrderAction));
                Field(sb, "otype", order == null ? "" : OrderTypeText(order.OrderType));
                // Event quantity when positive, else the order's quantity, else 0.
                Field(sb, "qty", (long)(e.Quantity > 0 ? e.Quantity : (order == null ? 0 : order.Quantity)));
                Field(sb, "filled", (long)e.Filled);
                Field(sb, "limit", Safe(e.LimitPrice));
                Field(sb, "stop", Safe(e.StopPrice));
                Field(sb, "tif", order == null ? "" : TifText(order.TimeInForce));
                Field(sb, "state", e.OrderState.ToString());
                Field(sb, "oco", order == null || order.Oco == null ? "" : order.Oco);
                Field(sb, "msg", OrderMessage(e));
                Field(sb, "ts", NowMs());
                Field(sb, "ntTime", NtTimeText(e.Time));
                Field(sb, "oname", NameOf(order));
                FieldBool(sb, "simStop", IsSimStop(order));
                FieldBool(sb, "snap", false);
                EnqueueControl(Close(sb));
            }
            catch (Exception ex)
            {
                Log("order update error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends one exec frame per new or updated execution; Remove events are ignored.
        /// </summary>
        private void OnAccountExecution(object sender, ExecutionEventArgs e)
        {
            try
            {
                if (e == null || e.Operation == Operation.Remove)
                {
                    return;
                }
                Execution execution = e.Execution;
                if (execution == null)
                {
                    return;
                }
                Account acct = sender as Account;
                if (acct == null)
                {
                    acct = execution.Account;
                }
                string symbol = string.Empty;
                double commission = 0;
                // Symbol and commission fall back to empty and 0 when they cannot be read.
                try
                {
                    if (execution.Instrument != null)
                    {
                        symbol = execution.Instrument.FullName;
                    }
                    commission = execution.Commission;
                }
                catch (Exception) { }

                StringBuilder sb = NewObject("exec");
                Field(sb, "account", SafeName(acct));
                Field(sb, "id", Text(e.ExecutionId));
                Field(sb, "orderId", Text(e.OrderId));
                Field(sb, "symbol", symbol);
                // Side comes from the execution's MarketPosition: Short is reported as sell,
                // anything else as buy.
                Field(sb, "action", e.MarketPosition == MarketPosition.Short ? "sell" : "buy");
                Field(sb, "qty", (long)e.Quantity);
                Field(sb, "price", Safe(e.Price));
                Field(sb, "commission", Safe(commission));
                Field(sb, "ts", NowMs());
                Field(sb, "ntTime", NtTimeText(e.Time));
                EnqueueControl(Close(sb));
            }
            catch (Exception ex)
            {
                Log("execution update error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends one position frame per NinjaTrader position update; a Remove reports qty 0, and
        /// unrealized P&amp;L is only computed for non-flat positions.
        /// </summary>
        private void OnAccountPosition(object sender, PositionEventArgs e)
        {
            try
            {
                if (e == null)
                {
                    return;
                }
                Position position = e.Position;
                if (position == null || position.Instrument == null)
                {
                    return;
                }
                Account acct = sender as Account;
                if (acct == null)
                {
                    acct = position.Account;
                }
                int qty = e.Operation == Operation.Remove
                    ? 0
                    : SignedQuantity(e.MarketPosition, e.Quantity);
                double unrealized = 0;
                if (qty != 0)
                {
                    try
                    {
                        unrealized = position.GetUnrealizedProfitLoss(PerformanceUnit.Currency, Double.MinValue);
                    }
                    catch (Exception) { }
                }
                EmitPosition(SafeName(acct), position.Instrument.FullName, qty, e.AveragePrice, unrealized);
            }
            catch (Exception ex)
            {
                Log("position update error: " + ex.Message);
            }
        }

        // Always goes through the control queue: a routing result must never
        // be dropped by data backpressure.
        private void EmitRouted(string reference, bool ok, string id, string msg)
        {
            // Overload that sends a count of 0.
            EmitRouted(reference, ok, id, msg, 0);
        }

        private void EmitRouted(string reference, bool ok, string id, string msg, int count)
        {
            // One routed receipt; refusals are also logged with the ref and message.
            StringBuilder sb = NewObject("routed");
            Field(sb, "ref", Text(reference));
            sb.Append(",\"ok\":").Append(ok ? "true" : "false");
            Field(sb, "id", Text(id));
            Field(sb, "msg", Text(msg));
            Field(sb, "count", (long)count);
            Field(sb, "ts", NowMs());
            EnqueueControl(Close(sb));
            if (!ok)
            {
                Log("refused ref=" + Text(reference) + ": " + Text(msg));
            }
        }

        /// <summary>
        /// DateTime.MinValue and formatting errors give an empty string; other times are formatted
        /// to the millisecond.
        /// </summary>
        private static string NtTimeText(DateTime time)
        {
            if (time == DateTime.MinValue)
            {
                return string.Empty;
            }
            try
            {
                return time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Empty when the order or its instrument is missing or reading it throws.
        /// </summary>
        private static string SymbolOf(Order order)
        {
            if (order == null)
            {
                return string.Empty;
            }
            try
            {
                return order.Instrument == null ? string.Empty : order.Instrument.FullName;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Comment alone when there is no error, error name alone when there is no comment,
        /// otherwise "Error: comment".
        /// </summary>
        private static string OrderMessage(OrderEventArgs e)
        {
            string comment = Text(e.Comment);
            ErrorCode error = ErrorCode.NoError;
            try { error = e.Error; } catch (Exception) { }
            if (error == ErrorCode.NoError)
            {
                return comment;
            }
            if (comment.Length == 0)
            {
                return error.ToString();
            }
            return error.ToString() + ": " + comment;
        }

        /// <summary>
        /// Accepts only buy and sell, case-insensitive.
        /// </summary>
        private static bool TryAction(string text, out OrderAction action)
        {
            action = OrderAction.Buy;
            if (string.Equals(text, "buy", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(text, "sell", StringComparison.OrdinalIgnoreCase))
            {
                action = OrderAction.Sell;
                return true;
            }
            return false;
        }

        // "mit" (market-if-touched) is reported in order events but never
        // accepted on submit here.
        private static bool TryOrderType(string text, out OrderType orderType)
        {
            // Maps market, limit, stop and stoplimit, case-insensitive; anything else is refused.
            orderType = OrderType.Market;
            if (string.Equals(text, "market", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(text, "limit", StringComparison.OrdinalIgnoreCase))
            {
                orderType = OrderType.Limit;
                return true;
            }
            if (string.Equals(text, "stop", StringComparison.OrdinalIgnoreCase))
            {
                orderType = OrderType.StopMarket;
                return true;
            }
            if (string.Equals(text, "stoplimit", StringComparison.OrdinalIgnoreCase))
            {
                orderType = OrderType.StopLimit;
                return true;
            }
            return false;
        }

        // absent = Day
        private static bool TryTif(string text, out TimeInForce tif)
        {
            // Accepts empty, day and gtc, case-insensitive; empty means Day.
            tif = TimeInForce.Day;
            if (text.Length == 0)
            {
                return true;
            }
            if (string.Equals(text, "day", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(text, "gtc", StringComparison.OrdinalIgnoreCase))
            {
                tif = TimeInForce.Gtc;
                return true;
            }
            return false;
        }

        /// <summary>
        /// SellShort is reported as sell; every other action, including buy-to-cover, as buy.
        /// </summary>
        private static string OrderActionText(OrderAction action)
        {
            if (action == OrderAction.Sell || action == OrderAction.SellShort)
            {
                return "sell";
            }
            return "buy";
        }

        /// <summary>
        /// Lowercase names matching what TryOrderType accepts, plus mit; other types use the
        /// lowercased enum name.
        /// </summary>
        private static string OrderTypeText(OrderType orderType)
        {
            if (orderType == OrderType.Market) return "market";
            if (orderType == OrderType.Limit) return "limit";
            if (orderType == OrderType.StopMarket) return "stop";
            if (orderType == OrderType.StopLimit) return "stoplimit";
            if (orderType == OrderType.MIT) return "mit";
            return orderType.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// gtc and day as TryTif spells them, others as the lowercased enum name.
        /// </summary>
        private static string TifText(TimeInForce tif)
        {
            if (tif == TimeInForce.Gtc) return "gtc";
            if (tif == TimeInForce.Day) return "day";
            return tif.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Maps NinjaTrader currencies to ISO codes; unlisted ones use the enum name.
        /// </summary>
        private static string CurrencyCode(Currency currency)
        {
            switch (currency)
            {
                case Currency.UsDollar: return "USD";
                case Currency.Euro: return "EUR";
                case Currency.BritishPound: return "GBP";
                case Currency.JapaneseYen: return "JPY";
                case Currency.SwissFranc: return "CHF";
                case Currency.CanadianDollar: return "CAD";
                case Currency.AustralianDollar: return "AUD";
                case Currency.NewZealandDollar: return "NZD";
                case Currency.HongKongDollar: return "HKD";
                case Currency.SingaporeDollar: return "SGD";
                case Currency.KoreanWon: return "KRW";
                case Currency.IndianRupee: return "INR";
                case Currency.SwedishKrona: return "SEK";
                case Currency.NorwegianKrone: return "NOK";
                case Currency.DanishKrone: return "DKK";
                case Currency.MexicanPeso: return "MXN";
                case Currency.BrazilianReal: return "BRL";
                case Currency.ChineseYuan: return "CNY";
                case Currency.MalaysianRinggit: return "MYR";
                case Currency.ThaiBaht: return "THB";
                case Currency.TaiwaneseDollar: return "TWD";
                case Currency.SouthAfricanRand: return "ZAR";
                case Currency.CzechKoruna: return "CZK";
                case Currency.HungarianForint: return "HUF";
                case Currency.PolishZloty: return "PLN";
                case Currency.TurkishLira: return "TRY";
                case Currency.IsraeliShekel: return "ILS";
                case Currency.RussianRuble: return "RUB";
                case Currency.SaudiRiyal: return "SAR";
                default: return currency.ToString();
            }
        }

        /// <summary>
        /// Null becomes empty and the rest is trimmed, so callers can test Length without null
        /// checks.
        /// </summary>
        private static string Text(string value)
        {
            return value == null ? string.Empty : value.Trim();
        }

        /// <summary>
        /// NaN and infinities become 0, since JSON has no literal for them.
        /// </summary>
        private static double Safe(double value)
        {
            if (Double.IsNaN(value) || Double.IsInfinity(value))
            {
                return 0;
            }
            return value;
        }

        // Periodic diagnostics line plus a status frame for the client.
        private void MaybeSendStatus()
        {
            // Rate-limited to one run per StatusEverySec, checked and stamped under statLock.
            DateTime now = DateTime.UtcNow;
            lock (statLock)
            {
                if ((now - lastStatus).TotalSeconds < StatusEverySec)
                {
                    return;
                }
                lastStatus = now;
            }

            // Snapshot the key set under subLock BEFORE taking statLock, so
            // there is exactly one lock order everywhere (subLock, then
            // statLock) and no modifier can deadlock against a snapshot
            // reader.
            List<string> keys = new List<string>();
            // Subscription names are copied under subLock and released before statLock is taken,
            // so the two are never held together here.
            lock (subLock)
            {
                foreach (KeyValuePair<string, Instrument> pair in subscribed)
                {
                    string name = pair.Key;
                    try
                    {
                        if (pair.Value != null)
                        {
                            name = pair.Value.FullName;
                        }
                    }
                    catch (Exception) { }
                    keys.Add(name);
                }
            }

            // Counters are read with Interlocked.Read so the 64-bit values are never torn.
            long trades = Interlocked.Read(ref tradesSeen);
            long quotes = Interlocked.Read(ref quotesSeen);
            long drop = Interlocked.Read(ref dropped);
            long dropCtl = Interlocked.Read(ref droppedControl);
            int queued = queue.Count;
            StringBuilder sb = NewObject("status");
            Field(sb, "trades", trades);
            Field(sb, "quotes", quotes);
            Field(sb, "dropped", drop);
            Field(sb, "droppedControl", dropCtl);
            Field(sb, "queue", (long)queued);
            sb.Append(",\"symbols\":[");

            StringBuilder detail = new StringBuilder(128);
            lock (statLock)
            {
                for (int n = 0; n < keys.Count; n++)
                {
                    bool hist;
                    histDone.TryGetValue(keys[n], out hist);
                    long ticks;
                    tradesBySymbol.TryGetValue(keys[n], out ticks);
                    bool depth;
                    // A symbol without a depthOk entry counts as having depth.
                    if (!depthOk.TryGetValue(keys[n], out depth))
                    {
                        depth = true;
                    }

                    if (n > 0)
                    {
                        sb.Append(',');
                        detail.Append(" | ");
                    }
                    sb.Append("{\"s\":\"").Append(Escape(keys[n])).Append("\",\"hist\":")
                        .Append(hist ? '1' : '0').Append(",\"depth\":").Append(depth ? '1' : '0')
                        .Append(",\"trades\":").Append(ticks.ToString(CultureInfo.InvariantCulture)).Append('}');

                    detail.Append(keys[n]).Append(" hist=").Append(hist ? "yes" : "no")
                        .Append(" trades=").Append(ticks.ToString(CultureInfo.InvariantCulture));
                    if (!depth)
                    {
                        detail.Append(" (no level 2)");
                    }
                    // "(loading)" marks symbols with an open backfill chain.
                    if (backfilling.ContainsKey(keys[n]))
                    {
                        detail.Append(" (loading)");
                    }
                }
            }
            sb.Append(']');
            Field(sb, "ts", NowMs());
            // The frame is only queued while the link is up; the log line is written either way.
            if (linkUp)
            {
                Enqueue(Close(sb));
            }

            Log("status link=" + (linkUp ? "up" : "down") + " subs=" + keys.Count
                + " trades=" + trades + " quotes=" + quotes + " dropped=" + drop
                + "/" + dropCtl + " queue=" + queued + " :: "
                + (keys.Count > 0 ? detail.ToString() : "no instruments subscribed yet"));
        }

        // Non-blocking: if the queue is full we drop (and count) rather than
        // stalling NinjaTrader's callback thread or allocating without end.
        private void Enqueue(string line)
        {
            // Nothing is queued after Stop.
            if (!running)
            {
                return;
            }
            try
            {
                if (!queue.TryAdd(line))
                {
                    long n = Interlocked.Increment(ref dropped);
                    // Logs the 1st, 1,001st, 2,001st and so on dropped frame, so a long overflow
                    // does not flood the log.
                    if (n % 1000 == 1)
                    {
                        Log("send queue full, dropped " + n + " messages");
                    }
                }
            }
            catch (Exception)
            {
                // Queue already completed while shutting down - nothing to do.
            }
        }

        /// <summary>
        /// A receipt that finds the control queue full falls back to the data queue, where it can
        /// still be dropped if that is full too; a control queue already completed by Stop discards
        /// it.
        /// </summary>
        private void EnqueueControl(string line)
        {
            if (!running)
            {
                return;
            }
            try
            {
                if (control.TryAdd(line))
                {
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }
            long n = Interlocked.Increment(ref droppedControl);
            if (n % 1000 == 1)
            {
                Log("control queue full, " + n + " receipt(s) moved to the data queue");
            }
            Enqueue(line);
        }

        /// <summary>
        /// Each pass runs the housekeeping chores, makes sure the socket is connected, then writes
        /// at most one frame. Failed connects back off 1 s, 2 s, 4 s, 8 s, then 15 s.
        /// </summary>
        private void WriterLoop()
        {
            int backoffMs = AccountsThrottleMs;
            // control is listed ahead of queue in the take call.
            BlockingCollection<string>[] sources = new[] { control, queue };
            while (running)
            {
                try
                {
                    EnsureOrderWorker();
                }
                catch (Exception ex)
                {
                    Log("order worker check error: " + ex.Message);
                }
                try
                {
                    EnsureHistoryWorker();
                }
                catch (Exception ex)
                {
                    Log("history worker check error: " + ex.Message);
                }
                try
                {
                    MaybeSendStatus();
                }
                catch (Exception ex)
                {
                    Log("status error: " + ex.Message);
                }
                try
                {
                    MaybeRescanAccounts();
                }
                catch (Exception ex)
                {
                    Log("account rescan error: " + ex.Message);
                }
                try
                {
                    MaybeSendAccounts();
                }
                catch (Exception ex)
                {
                    Log("accounts send error: " + ex.Message);
                }
                try
                {
                    SweepStalledBackfills();
                }
                catch (Exception ex)
                {
                    Log("backfill sweep error: " + ex.Message);
                }

                try
                {
                    // A missing or disconnected client triggers Connect before any frame is taken.
                    if (client == null || !client.Connected)
                    {
                        if (!Connect())
                        {
                            Thread.Sleep(backoffMs);
                            backoffMs = Math.Min(backoffMs * 2, HistRetryMs);
                            continue;
                        }
                        backoffMs = AccountsThrottleMs;
                    }

                    string line;
                    // Returns the index of the queue it took from, or -1 after 500 ms, so the
                    // chores still run about twice a second when idle.
                    int takeResult = BlockingCollection<string>.TryTakeFromAny(sources, out line, 500);
                    if (takeResult < 0)
                    {
                        continue;
                    }

                    // Reads the volatile field once; if it was cleared meanwhile the throw leads
                    // to the reconnect path.
                    NetworkStream writable = stream;
                    if (writable == null)
                    {
                        throw new IOException("socket gone while sending");
                    }
                    // Each frame is one UTF-8 line ending in a newline, which is how the client
                    // splits them.
                    byte[] buffer = Encoding.UTF8.GetBytes(line + "\n");
                    writable.Write(buffer, 0, buffer.Length);
                }
                catch (Exception ex)
                {
                    // Any write error closes the socket; the next pass finds no client and
                    // reconnects.
                    Log("writer error: " + ex.Message);
                    CloseSocket();
                    Thread.Sleep(backoffMs);
                }
            }
        }

        /// <summary>
        /// Opens a fresh socket, writes the hello frame straight to the stream, opens the new
        /// connection generation and starts its reader, then re-sends instrument metadata and asks
        /// for a fresh accounts frame.
        /// </summary>
        private bool Connect()
        {
            if (!running)
            {
                return false;
            }
            try
            {
                // Closing any old socket first also counts a link drop if the link was still up.
                CloseSocket();
                TcpClient candidate = new TcpClient();
                // Held before connecting, so a failed connect's CloseSocket closes it.
                client = candidate;
                // Blocking connect on the writer thread; while it waits nothing else is written.
                candidate.Connect(Host, Port);
                candidate.NoDelay = true;
                // Stop may have run during the connect; the new socket is closed and nothing is
                // announced.
                if (!running)
                {
                    try { candidate.Close(); } catch (Exception) { }
                    return false;
                }
                NetworkStream candidateStream = candidate.GetStream();
                stream = candidateStream;

                // Instruments collected here get their metadata re-sent once the link is up.
                List<Instrument> known = new List<Instrument>();
                StringBuilder hello = NewObject("hello");
                Field(hello, "source", "nt8");
                Field(hello, "version", Version);
                hello.Append(",\"symbols\":[");
                lock (subLock)
                {
                    int emitted = 0;
                    foreach (KeyValuePair<string, Instrument> pair in subscribed)
                    {
                        string name = pair.Key;
                        try
                        {
                            if (pair.Value != null)
                            {
                                name = pair.Value.FullName;
                            }
                        }
                        catch (Exception) { }
                        if (emitted > 0)
                        {
                            hello.Append(',');
                        }
                        hello.Append('"').Append(Escape(name)).Append('"');
                        if (pair.Value != null)
                        {
                            known.Add(pair.Value);
                        }
                        emitted++;
                    }
                }
                hello.Append(']');
                Field(hello, "ts", ToEpochMs(DateTime.Now));
                byte[] helloFrame = Encoding.UTF8.GetBytes(Close(hello) + "\n");
                // The hello frame is written directly on the stream, so it always comes before any
                // queued frame on this connection.
                candidateStream.Write(helloFrame, 0, helloFrame.Length);

                lock (statLock)
                {
                    // connGen and linkUp change together under statLock so history marks and link
                    // state stay consistent.
                    connGen++;
                    linkUp = true;
                    StampQueuedHistory();
                }

                reader = new Thread(ReaderLoop);
                reader.IsBackground = true;
                reader.Name = "DeepWebBridgeReader";
                reader.Start(candidateStream); // never reads the shared field directly

                Log("connected to " + Host + ":" + Port);

                for (int n = 0; n < known.Count; n++)
                {
                    SendInstrumentMeta(known[n]);
                }
                if (known.Count > 0)
                {
                    Log("re-announced " + known.Count + " instruments after connect");
                }
                // Forces an immediate rescan and accounts frame so the new connection gets the
                // full account state.
                accountsRescan = true;
                accountsDirty = true;
                return true;
            }
            catch (Exception ex)
            {
                Log("connect failed: " + ex.Message);
                CloseSocket();
                return false;
            }
        }

        /// <summary>
        /// Reads one byte at a time and splits on newlines, ignoring carriage returns; each
        /// non-empty trimmed line is handled on this thread.
        /// </summary>
        private void ReaderLoop(object state)
        {
            NetworkStream reading = state as NetworkStream;
            if (reading == null)
            {
                return;
            }
            StringBuilder line = new StringBuilder(256);
            try
            {
                while (running && reading.CanRead)
                {
                    int b = reading.ReadByte();
                    if (b < 0)
                    {
                        break;
                    }
                    if (b == '\n')
                    {
                        string command = line.ToString().Trim();
                        line.Length = 0;
                        if (command.Length > 0)
                        {
                            HandleCommand(command);
                        }
                    }
                    else if (b != '\r')
                    {
                        line.Append((char)b);
                        if (line.Length > 65536)
                        {
                            line.Length = 0; // garbage flood - drop it rather than grow forever
                        }
                    }
                }
            }
            catch (IOException)
            {
                // Socket closed under us - normal during shutdown/reconnect.
            }
            catch (ObjectDisposedException)
            {
                // Stream/client disposed by CloseSocket mid-read.
            }
            catch (Exception ex)
            {
                Log("reader error: " + ex.Message);
            }

            // Only marks the link down when this stream is still the current one, so an old reader
            // ending after a reconnect does not take the new link down.
            if (object.ReferenceEquals(stream, reading))
            {
                LinkDown();
            }
        }

        /// <summary>
        /// Runs on the reader thread: ping, depth and subscribe are handled here, history goes to
        /// the history queue and order commands to the order queue.
        /// </summary>
        private void HandleCommand(string json)
        {
            try
            {
                string cmd = ExtractString(json, "cmd");
                if (cmd == null)
                {
                    return;
                }
                if (cmd == "ping")
                {
                    // pong goes through the data queue, so under heavy load it can be dropped or
                    // delayed.
                    Enqueue("{\"type\":\"pong\",\"ts\":" + ToEpochMs(DateTime.Now) + "}");
                }
                else if (cmd == "depth")
                {
                    // Clamped to 1..40, so 100 becomes 40 and 0 becomes 1; a missing value gives
                    // the default 15.
                    int levels = (int)ExtractNumber(json, "levels", DefaultDepthLevels);
                    depthLevels = Math.Max(1, Math.Min(40, levels));
                    Log("depth levels set to " + depthLevels);
                }
                else if (cmd == "subscribe")
                {
                    // Clamped to 1..30 days, so 45 becomes 30; 0 or missing leaves the window
                    // unchanged.
                    int days = (int)ExtractNumber(json, "days", 0);
                    if (days > 0)
                    {
                        serverHistDays = Math.Max(1, Math.Min(30, days));
                        Log("history window set to " + serverHistDays + " days");
                    }
                    // With no symbols the command only sets the history window.
                    List<string> wanted = ExtractStringArray(json, "symbols");
                    if (wanted.Count == 0)
                    {
                        return;
                    }
                    Log("server requested subscription: " + string.Join(", ", wanted.ToArray()));
                    SetServerContracts(wanted);
                    // Applies the list at once with failure logging; when entries are still
                    // missing a retry loop takes over.
                    if (ApplyServerContracts(true))
                    {
                        EnsureServerContractRetry();
                    }
                }
                else if (cmd == "history")
                {
                    string symbol = ExtractString(json, "symbol");
                    if (symbol == null)
                    {
                        Log("history command without a symbol");
                        return;
                    }
                    // Missing day counts fall back to the defaults.
                    int barDays = (int)ExtractNumber(json, "barDays", HistBarDays);
                    int tickDays = (int)ExtractNumber(json, "tickDays", HistTickDays);
                    int maxTicks = (int)ExtractNumber(json, "maxTicks", 0);
                    if (maxTicks > 0)
                    {
                        // Clamped to 50,000..MaxHistTicksCeiling, so 20,000 becomes 50,000; 0 or
                        // missing leaves the current cap.
                        histMaxTicks = Math.Max(50000, Math.Min(MaxHistTicksCeiling, maxTicks));
                    }
                    // Any non-zero number forces the request past the dedupe checks.
                    bool force = ExtractNumber(json, "force", 0) != 0;
                    Log("history re-request for " + symbol + " bars=" + barDays + "d ticks=" + tickDays + "d"
                        + " max=" + histMaxTicks + (force ? " (forced)" : ""));
                    QueueHistory(symbol, barDays, tickDays, HistDedupeMs, force);
                }
                else if (IsOrderCommand(cmd))
                {
                    // The reader never blocks on a full backlog; a refused command gets a routed
                    // refusal, except accounts.
                    if (!QueueOrderCommand(json))
                    {
                        if (cmd == "accounts")
                        {
                            // The client retries accounts on its own.
                            return;
                        }
                        EmitRouted(Text(ExtractString(json, "ref")), false, "", "addon order queue full, command dropped");
                    }
                }
                else
                {
                    Log("unknown command: " + cmd);
                }
            }
            catch (Exception ex)
            {
                Log("command error: " + ex.Message);
            }
        }

        /// <summary>
        /// Empty when the order is null, has no name or reading it throws.
        /// </summary>
        private static string NameOf(Order order)
        {
            if (order == null)
            {
                return "";
            }
            try
            {
                string name = order.Name;
                return name == null ? "" : name;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// False when the order is null or the flag cannot be read.
        /// </summary>
        private static bool IsSimStop(Order order)
        {
            if (order == null)
            {
                return false;
            }
            try
            {
                return order.IsSimulatedStop;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Commands handled by the order worker thread.
        /// </summary>
        private static bool IsOrderCommand(string cmd)
        {
            return cmd == "accounts" || cmd == "order" || cmd == "cancel" || cmd == "change"
                || cmd == "flatten" || cmd == "cancelall" || cmd == "bracket" || cmd == "cancelgroup"
                || cmd == "orders";
        }

        // Value position of a key in the addon's own JSON command frames,
        // -1 when the key is absent.
        private static int KeyIndex(string json, string key)
        {
            // Accepts a quoted key only when it is preceded, ignoring whitespace, by '{' or ','
            // and followed by ':'. In {"cmd":"ref","ref":"a"} the first "ref" follows a colon and
            // is skipped; the second is the match. Returns the index just after the key's closing
            // quote.
            string match = "\"" + key + "\"";
            int from = 0;
            while (from <= json.Length - match.Length)
            {
                int at = json.IndexOf(match, from, StringComparison.Ordinal);
                if (at < 0)
                {
                    return -1;
                }
                int back = at - 1;
                while (back >= 0 && (json[back] == ' ' || json[back] == '\t' || json[back] == '\r' || json[back] == '\n'))
                {
                    back--;
                }
                if (back >= 0 && (json[back] == '{' || json[back] == ','))
                {
                    int colon = at + match.Length;
                    while (colon < json.Length && (json[colon] == ' ' || json[colon] == '\t'))
                    {
                        colon++;
                    }
                    if (colon < json.Length && json[colon] == ':')
                    {
                        return at + match.Length;
                    }
                }
                from = at + 1;
            }
            return -1;
        }

        /// <summary>
        /// Returns the string value of a key with JSON escapes decoded, or null when the key is
        /// absent or its value is not a string.
        /// </summary>
        private static string ExtractString(string json, string key)
        {
            int p = KeyIndex(json, key);
            if (p < 0)
            {
                return null;
            }
            p = json.IndexOf(':', p);
            if (p < 0)
            {
                return null;
            }
            p++;
            while (p < json.Length && (json[p] == ' ' || json[p] == '\t'))
            {
                p++;
            }
            if (p >= json.Length || json[p] != '"')
            {
                return null;
            }
            p++;
            StringBuilder sb = new StringBuilder();
            // Stops at the first unescaped quote; without one the rest of the line is returned.
            while (p < json.Length && json[p] != '"')
            {
                if (json[p] == '\\' && p + 1 < json.Length)
                {
                    char esc = json[p + 1];
                    p += 2;
                    if (esc == 'u')
                    {
                        int code;
                        if (p + 4 <= json.Length && int.TryParse(json.Substring(p, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                        {
                            sb.Append((char)code);
                            p += 4;
                        }
                        else
                        {
                            sb.Append('u');
                        }
                    }
                    else if (esc == 'n')
                    {
                        sb.Append('\n');
                    }
                    else if (esc == 'r')
                    {
                        sb.Append('\r');
                    }
                    else if (esc == 't')
                    {
                        sb.Append('\t');
                    }
                    else if (esc == 'b')
                    {
                        sb.Append('\b');
                    }
                    else if (esc == 'f')
                    {
                        sb.Append('\f');
                    }
                    else
                    {
                        sb.Append(esc);
                    }
                }
                else
                {
                    sb.Append(json[p]);
                    p++;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads digits, signs, dots and spaces after the colon and parses them with the invariant
        /// culture. "qty": 2 gives 2, but "qty":"2" stops at the quote and gives the fallback.
        /// </summary>
        private static double ExtractNumber(string json, string key, double fallback)
        {
            int p = KeyIndex(json, key);
            if (p < 0)
            {
                return fallback;
            }
            p = json.IndexOf(':', p);
            if (p < 0)
            {
                return fallback;
            }
            p++;
            int start = p;
            while (p < json.Length && (Char.IsDigit(json[p]) || "-+.".IndexOf(json[p]) >= 0 || json[p] == ' '))
            {
                p++;
            }
            double value;
            if (Double.TryParse(json.Substring(start, p - start).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return fallback;
        }

        // Every value of a flat JSON string array: entries up to the first
        // "]" after "key":[ . Nested arrays/objects are not expected.
        private static List<string> ExtractStringArray(string json, string key)
        {
            // Values are taken between pairs of quotes up to the first ']' after the key, trimmed,
            // with empty entries dropped; escapes are not decoded.
            List<string> values = new List<string>();
            int p = KeyIndex(json, key);
            if (p < 0)
            {
                return values;
            }
            p = json.IndexOf('[', p);
            if (p < 0)
            {
                return values;
            }
            int end = json.IndexOf(']', p);
            if (end < 0)
            {
                return values;
            }
            string body = json.Substring(p + 1, end - p - 1);
            int i = 0;
            while (i < body.Length)
            {
                int open = body.IndexOf('"', i);
                if (open < 0)
                {
                    break;
                }
                int close = body.IndexOf('"', open + 1);
                if (close < 0)
                {
                    break;
                }
                string entry = body.Substring(open + 1, close - open - 1).Trim();
                if (entry.Length > 0)
                {
                    values.Add(entry);
                }
                i = close + 1;
            }

            return values;
        }

        /// <summary>
        /// Marks the link down first, then closes stream and client and clears both fields,
        /// ignoring close errors.
        /// </summary>
        private void CloseSocket()
        {
            LinkDown();
            try
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
            catch (Exception) { }
            try
            {
                if (client != null)
                {
                    client.Close();
                }
            }
            catch (Exception) { }
            stream = null;
            client = null;
        }

        // ---------------- JSON helpers (no external serializer dependency) ----------------

        private static StringBuilder NewObject(string type)
        {
            // The type is appended without escaping; every caller passes a fixed word.
            StringBuilder sb = new StringBuilder(192);
            sb.Append("{\"type\":\"").Append(type).Append('"');
            return sb;
        }

        /// <summary>
        /// Appends the closing brace and returns the finished frame.
        /// </summary>
        private static string Close(StringBuilder sb)
        {
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// String values go through Escape; a null value becomes an empty string.
        /// </summary>
        private static void Field(StringBuilder sb, string key, string value)
        {
            sb.Append(",\"").Append(key).Append("\":\"").Append(Escape(value)).Append('"');
        }

        /// <summary>
        /// Double values are written with Fmt, unquoted.
        /// </summary>
        private static void Field(StringBuilder sb, string key, double value)
        {
            sb.Append(",\"").Append(key).Append("\":").Append(Fmt(value));
        }

        /// <summary>
        /// Integers are written with the invariant culture so no group separators appear.
        /// </summary>
        private static void Field(StringBuilder sb, string key, long value)
        {
            sb.Append(",\"").Append(key).Append("\":").Append(value.ToString(CultureInfo.InvariantCulture));
        }

        private static void FieldBool(StringBuilder sb, string key, bool value)
        {
            sb.Append(",\"").Append(key).Append("\":").Append(value ? "true" : "false");
        }

        /// <summary>
        /// Up to ten decimals without trailing zeros, using the invariant culture: 4123.25 stays
        /// "4123.25" and 5.0 becomes "5".
        /// </summary>
        private static string Fmt(double value)
        {
            // Trims noise like 4123.0000000001 that double->string can
            // otherwise produce.
            return value.ToString("0.##########", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Escapes quotes, backslashes, newlines, returns and tabs; other control characters become
        /// spaces and everything else is kept as is.
        /// </summary>
        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder(text.Length + 8);
            foreach (char c in text)
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < 32) sb.Append(' ');
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private static long ToEpochMs(DateTime time)
        {
            // Unspecified and Local times are both treated as local and converted to UTC.
            DateTime utc = time.Kind == DateTimeKind.Utc ? time : time.ToUniversalTime();
            // Milliseconds since the Unix epoch, truncated toward zero: 1970-01-01 00:00:01.5 UTC
            // gives 1500.
            return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        private static long NowMs()
        {
            // Current time as epoch milliseconds, used as the ts of frames that have no event
            // time.
            return ToEpochMs(DateTime.UtcNow);
        }
    }
}
