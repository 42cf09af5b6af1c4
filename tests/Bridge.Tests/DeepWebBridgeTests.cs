/*
 * Runs a DeepWebBridge add-on end to end over a loopback socket. NtHost registers instruments and
 * the Sim101 account, starts the add-on, and lets a Peer act as the client app the add-on connects
 * to. Each test builds its own host, so each gets a fresh add-on and connection, while instruments
 * and their trades stay in the static Instrument registry. Tests send JSON-lines commands and wait
 * for the frames the add-on writes, and use Mark so a wait only sees frames that arrive after a
 * command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;
using static Bridge.Tests.Peer;

namespace Bridge.Tests;

/// <summary>Does the NinjaTrader host's part around one DeepWebBridge; the peer plays the app.</summary>
public sealed class NtHost : IDisposable
{
    /// <summary>
    /// Port 8790 is fixed, so only one host can listen at a time, and Dispose stops the listener.
    /// </summary>
    public readonly Peer Peer = new(8790);
    public readonly Account Account;
    private readonly DeepWebBridge _bridge = new();

    public NtHost()
    {
        // Instruments are registered relative to today's date, so Contracts and the front-month
        // checks move with the calendar.
        DeepWebBridgeExample.Program.RegisterInstruments(DateTime.Now.Date);
        Account = DeepWebBridgeExample.Program.RegisterAccount();
    }

    /// <summary>Starts the add-on; the app listens at once or only after listenAfterMs.</summary>
    public void Start(int listenAfterMs = 0)
    {
        // With no delay the peer listens before the add-on goes Active. Otherwise the add-on
        // starts with nobody listening and has to connect after the pause.
        if (listenAfterMs == 0) Peer.Listen();
        _bridge.SetState(State.SetDefaults);
        _bridge.SetState(State.Active);
        if (listenAfterMs > 0)
        {
            Thread.Sleep(listenAfterMs);
            Peer.Listen();
        }
        // Blocks until a connection arrives after the last accepted one, and fails after 15
        // seconds.
        Peer.Accept();
    }

    /// <summary>The front month announced for a root.</summary>
    public Instrument Front(string root) =>
        Instrument.GetInstrument(S(Peer.Wait("instrument", f => S(f, "root") == root), "symbol"), false);

    /// <summary>Every registered contract of the root, from this month on.</summary>
    public static List<Instrument> Contracts(string root) => Enumerable.Range(0, 18)
        .Select(n => Instrument.GetInstrument(root + " " + DateTime.Now.AddMonths(n).ToString("MM-yy", CultureInfo.InvariantCulture), false))
        .Where(i => i != null).ToList();

    /// <summary>History trades for every contract of the root: volume n + 1, prices in turn.</summary>
    public static void AddTrades(string root, DateTime from, int stepSeconds, int count, params double[] prices)
    {
        // Every contract of the root gets the same series, so the trades are there whichever
        // contract the add-on picks as front. With count 4, prices 100, 101, 99, 102 and 20-second
        // steps, the trades are 100×1 at from, 101×2 at +20 s, 99×3 at +40 s and 102×4 at +60 s.
        foreach (var instrument in Contracts(root))
            for (int n = 0; n < count; n++)
                instrument.Trades.Add(new MarketDataEventArgs
                {
                    Instrument = instrument, MarketDataType = MarketDataType.Last, Time = from.AddSeconds(n * stepSeconds),
                    Price = prices[n % prices.Length], Volume = n + 1,
                });
    }

    /// <summary>Sends a command and waits for the routed answer with its ref.</summary>
    public JsonElement Routed(string json) =>
        Peer.SendAndWait(json, "routed", f => S(f, "ref") == S(JsonDocument.Parse(json).RootElement, "ref"));

    public void Dispose()
    {
        _bridge.SetState(State.Terminated);
        Peer.Dispose();
    }
}

/// <summary>
/// Tests in one xUnit collection run one after another, so they never share port 8790 or the static
/// registries at the same moment.
/// </summary>
[Collection("nt8")]
public class DeepWebBridgeTests
{
    /// <summary>
    /// NQ comes first, and SubscribesTheServerListAndDropsTheRest relies on that when it takes
    /// First().
    /// </summary>
    private static readonly string[] Roots = { "NQ", "ES", "GC", "6E", "CL" };

    [Fact]
    public void ResolvesFrontMonthsAndConnectsAfterBackoff()
    {
        using var host = new NtHost();
        // The peer starts listening 1.5 seconds after the add-on goes Active, so the test passes
        // only if the add-on connects after a period with no listener.
        host.Start(listenAfterMs: 1500);
        var hello = host.Peer.Wait("hello");
        var fronts = Roots.Select(r => host.Front(r)).ToList();
        // Each front month is the root's first contract that has not rolled yet.
        Assert.Equal(Roots.Select(r => NtHost.Contracts(r).First(c => !DeepWebRollCalendar.IsRolled(r,
            DeepWebRollCalendar.ExpiryFor(r, c.Expiry, c.Expiry.Year, c.Expiry.Month), DateTime.Now.Date))), fronts);
        Assert.Equal("nt8", S(hello, "source"));
        var symbols = hello.GetProperty("symbols").EnumerateArray().Select(s => s.GetString());
        // The hello frame must list exactly the announced front months, in any order.
        Assert.Equal(fronts.Select(f => f.FullName).OrderBy(s => s), symbols.OrderBy(s => s));
    }

    [Fact]
    public void StreamsTradesQuotesAndDepth()
    {
        using var host = new NtHost();
        host.Start();
        var nq = host.Front("NQ");
        var now = DateTime.UtcNow;
        // Depth and ping go out in one write. Waiting for pong means the one-level depth request
        // was read before any book events are raised.
        host.Peer.SendAndWait("{\"cmd\":\"depth\",\"levels\":1}\n{\"cmd\":\"ping\"}", "pong");

        nq.MarketData.Raise(MarketDataType.Bid, 21500, 5, now);
        Thread.Sleep(150);
        nq.MarketData.Raise(MarketDataType.Ask, 21501, 7, now);
        // The quote that carries the new ask also carries the earlier bid and its size.
        var quote = host.Peer.Wait("quote", f => N(f, "ask") == 21501);
        Assert.Equal(new[] { 21500.0, 5, 7 }, new[] { N(quote, "bid"), N(quote, "bidSize"), N(quote, "askSize") });

        nq.MarketData.Raise(MarketDataType.Last, 21501, 2, now);
        nq.MarketData.Raise(MarketDataType.Last, 21500.25, 1, now);
        // A trade at 21501 equals the ask and is marked B. The next trade, 21500.25, is below both
        // the ask and the previous trade and is marked S.
        Assert.Equal("B", S(host.Peer.Wait("trade", f => N(f, "p") == 21501), "side"));
        Assert.Equal("S", S(host.Peer.Wait("trade", f => N(f, "p") == 21500.25), "side"));

        // Both bid adds use position 0. With one level requested, only the higher bid 21500×5 is
        // sent, not 21499.75.
        nq.MarketDepth.Raise(MarketDataType.Bid, Operation.Add, 0, 21499.75, 4, now);
        nq.MarketDepth.Raise(MarketDataType.Bid, Operation.Add, 0, 21500, 5, now);
        Thread.Sleep(200);
        nq.MarketDepth.Raise(MarketDataType.Ask, Operation.Add, 0, 21500.25, 3, now);
        var depth = host.Peer.Wait("depth", f => f.GetProperty("asks").GetArrayLength() == 1);
        Assert.Equal("[[21500,5]]", depth.GetProperty("bids").GetRawText());
        // An Update that moves the best ask to a new price replaces the old level.
        Thread.Sleep(200);
        // The mark hides the earlier depth frames, which also have one ask, so the wait sees only
        // the frame from the Update.
        host.Peer.Mark();
        nq.MarketDepth.Raise(MarketDataType.Ask, Operation.Update, 0, 21500.5, 2, now);
        Assert.Equal("[[21500.5,2]]", host.Peer.Wait("depth").GetProperty("asks").GetRawText());
    }

    [Fact]
    public void ServesHistoryOncePerConnectionUnlessForced()
    {
        using var host = new NtHost();
        // Both times fall on the previous UTC day: noon is 12 hours before today's UTC midnight,
        // and midnight is 12 hours before noon.
        var noon = DateTime.UtcNow.Date.AddHours(-12);
        var midnight = noon.AddHours(-12);
        NtHost.AddTrades("NQ", noon, 20, 4, 100, 101, 99, 102);
        // ES gets 50005 one-second ticks at 6000 starting at midnight, which is enough to exceed
        // the 50000 cap used below.
        NtHost.AddTrades("ES", midnight, 1, 50005, 6000);
        host.Start();
        string nq = host.Front("NQ").FullName;
        string es = host.Front("ES").FullName;

        long t0 = new DateTimeOffset(noon).ToUnixTimeMilliseconds();
        // The first minute holds 100×1, 101×2 and 99×3, giving open 100, high 101, low 99, close
        // 99 and volume 6. The second minute holds only 102×4.
        Assert.Equal($"{t0},100,101,99,99,6;{t0 + 60000},102,102,102,102,4", S(host.Peer.Wait("histbars", f => S(f, "symbol") == nq), "data"));
        // t0 - 43200000 is midnight. The day's bar spans all four trades, giving open 100, high
        // 102, low 99, close 102 and volume 1+2+3+4 = 10.
        Assert.Equal($"{t0 - 43200000},100,102,99,102,10", S(host.Peer.Wait("histdaily", f => S(f, "symbol") == nq), "data"));
        Assert.Equal($"{t0},100,1;{t0 + 20000},101,2;{t0 + 40000},99,3;{t0 + 60000},102,4",
            S(host.Peer.Wait("histticks", f => S(f, "symbol") == nq), "data"));
        Assert.True(host.Peer.Wait("histdone", f => S(f, "symbol") == nq).GetProperty("ok").GetBoolean());
        // Without maxTicks, every one of the 50005 ES ticks is counted.
        Assert.Equal(50005, N(host.Peer.Wait("histdone", f => S(f, "symbol") == es), "ticks"));

        host.Peer.Mark();
        // A repeat request without force gets no histdone within half a second, because history is
        // served once per connection.
        host.Peer.Send("{\"cmd\":\"history\",\"symbol\":\"" + nq + "\"}");
        Thread.Sleep(500);
        Assert.DoesNotContain(host.Peer.Since(), f => S(f, "type") == "histdone");

        host.Peer.Send("{\"cmd\":\"history\",\"symbol\":\"" + es + "\",\"maxTicks\":50000,\"force\":1}");
        Assert.Equal(50000, N(host.Peer.Wait("histdone"), "ticks"));
        long m0 = new DateTimeOffset(midnight).ToUnixTimeMilliseconds();
        // maxTicks 50000 keeps the newest 50000 of 50005 ticks. The five oldest are dropped, so
        // the first tick kept is at m0 + 5000: the n = 5 trade, with volume 6.
        Assert.StartsWith($"{m0 + 5000},6000,6;", S(host.Peer.Wait("histticks"), "data"));
    }

    [Fact]
    public void SubscribesTheServerListAndDropsTheRest()
    {
        using var host = new NtHost();
        // First day of the month two months ahead, used as the YM contract's expiry.
        var month = DateTime.Now.Date.AddDays(1 - DateTime.Now.Day).AddMonths(2);
        var ym = new Instrument("YM " + month.ToString("MM-yy", CultureInfo.InvariantCulture),
            new MasterInstrument { Name = "YM", TickSize = 1, PointValue = 5 }, month, "CBOT");
        // Registered before Start, so the add-on can resolve YM when the subscribe command names
        // it.
        Instrument.Register(ym);
        host.Start();
        // Select is lazy, so First() only looks up the NQ front.
        var nq = Roots.Select(r => host.Front(r)).First();
        // The NQ contract three months after the front's expiry.
        var nqNext = Instrument.GetInstrument("NQ " + nq.Expiry.AddMonths(3).ToString("MM-yy", CultureInfo.InvariantCulture), false);

        host.Peer.SendAndWait("{\"cmd\":\"subscribe\",\"symbols\":[\"YM\",\"" + nqNext.FullName + "\"],\"days\":2}\n{\"cmd\":\"ping\"}", "pong");
        // The bare root YM in the list is announced as the registered YM contract's full name.
        host.Peer.Wait("instrument", f => S(f, "symbol") == ym.FullName);
        host.Peer.Wait("instrument", f => S(f, "symbol") == nqNext.FullName);
        nq.MarketData.Raise(MarketDataType.Last, 21500, 1, DateTime.UtcNow);
        ym.MarketData.Raise(MarketDataType.Last, 45000, 1, DateTime.UtcNow);
        host.Peer.Wait("trade", f => S(f, "symbol") == ym.FullName);
        // The old NQ front is no longer in the subscribed list, so its trade is not forwarded,
        // while the YM trade raised after it is.
        Assert.DoesNotContain(host.Peer.Since(), f => S(f, "type") == "trade" && S(f, "symbol") == nq.FullName);
    }

    [Fact]
    public void ReportsAccountsAndPositions()
    {
        using var host = new NtHost();
        // Gives every NQ contract one trade at 21500. Contracts("NQ")[0] is the earliest
        // registered contract, which need not be the front.
        NtHost.AddTrades("NQ", DateTime.UtcNow.AddMinutes(-5), 1, 1, 21500);
        var nq = NtHost.Contracts("NQ")[0];
        // The market buy of 2 is placed before Start, so the add-on reports an existing position
        // of 2 at 21500 when it connects.
        host.Account.Submit(new[] { host.Account.CreateOrder(nq, OrderAction.Buy, OrderType.Market, OrderEntry.Manual,
            TimeInForce.Day, 2, 0, 0, "", "", DateTime.MaxValue, null) });
        host.Start();

        var account = host.Peer.Wait("accounts").GetProperty("accounts")[0];
        Assert.Equal(("Sim101", true, true, 100000.0), (S(account, "name"), account.GetProperty("sim").GetBoolean(),
            account.GetProperty("connected").GetBoolean(), N(account, "cash")));
        var pos = host.Peer.Wait("pos", f => S(f, "symbol") == nq.FullName);
        Assert.Equal(("Sim101", 2.0, 21500.0), (S(pos, "account"), N(pos, "qty"), N(pos, "avg")));

        nq.MarketData.Raise(MarketDataType.Last, 21510, 1, DateTime.UtcNow);
        var again = host.Peer.SendAndWait("{\"cmd\":\"accounts\"}", "accounts");
        // Last moves from 21500 to 21510: 10 points × 2 contracts × 20 = 400.
        Assert.Equal(10 * 2 * 20, N(again.GetProperty("accounts")[0], "unrealized"));
    }

    [Fact]
    public void RoutesOrdersAndForwardsTheirEvents()
    {
        using var host = new NtHost();
        host.Start();
        var nq = host.Front("NQ");
        var es = host.Front("ES");
        // This last trade at 21500 is the price the market order m1 fills at below.
        nq.MarketData.Raise(MarketDataType.Last, 21500, 1, DateTime.UtcNow);
        string order = "{\"cmd\":\"order\",\"account\":\"Sim101\",\"symbol\":\"" + nq.FullName + "\",";

        var routed = host.Routed(order + "\"ref\":\"m1\",\"action\":\"buy\",\"otype\":\"market\",\"qty\":1}");
        Assert.True(routed.GetProperty("ok").GetBoolean());
        // Each state must appear with ref m1. The waits do not check their order, because each one
        // scans every frame since the mark.
        foreach (var state in new[] { "Submitted", "Working", "Filled" })
            host.Peer.Wait("order", f => S(f, "ref") == "m1" && S(f, "state") == state);
        // The exec frame is matched by the order id returned in the routed answer.
        Assert.Equal(21500, N(host.Peer.Wait("exec", f => S(f, "orderId") == S(routed, "id")), "price"));
        Assert.Equal(1, N(host.Peer.Wait("pos", f => S(f, "symbol") == nq.FullName), "qty"));

        host.Routed(order + "\"ref\":\"l1\",\"action\":\"buy\",\"otype\":\"limit\",\"limit\":21400.1,\"qty\":2}");
        // The limit sent as 21400.1 is reported as 21400.
        Assert.Equal(21400, N(host.Peer.Wait("order", f => S(f, "ref") == "l1"), "limit"));
        // The change names the order by its ref l1 in the id field.
        host.Routed("{\"cmd\":\"change\",\"ref\":\"c1\",\"account\":\"Sim101\",\"id\":\"l1\",\"limit\":21401}");
        host.Peer.Wait("order", f => S(f, "ref") == "l1" && N(f, "limit") == 21401);
        // Only l1 is still working, since m1 has filled.
        Assert.Equal(1, N(host.Routed("{\"cmd\":\"orders\",\"ref\":\"o1\",\"account\":\"Sim101\"}"), "count"));
        var frames = host.Peer.Since().Where(f => S(f, "type") is "order" or "orders" or "routed").Select(f => S(f, "type") + ":" + S(f, "ref"));
        // Since o1 was sent, the only frames of these types are the listing's order frame for l1,
        // then the orders frame with no ref (S gives null), then the routed answer.
        Assert.Equal(new[] { "order:l1", "orders:", "routed:o1" }, frames);
        host.Routed("{\"cmd\":\"cancel\",\"ref\":\"x1\",\"account\":\"Sim101\",\"id\":\"l1\"}");
        host.Peer.Wait("order", f => S(f, "ref") == "l1" && S(f, "state") == "Cancelled");

        host.Routed("{\"cmd\":\"order\",\"account\":\"Sim101\",\"symbol\":\"" + es.FullName + "\",\"ref\":\"s1\",\"action\":\"sell\",\"otype\":\"stop\",\"stop\":5990,\"qty\":1}");
        // cancelall is limited to the ES symbol, so only the sell stop is cancelled.
        Assert.Equal("cancelled=1", S(host.Routed("{\"cmd\":\"cancelall\",\"ref\":\"ca\",\"account\":\"Sim101\",\"symbol\":\"" + es.FullName + "\"}"), "msg"));
        // The bracket routes two orders, a stop loss and a take profit, that share OCO group g1.
        Assert.Equal(2, N(host.Routed("{\"cmd\":\"bracket\",\"ref\":\"b1\",\"account\":\"Sim101\",\"symbol\":\"" + nq.FullName
            + "\",\"action\":\"sell\",\"qty\":1,\"slPrice\":21400,\"tpPrice\":21600,\"group\":\"g1\",\"slRef\":\"sl\",\"tpRef\":\"tp\"}"), "count"));
        host.Peer.Wait("order", f => S(f, "ref") == "tp" && S(f, "oco") == "g1");
        Assert.Equal("cancelled=2", S(host.Routed("{\"cmd\":\"cancelgroup\",\"ref\":\"g\",\"account\":\"Sim101\",\"group\":\"g1\"}"), "msg"));
        // The NQ long from m1 is the only position left, so one position is flattened and its
        // quantity goes to 0.
        Assert.Equal("flattened=1", S(host.Routed("{\"cmd\":\"flatten\",\"ref\":\"f1\",\"account\":\"Sim101\"}"), "msg"));
        host.Peer.Wait("pos", f => S(f, "symbol") == nq.FullName && N(f, "qty") == 0);
    }

    [Fact]
    public void RefusesBadCommands()
    {
        using var host = new NtHost();
        host.Start();
        string order = "{\"cmd\":\"order\",\"ref\":\"r\",\"symbol\":\"" + host.Front("NQ").FullName + "\",\"action\":\"buy\",";
        // Each command maps to the exact refusal message expected. The add-on caps quantity at
        // 5000, so 5001 is refused, and no order has id 77.
        var refusals = new Dictionary<string, string>
        {
            [order + "\"account\":\"Nope\",\"otype\":\"market\",\"qty\":1}"] = "unknown account: Nope",
            [order + "\"account\":\"Sim101\",\"otype\":\"market\",\"qty\":5001}"] = "quantity 5001 above addon cap 5000",
            [order + "\"account\":\"Sim101\",\"otype\":\"limit\",\"qty\":1}"] = "limit price required for limit",
            ["{\"cmd\":\"cancel\",\"ref\":\"r\",\"account\":\"Sim101\",\"id\":\"77\"}"] = "unknown order: 77",
        };
        foreach (var refusal in refusals)
        {
            var routed = host.Routed(refusal.Key);
            // Every refusal comes back with ok false and its message.
            Assert.Equal((false, refusal.Value), (routed.GetProperty("ok").GetBoolean(), S(routed, "msg")));
        }
    }

    [Fact]
    public void AnswersPingAndOnlyLogsUnknownCommands()
    {
        using var host = new NtHost();
        host.Start();
        host.Peer.Wait("hello");
        // The unknown command comes before ping, so pong shows the link still answers, and no
        // routed frame is written for the unknown command.
        host.Peer.SendAndWait("{\"cmd\":\"frobnicate\"}\n{\"cmd\":\"ping\"}", "pong");
        Assert.DoesNotContain(host.Peer.Since(), f => S(f, "type") is "routed");
    }
}
