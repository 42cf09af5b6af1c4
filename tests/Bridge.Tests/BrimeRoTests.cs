/*
 * Opens example BrimeRo charts against one shared socket peer and checks the JSON frames the
 * charts send back. The frames cover the hello and instrument announcements, streamed quotes,
 * trades and depth, history on request, order routing with its replies, refusals of bad commands,
 * and how ping and unknown commands are handled. AtasLink is an xUnit collection fixture, so every
 * test in the "atas" collection reuses one listener and one portfolio, and these tests do not run
 * in parallel. Each test records the charts it opens and stops them in Dispose, so the roots they
 * held are free for the next test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using LanneRen;
using Xunit;
using static Bridge.Tests.Peer;

namespace Bridge.Tests;

/// <summary>
/// The app's side of FenmeroCore's one link: FenmeroCore keeps the first Port for the life of the
/// process, so every BrimeRo test shares this listener.
/// </summary>
public sealed class AtasLink : IDisposable
{
    public readonly Peer Peer = new(8794);
    /// <summary>
    /// Every chart opened through this link shares this portfolio, so a change one test makes to
    /// it, such as its connection state, is seen by later tests unless that test restores it.
    /// </summary>
    public readonly Portfolio Portfolio = BrimeRoExample.Program.NewPortfolio();
    /// <summary>
    /// Only the first Open accepts, because starting the first chart brings in the one link that
    /// later charts reuse; Reconnect does the only other accept.
    /// </summary>
    private bool _accepted;

    /// <summary>
    /// The listener is up before any chart starts, so the connection that the first Start makes has
    /// somewhere to land.
    /// </summary>
    public AtasLink() => Peer.Listen();

    /// <summary>Opens and starts a 1-minute chart the way the example host does.</summary>
    public BrimeRo Open(string symbol, string root = "", params MarketDataArg[] trades)
    {
        var chart = BrimeRoExample.Program.OpenChart(symbol, Portfolio, trades);
        // Root is set before Start. An empty root lets the symbol's prefix decide, so NQM7 maps to
        // NQ, while an explicit "es" is announced upper-cased as ES.
        chart.Root = root;
        chart.Start();
        if (!_accepted)
        {
            Peer.Accept();
            _accepted = true;
        }
        return chart;
    }

    /// <summary>Closes the link from the app's side and takes FenmeroCore's reconnect.</summary>
    public void Reconnect()
    {
        // Mark comes before the drop so that the waits which follow can pick out frames of the new
        // session, such as its fresh hello.
        Peer.Mark();
        Peer.Drop();
        Peer.Accept();
    }

    public void Dispose() => Peer.Dispose();
}

/// <summary>
/// xUnit creates one AtasLink for this collection before its first test and disposes it after its
/// last one.
/// </summary>
[CollectionDefinition("atas")]
public class AtasCollection : ICollectionFixture<AtasLink> { }

[Collection("atas")]
public class BrimeRoTests(AtasLink link) : IDisposable
{
    /// <summary>
    /// Every chart this test opened, stopped in Dispose so that its registration does not hold a
    /// root in a later test.
    /// </summary>
    private readonly List<BrimeRo> _charts = new();

    private BrimeRo Open(string symbol, string root = "", params MarketDataArg[] trades)
    {
        var chart = link.Open(symbol, root, trades);
        _charts.Add(chart);
        return chart;
    }

    private static MarketDataArg Trade(DateTime time, decimal price, decimal volume, TradeDirection side = TradeDirection.Buy) =>
        new() { Time = time, Price = price, Volume = volume, Direction = side };

    /// <summary>
    /// Matching the routed reply on ref keeps a late reply to an earlier command from being taken
    /// for this one, so every command passed here must carry a ref.
    /// </summary>
    private JsonElement Routed(string json) =>
        link.Peer.SendAndWait(json, "routed", f => S(f, "ref") == S(JsonDocument.Parse(json).RootElement, "ref"));

    [Fact]
    public void MapsRootsRegistersOneChartPerRootAndSaysHello()
    {
        var byPrefix = Open("NQM7");
        Open("XYZ1", root: "es");
        var passive = Open("NQU7");
        // Reconnecting after all three charts have started makes the hello list every registered
        // chart at once: NQU7 is missing because NQM7 already holds the NQ root.
        link.Reconnect();

        var hello = link.Peer.Wait("hello");
        Assert.Equal("atas", S(hello, "source"));
        // The symbols are sorted before comparing, so the order of the hello list does not matter.
        Assert.Equal(new[] { "NQM7", "XYZ1" }, hello.GetProperty("symbols").EnumerateArray().Select(s => s.GetString()).OrderBy(s => s));
        Assert.Equal("NQ", S(link.Peer.Wait("instrument", f => S(f, "symbol") == "NQM7"), "root"));
        Assert.Equal("ES", S(link.Peer.Wait("instrument", f => S(f, "symbol") == "XYZ1"), "root"));
        var account = link.Peer.Wait("accounts").GetProperty("accounts")[0];
        Assert.Equal(("Sim1", true, true), (S(account, "name"), account.GetProperty("sim").GetBoolean(), account.GetProperty("connected").GetBoolean()));

        // The passive chart's trade is raised first, so by the time the later NQM7 trade has
        // arrived, a forwarded NQU7 trade would have had time to show up.
        passive.NewTrade(Trade(DateTime.UtcNow, 21000m, 1m));
        byPrefix.NewTrade(Trade(DateTime.UtcNow, 21001m, 1m));
        link.Peer.Wait("trade", f => S(f, "symbol") == "NQM7");
        Assert.DoesNotContain(link.Peer.Since(), f => S(f, "symbol") == "NQU7");

        // Stopping deregisters the chart, so its root is free for the next one.
        byPrefix.Stop();
        Open("NQZ9");
        link.Peer.Wait("instrument", f => S(f, "symbol") == "NQZ9");
    }

    [Fact]
    public void StreamsQuotesTradesAndDepth()
    {
        var es = Open("ESM7");
        // The pong is awaited so that the one-level depth setting is in place before any depth is
        // raised.
        link.Peer.SendAndWait("{\"cmd\":\"depth\",\"levels\":1}\n{\"cmd\":\"ping\"}", "pong");

        es.BestBidAsk(new() { Price = 6000m, Volume = 12m, IsBid = true });
        Thread.Sleep(150);
        es.BestBidAsk(new() { Price = 6000.25m, Volume = 9m, IsAsk = true });
        var quote = link.Peer.Wait("quote", f => S(f, "symbol") == "ESM7" && N(f, "ask") == 6000.25);
        // A quote frame carries both sides, so the frame holding the new ask 6000.25 at 9 still
        // has the earlier bid of 6000 at 12.
        Assert.Equal(new[] { 6000.0, 12, 9 }, new[] { N(quote, "bid"), N(quote, "bidSize"), N(quote, "askSize") });

        es.NewTrade(Trade(DateTime.UtcNow, 6000.25m, 2m));
        es.NewTrade(Trade(DateTime.UtcNow, 6000m, 3m, TradeDirection.Sell));
        Assert.Equal("B", S(link.Peer.Wait("trade", f => N(f, "q") == 2), "side"));
        Assert.Equal("S", S(link.Peer.Wait("trade", f => N(f, "q") == 3), "side"));

        // With one level requested, only the best bid is sent: 6000 at 5 replaces 5999.75 at 4, so
        // the bids array holds one entry.
        es.Depth(new() { Price = 5999.75m, Volume = 4m, IsBid = true });
        es.Depth(new() { Price = 6000m, Volume = 5m, IsBid = true });
        Thread.Sleep(200);
        es.Depth(new() { Price = 6000.25m, Volume = 3m, IsAsk = true });
        var depth = link.Peer.Wait("depth", f => f.GetProperty("asks").GetArrayLength() == 1);
        var bids = depth.GetProperty("bids");
        Assert.Equal((1, 6000.0, 5.0), (bids.GetArrayLength(), bids[0][0].GetDouble(), bids[0][1].GetDouble()));
    }

    [Fact]
    public void ChainsHistoryOnRequest()
    {
        // Midnight UTC today minus 12 hours is yesterday at noon UTC. The four trades fall at noon
        // plus 0, 20, 40 and 60 seconds, with volumes 1 to 4.
        var noon = DateTime.UtcNow.Date.AddHours(-12);
        var trades = new[] { 100m, 101m, 99m, 102m }.Select((p, n) => Trade(noon.AddSeconds(20 * n), p, n + 1)).ToArray();
        Open("NQZ7", "", trades);
        var gc = Open("GCZ7", "", trades);
        gc.TimeFrame = "M5";

        link.Peer.SendAndWait("{\"cmd\":\"history\",\"symbol\":\"NQZ7\"}", "histdone");
        long t0 = new DateTimeOffset(noon).ToUnixTimeMilliseconds();
        var frames = link.Peer.Since().Select(f => S(f, "type") + " " + S(f, "data")).ToList();
        // Worked through: the first minute has 100, 101 and 99, so its bar is open 100, high 101,
        // low 99, close 99 and volume 6. The trade at +60 s opens a second bar of 102 with volume
        // 4. The daily bar starts 43200000 ms (12 h) before t0, at midnight, with volume 10.
        Assert.Equal(new[]
        {
            $"histbars {t0},100,101,99,99,6;{t0 + 60000},102,102,102,102,4",
            $"histdaily {t0 - 43200000},100,102,99,102,10",
            $"histticks {t0},100,1;{t0 + 20000},101,2;{t0 + 40000},99,3;{t0 + 60000},102,4",
            "histdone ",
        }, frames.Where(f => f.StartsWith("hist")));
        Assert.True(link.Peer.Wait("histdone").GetProperty("ok").GetBoolean());

        link.Peer.SendAndWait("{\"cmd\":\"history\",\"symbol\":\"GCZ7\"}", "histdone");
        // The GC chart runs on M5, and its history has ticks only, with no minute or daily bars.
        Assert.Equal(new[] { "histticks", "histdone" }, link.Peer.Since().Select(f => S(f, "type")).Where(t => t.StartsWith("hist")));

        var unknown = link.Peer.SendAndWait("{\"cmd\":\"history\",\"symbol\":\"YMZ7\"}", "histdone");
        // An unknown symbol still gets a histdone, carrying its symbol and ok false.
        Assert.Equal(("YMZ7", false), (S(unknown, "symbol"), unknown.GetProperty("ok").GetBoolean()));

        // A repeated history request for NQZ7 must produce no histdone within half a second,
        // unlike the first one.
        link.Peer.Mark();
        link.Peer.Send("{\"cmd\":\"history\",\"symbol\":\"NQZ7\"}");
        Thread.Sleep(500);
        Assert.DoesNotContain(link.Peer.Since(), f => S(f, "type") == "histdone");
    }

    [Fact]
    public void RoutesOrdersAndForwardsTheChartsEvents()
    {
        // The trade a minute earlier gives NQH8 a last price, which the market order below fills
        // at (21500).
        var nq = Open("NQH8", "", Trade(DateTime.UtcNow.AddMinutes(-1), 21500m, 1m));
        Open("ESH8");
        string order = "{\"cmd\":\"order\",\"account\":\"Sim1\",\"symbol\":\"NQH8\",";

        var routed = Routed(order + "\"ref\":\"m1\",\"action\":\"buy\",\"otype\":\"market\",\"qty\":2}");
        Assert.True(routed.GetProperty("ok").GetBoolean());
        link.Peer.Wait("order", f => S(f, "ref") == "m1" && S(f, "state") == "Filled");
        Assert.Equal(21500, N(link.Peer.Wait("exec", f => S(f, "orderId") == S(routed, "id")), "price"));
        Assert.Equal(2, N(link.Peer.Wait("pos", f => S(f, "symbol") == "NQH8"), "qty"));

        Routed(order + "\"ref\":\"l1\",\"action\":\"buy\",\"otype\":\"limit\",\"limit\":21000.1,\"qty\":1}");
        // The limit sent as 21000.1 comes back as 21000.
        Assert.Equal(21000, N(link.Peer.Wait("order", f => S(f, "ref") == "l1"), "limit"));
        // The change names the order by its ref, l1.
        Routed("{\"cmd\":\"change\",\"ref\":\"c1\",\"account\":\"Sim1\",\"id\":\"l1\",\"limit\":21001}");
        link.Peer.Wait("order", f => S(f, "ref") == "l1" && N(f, "limit") == 21001);
        Assert.Equal("qty change not supported on ATAS", S(Routed("{\"cmd\":\"change\",\"ref\":\"c2\",\"account\":\"Sim1\",\"id\":\"l1\",\"qty\":3}"), "msg"));
        Assert.Equal(1, N(Routed("{\"cmd\":\"orders\",\"ref\":\"o1\",\"account\":\"Sim1\"}"), "count"));
        // The orders command answers with an order frame for each working order (here only l1),
        // then an orders frame with no ref, and last its routed reply.
        var frames = link.Peer.Since().Where(f => S(f, "type") is "order" or "orders" or "routed").Select(f => S(f, "type") + ":" + S(f, "ref"));
        Assert.Equal(new[] { "order:l1", "orders:", "routed:o1" }, frames);
        Routed("{\"cmd\":\"cancel\",\"ref\":\"x1\",\"account\":\"Sim1\",\"id\":\"l1\"}");
        link.Peer.Wait("order", f => S(f, "ref") == "l1" && S(f, "state") == "Cancelled");

        Routed("{\"cmd\":\"order\",\"account\":\"Sim1\",\"symbol\":\"ESH8\",\"ref\":\"s1\",\"action\":\"sell\",\"otype\":\"stop\",\"stop\":5990,\"qty\":1}");
        // Only the ES stop is still working, because l1 was cancelled, so the count is 1.
        Assert.Equal("cancelled=1", S(Routed("{\"cmd\":\"cancelall\",\"ref\":\"ca\",\"account\":\"Sim1\"}"), "msg"));
        // Flatten takes the root NQ and closes the two-lot NQH8 position bought above.
        Assert.Equal(1, N(Routed("{\"cmd\":\"flatten\",\"ref\":\"f1\",\"account\":\"Sim1\",\"symbol\":\"NQ\"}"), "count"));
        link.Peer.Wait("pos", f => S(f, "symbol") == "NQH8" && N(f, "qty") == 0);
        Assert.Equal("Sim1", S(link.Peer.SendAndWait("{\"cmd\":\"accounts\"}", "accounts").GetProperty("accounts")[0], "name"));

        // The routed reply still arrives while the portfolio is disconnected, but the order frame
        // comes back Rejected. The finally block restores the shared portfolio for later tests.
        link.Portfolio.ConnectionState = ConnectionState.Disconnected;
        try
        {
            Routed(order + "\"ref\":\"r1\",\"action\":\"buy\",\"otype\":\"market\",\"qty\":1}");
            Assert.Equal("portfolio not connected", S(link.Peer.Wait("order", f => S(f, "ref") == "r1" && S(f, "state") == "Rejected"), "msg"));
        }
        finally { link.Portfolio.ConnectionState = ConnectionState.Connected; }
    }

    [Fact]
    public void RefusesBadOrderCommands()
    {
        Open("NQH9");
        string order = "{\"cmd\":\"order\",\"ref\":\"r\",\"action\":\"buy\",";
        var refusals = new Dictionary<string, string>
        {
            [order + "\"symbol\":\"NQH9\",\"account\":\"Nope\",\"otype\":\"market\",\"qty\":1}"] = "unknown account: Nope",
            [order + "\"symbol\":\"NQH9\",\"account\":\"Sim1\",\"otype\":\"mit\",\"qty\":1}"] = "bad otype: mit",
            [order + "\"symbol\":\"NQH9\",\"account\":\"Sim1\",\"otype\":\"limit\",\"qty\":1}"] = "limit price required",
            [order + "\"symbol\":\"NQH9\",\"account\":\"Sim1\",\"otype\":\"market\",\"qty\":5001}"] = "bad qty: 5001",
            [order + "\"symbol\":\"YMH9\",\"account\":\"Sim1\",\"otype\":\"market\",\"qty\":1}"] = "unknown symbol: YMH9",
            ["{\"cmd\":\"bracket\",\"ref\":\"r\",\"account\":\"Sim1\",\"symbol\":\"NQH9\"}"] = "unknown order command: bracket",
        };
        foreach (var refusal in refusals)
        {
            var routed = Routed(refusal.Key);
            Assert.Equal((false, refusal.Value), (routed.GetProperty("ok").GetBoolean(), S(routed, "msg")));
        }
    }

    [Fact]
    public void AnswersPingAndOnlyLogsOtherCommands()
    {
        Open("CLH9");
        // Subscribe and frob are only logged. The pong, sent after them, shows both were handled,
        // and neither drew a routed or histdone frame.
        link.Peer.SendAndWait("{\"cmd\":\"subscribe\",\"symbols\":[\"CLH9\",\"YMH9\"]}\n{\"cmd\":\"frob\"}\n{\"cmd\":\"ping\"}", "pong");
        Assert.DoesNotContain(link.Peer.Since(), f => S(f, "type") is "routed" or "histdone");
    }

    public void Dispose()
    {
        foreach (var chart in _charts) chart.Stop();
    }
}
