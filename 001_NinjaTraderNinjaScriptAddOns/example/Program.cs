/*
 * Replays a comma-separated feed file as a NinjaTrader host would for DeepWebBridge. Contracts and
 * the Sim101 account are registered first, because a row is kept only if its symbol resolves.
 * Every trade row is loaded into its instrument's Trades before the bridge is made Active. Rows
 * are then raised one every 200 ms: quotes and trades as market data, and dbid/dask rows as depth
 * changes against price ladders that Main keeps per side. Ctrl+C ends the replay early; otherwise
 * Main waits for it after the last row, then moves the bridge to Terminated.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;
#endregion

namespace DeepWebBridgeExample
{
    // Does the NinjaTrader host's part for DeepWebBridge: the instrument
    // database, the Sim101 account, the history and the live events of a
    // feed file (time,symbol,kind,price,volume).
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: dotnet run --project 001_NinjaTraderNinjaScriptAddOns/example -- FEED.csv");
                return 1;
            }
            // Contracts are built from today's date, so a row naming a contract outside the
            // 18-month window fails the lookup below and is skipped.
            RegisterInstruments(DateTime.Now.Date);
            RegisterAccount();

            List<string[]> rows = new List<string[]>();
            foreach (string line in File.ReadAllLines(args[0]))
            {
                string[] row = line.Split(',');
                // Price, volume and time are not checked here. An unparseable trade row throws in
                // Event while the file is read; any other kind throws when its turn comes in the
                // replay.
                if (row.Length != 5 || Instrument.GetInstrument(row[1].Trim(), false) == null)
                {
                    if (line.Trim().Length > 0)
                    {
                        Console.Error.WriteLine("skipped: " + line);
                    }
                    continue;
                }
                rows.Add(row);
                // The same trade row is raised again as a live Last event during the replay.
                if (row[2].Trim() == "trade")
                {
                    Instrument.GetInstrument(row[1].Trim(), false).Trades.Add(Event(row));
                }
            }

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the default exit keeps the process alive, so the bridge can still be
                // moved to Terminated.
                e.Cancel = true;
                stop.Set();
            };
            DeepWebBridge bridge = new DeepWebBridge();
            bridge.SetState(State.SetDefaults);
            bridge.SetState(State.Active);

            Dictionary<string, List<double>> ladders = new Dictionary<string, List<double>>();
            // WaitOne(200) paces the replay at one row per 200 ms and returns true once stop is
            // set, which ends the loop early.
            for (int n = 0; n < rows.Count && !stop.WaitOne(200); n++)
            {
                MarketDataEventArgs e = Event(rows[n]);
                string kind = rows[n][2].Trim();
                if (kind == "dbid" || kind == "dask")
                {
                    // The host keeps each side's ladder, best price first: a new price is added
                    // at its position, a known one updated there, volume 0 removes it.
                    string side = rows[n][1].Trim() + kind;
                    if (!ladders.ContainsKey(side))
                    {
                        ladders[side] = new List<double>();
                    }
                    List<double> ladder = ladders[side];
                    int position = ladder.IndexOf(e.Price);
                    // The operation is picked before the ladder changes: volume 0 gives Remove
                    // even for an unknown price, a known price gives Update, and anything else
                    // gives Add.
                    Operation operation = e.Volume == 0 ? Operation.Remove : position >= 0 ? Operation.Update : Operation.Add;
                    if (position < 0)
                    {
                        // A new price goes after every better one, meaning higher for bids and
                        // lower for asks. With bids 101, 100, 99, a bid at 99.5 has two higher
                        // prices and lands at index 2. A Remove of an unknown price is also
                        // inserted here and taken out again below, so the raised position is where
                        // it would have stood.
                        position = ladder.FindAll(p => kind == "dbid" ? p > e.Price : p < e.Price).Count;
                        ladder.Insert(position, e.Price);
                    }
                    if (operation == Operation.Remove)
                    {
                        ladder.RemoveAt(position);
                    }
                    e.Instrument.MarketDepth.Raise(kind == "dbid" ? MarketDataType.Bid : MarketDataType.Ask,
                        operation, position, e.Price, e.Volume, e.Time);
                }
                else
                {
                    e.Instrument.MarketData.Raise(e.MarketDataType, e.Price, e.Volume, e.Time);
                }
            }
            stop.WaitOne();
            bridge.SetState(State.Terminated);
            return 0;
        }

        private static MarketDataEventArgs Event(string[] row)
        {
            MarketDataEventArgs e = new MarketDataEventArgs();
            // A time without an offset is read as UTC and one with an offset is converted, so
            // every event Time is UTC.
            e.Time = DateTime.Parse(row[0].Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            e.Instrument = Instrument.GetInstrument(row[1].Trim(), false);
            string kind = row[2].Trim();
            e.MarketDataType = kind == "bid" ? MarketDataType.Bid : kind == "ask" ? MarketDataType.Ask : MarketDataType.Last;
            e.Price = double.Parse(row[3].Trim(), CultureInfo.InvariantCulture);
            e.Volume = long.Parse(row[4].Trim(), CultureInfo.InvariantCulture);
            return e;
        }

        // Contracts of the five roots for the next 18 months, each with its
        // Expiry on the first day of its contract month.
        public static void RegisterInstruments(DateTime today)
        {
            Register("NQ", "Nasdaq-100 E-mini", 0.25, 20, "CME", today);
            Register("ES", "S&P 500 E-mini", 0.25, 50, "CME", today);
            Register("GC", "Gold", 0.1, 100, "COMEX", today);
            Register("6E", "Euro FX", 0.00005, 125000, "CME", today);
            Register("CL", "Crude Oil", 0.01, 1000, "NYMEX", today);
        }

        /// <summary>
        /// Registers a contract for each of the root's active months among the 18 months from the
        /// current one. Each is named by root, a space, then two-digit month and year, with the
        /// month's first day as expiry. Starting in January, this gives NQ six contracts, GC nine
        /// and CL eighteen.
        /// </summary>
        private static void Register(string root, string description, double tickSize, double pointValue, string exchange, DateTime today)
        {
            MasterInstrument master = new MasterInstrument();
            master.Name = root;
            master.Description = description;
            master.TickSize = tickSize;
            master.PointValue = pointValue;
            master.Currency = Currency.UsDollar;
            master.TradingHours = new TradingHours();
            for (int n = 0; n < 18; n++)
            {
                DateTime month = new DateTime(today.Year, today.Month, 1).AddMonths(n);
                if (Array.IndexOf(DeepWebRollCalendar.ActiveMonths(root), month.Month) < 0)
                {
                    continue;
                }
                string name = root + " " + month.ToString("MM-yy", CultureInfo.InvariantCulture);
                Instrument.Register(new Instrument(name, master, month, exchange));
            }
        }

        // One connected simulation account, Sim101.
        public static Account RegisterAccount()
        {
            Account account = new Account();
            account.Name = "Sim101";
            account.Provider = Provider.Simulator;
            account.ConnectionStatus = ConnectionStatus.Connected;
            account.Denomination = Currency.UsDollar;
            account.Connection = new Connection();
            account.Connection.Options = new ConnectOptions { Mode = Mode.Simulation };
            account.Connection.Features = new string[] { "Bracket", "Oco" };
            account.Connection.TimeInForces = new TimeInForce[] { TimeInForce.Day, TimeInForce.Gtc };
            account.Connection.OrderTypes = new OrderType[] { OrderType.Market, OrderType.Limit, OrderType.StopMarket, OrderType.StopLimit };
            account.Set(AccountItem.CashValue, 100000);
            account.Set(AccountItem.BuyingPower, 100000);
            // The list is emptied under its lock first, so Sim101 ends up the only known account.
            lock (Account.All)
            {
                Account.All.Clear();
                Account.All.Add(account);
            }
            return account;
        }
    }
}
