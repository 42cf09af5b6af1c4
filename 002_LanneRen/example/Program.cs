/*
 * Replays a comma-separated feed as an ATAS host would for BrimeRo. Main keeps rows with five
 * fields and a parseable time. It opens one 1-minute chart per distinct symbol, preloaded with
 * that symbol's buy and sell rows; all charts share one Sim1 portfolio, and each is started. It
 * then hands one row every 200 ms to its symbol's chart according to the row's kind, and on Ctrl+C
 * stops every chart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using LanneRen;

namespace BrimeRoExample;

/// <summary>
/// Does the ATAS host's part for BrimeRo: one 1-minute chart per symbol of a feed file
/// (time,symbol,kind,price,volume), a shared portfolio Sim1 and the feed's live events.
/// </summary>
public static class Program
{
    // Tick size, tick cost and exchange by root prefix.
    private static readonly Dictionary<string, (decimal Tick, decimal Cost, string Exchange)> Specs = new()
    {
        ["NQ"] = (0.25m, 5m, "CME"), ["ES"] = (0.25m, 12.5m, "CME"), ["GC"] = (0.1m, 10m, "COMEX"),
        ["CL"] = (0.01m, 10m, "NYMEX"), ["6E"] = (0.00005m, 6.25m, "CME"),
    };

    public static int Main(string[] args)
    {
        if (args.Length != 1 || !File.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: dotnet run --project 002_LanneRen/example -- FEED.csv");
            return 1;
        }
        // Rows with another field count or an unparseable time are dropped without a message; a
        // bad price or volume still throws later in Arg.
        var rows = File.ReadAllLines(args[0]).Select(l => l.Split(',').Select(x => x.Trim()).ToArray())
            .Where(r => r.Length == 5 && DateTime.TryParse(r[0], out _)).ToList();
        Trace.Listeners.Add(new ConsoleTraceListener());
        var portfolio = NewPortfolio();
        // Each chart's buy and sell rows are loaded as history, and the same rows are raised again
        // as live trades in the loop below.
        var charts = rows.Select(r => r[1]).Distinct().ToDictionary(s => s, s => OpenChart(s, portfolio,
            rows.Where(r => r[1] == s && (r[2] == "buy" || r[2] == "sell")).Select(Arg)));
        foreach (var chart in charts.Values) chart.Start();

        var stop = new ManualResetEvent(false);
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        for (int n = 0; n < rows.Count && !stop.WaitOne(200); n++)
        {
            var chart = charts[rows[n][1]];
            var arg = Arg(rows[n]);
            switch (rows[n][2])
            {
                case "buy": case "sell": chart.NewTrade(arg); break;
                case "bid": case "ask": chart.BestBidAsk(arg); break;
                case "dbid": case "dask": chart.Depth(arg); break;
                // Rows of an unknown kind are reported only when their turn comes in the replay.
                default: Console.Error.WriteLine("skipped: " + string.Join(",", rows[n])); break;
            }
        }
        stop.WaitOne();
        foreach (var chart in charts.Values) chart.Stop();
        return 0;
    }

    public static Portfolio NewPortfolio() => new()
    {
        AccountID = "Sim1", IsRealAccount = false, ConnectionState = ConnectionState.Connected,
        Currency = "USD", Balance = 100000m, BalancePower = 100000m,
    };

    /// <summary>A 1-minute chart of the symbol with its candles built from the given trades.</summary>
    public static BrimeRo OpenChart(string symbol, Portfolio portfolio, IEnumerable<MarketDataArg> trades)
    {
        // The first root that prefixes the symbol supplies the spec, so NQH7 takes NQ's. A symbol
        // with no matching root gets the default tuple: tick size and cost 0 and no exchange.
        var spec = Specs.FirstOrDefault(s => symbol.StartsWith(s.Key, StringComparison.Ordinal)).Value;
        var chart = new BrimeRo
        {
            Security = new()
            {
                Instrument = symbol, SecurityId = symbol, TickSize = spec.Tick, TickCost = spec.Cost,
                Exchange = spec.Exchange, QuoteCurrency = "USD", Expiration = Expiry(symbol),
            },
            Portfolio = portfolio,
            TradingManager = new(portfolio),
            ChartType = "TimeFrame",
            TimeFrame = "M1",
        };
        chart.Trades.AddRange(trades);
        return chart;
    }

    // First day of the contract month of a symbol such as NQH7; unset when there is no month code.
    private static DateTime Expiry(string symbol)
    {
        // The month code is the second-to-last character. In NQH7, H sits at index 2 of the code
        // string, giving month 3. A symbol of two characters or fewer, or a code not in the
        // string, gives month 0 and so MinValue.
        int month = "FGHJKMNQUVXZ".IndexOf(symbol.Length > 2 ? symbol[^2] : ' ') + 1;
        if (month == 0 || !char.IsDigit(symbol[^1])) return DateTime.MinValue;
        // The digit picks a year in the current decade; a year already past moves on by ten, so
        // the result is never before the current year.
        int year = DateTime.UtcNow.Year / 10 * 10 + (symbol[^1] - '0');
        if (year < DateTime.UtcNow.Year) year += 10;
        return new DateTime(year, month, 1);
    }

    /// <summary>
    /// Quote and depth rows get Direction Between; IsBid and IsAsk tell their sides apart.
    /// </summary>
    private static MarketDataArg Arg(string[] row) => new()
    {
        Time = DateTime.Parse(row[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
        Price = decimal.Parse(row[3], CultureInfo.InvariantCulture),
        Volume = decimal.Parse(row[4], CultureInfo.InvariantCulture),
        Direction = row[2] == "buy" ? TradeDirection.Buy : row[2] == "sell" ? TradeDirection.Sell : TradeDirection.Between,
        IsBid = row[2] is "bid" or "dbid",
        IsAsk = row[2] is "ask" or "dask",
    };
}
