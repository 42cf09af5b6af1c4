// Stand-in for the NinjaTrader 8 API (NinjaTrader.Data): live market data and depth events that
// the host program raises, and BarsRequest answered from the trades the host holds.
using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;

namespace NinjaTrader.Data
{
    public enum MarketDataType { Last, Bid, Ask }
    public enum BarsPeriodType { Tick, Minute, Day }
    public enum MergePolicy { DoNotMerge }

    public class TradingHours
    {
    }

    public class BarsPeriod
    {
        public BarsPeriodType BarsPeriodType { get; set; }
        public int Value { get; set; }
    }

    public class MarketDataEventArgs : EventArgs
    {
        public Instrument Instrument { get; set; }
        public MarketDataType MarketDataType { get; set; }
        public double Price { get; set; }
        public long Volume { get; set; }
        public DateTime Time { get; set; }
    }

    public class MarketDepthEventArgs : EventArgs
    {
        public Instrument Instrument { get; set; }
        public MarketDataType MarketDataType { get; set; }
        public Operation Operation { get; set; }
        public int Position { get; set; }
        public double Price { get; set; }
        public long Volume { get; set; }
        public DateTime Time { get; set; }
    }

    public class MarketData
    {
        private readonly Instrument instrument;

        public MarketData(Instrument instrument)
        {
            this.instrument = instrument;
        }

        public event EventHandler<MarketDataEventArgs> Update;

        // The price of the last live trade.
        internal double Last { get; private set; }

        // Host side: a level 1 event of this instrument.
        public void Raise(MarketDataType type, double price, long volume, DateTime time)
        {
            if (type == MarketDataType.Last)
            {
                Last = price;
            }
            EventHandler<MarketDataEventArgs> handler = Update;
            if (handler != null)
            {
                handler(this, new MarketDataEventArgs { Instrument = instrument, MarketDataType = type, Price = price, Volume = volume, Time = time });
            }
        }
    }

    public class MarketDepth
    {
        private readonly Instrument instrument;

        public MarketDepth(Instrument instrument)
        {
            this.instrument = instrument;
        }

        public event EventHandler<MarketDepthEventArgs> Update;

        // Host side: one depth level of this instrument at its position, best price first.
        public void Raise(MarketDataType type, Operation operation, int position, double price, long volume, DateTime time)
        {
            EventHandler<MarketDepthEventArgs> handler = Update;
            if (handler != null)
            {
                handler(this, new MarketDepthEventArgs { Instrument = instrument, MarketDataType = type, Operation = operation, Position = position, Price = price, Volume = volume, Time = time });
            }
        }
    }

    public class Bars
    {
        private readonly List<DateTime> times = new List<DateTime>();
        private readonly List<double[]> prices = new List<double[]>();
        private readonly List<long> volumes = new List<long>();

        public int Count
        {
            get { return times.Count; }
        }

        public DateTime GetTime(int index) { return times[index]; }
        public double GetOpen(int index) { return prices[index][0]; }
        public double GetHigh(int index) { return prices[index][1]; }
        public double GetLow(int index) { return prices[index][2]; }
        public double GetClose(int index) { return prices[index][3]; }
        public long GetVolume(int index) { return volumes[index]; }

        // Adds a trade to the bar starting at start when merging, else opens a bar.
        internal void Add(DateTime start, double price, long volume, bool merge)
        {
            int last = times.Count - 1;
            if (merge && last >= 0 && times[last] == start)
            {
                double[] bar = prices[last];
                bar[1] = Math.Max(bar[1], price);
                bar[2] = Math.Min(bar[2], price);
                bar[3] = price;
                volumes[last] += volume;
                return;
            }
            times.Add(start);
            prices.Add(new double[] { price, price, price, price });
            volumes.Add(volume);
        }
    }

    public class BarsRequest : IDisposable
    {
        private readonly Instrument instrument;
        private readonly DateTime from;
        private readonly DateTime to;

        public BarsRequest(Instrument instrument, DateTime from, DateTime to)
        {
            this.instrument = instrument;
            this.from = from.ToUniversalTime();
            this.to = to.ToUniversalTime();
        }

        public BarsPeriod BarsPeriod { get; set; }
        public TradingHours TradingHours { get; set; }
        public MergePolicy MergePolicy { get; set; }
        public Bars Bars { get; private set; }

        // Builds the bars from the host's trades between from and to: one a minute, one a UTC
        // day or one a trade.
        public void Request(Action<BarsRequest, ErrorCode, string> callback)
        {
            // The callback runs on the caller's thread before Request returns, whereas NinjaTrader
            // answers a BarsRequest asynchronously once the data has loaded.
            Bars bars = new Bars();
            List<MarketDataEventArgs> trades;
            lock (instrument.Trades)
            {
                trades = new List<MarketDataEventArgs>(instrument.Trades);
            }
            foreach (MarketDataEventArgs trade in trades)
            {
                DateTime time = trade.Time.ToUniversalTime();
                if (time < from || time > to)
                {
                    continue;
                }
                DateTime start = time;
                // BarsPeriod.Value is ignored here, so a Minute request always gives one-minute
                // bars and a Tick request gives one bar per trade; NinjaTrader uses Value as the
                // period length. TradingHours is ignored too, so Day bars end at UTC midnight
                // rather than at the session end.
                if (BarsPeriod.BarsPeriodType == BarsPeriodType.Minute)
                {
                    start = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0, DateTimeKind.Utc);
                }
                else if (BarsPeriod.BarsPeriodType == BarsPeriodType.Day)
                {
                    start = time.Date;
                }
                bars.Add(start, trade.Price, trade.Volume, BarsPeriod.BarsPeriodType != BarsPeriodType.Tick);
            }
            Bars = bars;
            callback(this, ErrorCode.NoError, "");
        }

        public void Dispose()
        {
        }
    }
}
