// Stand-in for the ATAS API (ATAS.Strategies.Chart.ChartStrategy): the chart the host program
// opens, with its candles, trades, best bid and ask, depth book and trading manager.
using System;
using System.Collections.Generic;
using System.Linq;
using ATAS.DataFeedsCore;
using ATAS.Indicators;

namespace ATAS.Strategies.Chart
{
    public abstract class ChartStrategy
    {
        private readonly SortedDictionary<decimal, MarketDataArg> _bids = new();
        private readonly SortedDictionary<decimal, MarketDataArg> _asks = new();
        private TradingManager _tradingManager;
        private decimal? _lastLive;

        protected ChartStrategy(bool useCandles) { }

        // --- set by the host --------------------------------------------------
        public Security Security { get; set; }
        public IInstrumentInfo InstrumentInfo { get; set; }
        public Portfolio Portfolio { get; set; }
        public IChart ChartInfo { get; set; }
        public string ChartType { get; set; }
        public string TimeFrame { get; set; }
        /// <summary>The trades the chart was loaded with, oldest first.</summary>
        public List<MarketDataArg> Trades { get; } = new();

        public TradingManager TradingManager
        {
            get => _tradingManager;
            set { _tradingManager = value; if (value != null) value.Chart = this; }
        }

        /// <summary>The price of the last live trade, else of the last loaded trade.</summary>
        internal decimal LastPrice => _lastLive ?? LoadedTrades().LastOrDefault()?.Price ?? 0m;

        // --- what the strategy reads -----------------------------------------
        protected MarketDataArg BestBid { get; private set; }
        protected MarketDataArg BestAsk { get; private set; }
        protected IMarketDepthInfoProvider MarketDepthInfo => new DepthSnapshot(this);
        protected int CurrentBar => Candles().Count;

        protected IndicatorCandle GetCandle(int bar) => Candles()[bar];

        /// <summary>
        /// Here the action runs at once on the caller's thread, whereas ATAS hands it to the
        /// chart's GUI thread.
        /// </summary>
        protected void DoActionInGuiThread(Action action) => action();

        protected decimal ShrinkPrice(decimal price) =>
            Security == null || Security.TickSize <= 0m ? price : Math.Round(price / Security.TickSize) * Security.TickSize;

        /// <summary>
        /// Answers within the call from the loaded trades; in ATAS the request goes to the data
        /// server and OnCumulativeTradesResponse fires later.
        /// </summary>
        protected void RequestForCumulativeTrades(CumulativeTradesRequest request)
        {
            var rows = LoadedTrades().Where(t => t.Time >= request.From && t.Time <= request.To)
                .Select(t => new CumulativeTrade { Time = t.Time, Lastprice = t.Price, Volume = t.Volume, Ticks = { t } })
                .ToList();
            OnCumulativeTradesResponse(request, rows);
        }

        // --- overridden by the strategy --------------------------------------
        protected abstract void OnCalculate(int bar, decimal value);
        protected virtual void OnStarted() { }
        protected virtual void OnStopping() { }
        protected virtual void OnNewTrade(MarketDataArg trade) { }
        protected virtual void OnBestBidAskChanged(MarketDataArg depth) { }
        protected virtual void MarketDepthsChanged(IEnumerable<MarketDataArg> depths) { }
        protected virtual void OnCumulativeTradesResponse(CumulativeTradesRequest request, IEnumerable<CumulativeTrade> cumulativeTrades) { }
        protected virtual void OnNewOrder(Order order) { }
        protected virtual void OnOrderChanged(Order order) { }
        protected virtual void OnNewMyTrade(MyTrade myTrade) { }
        protected virtual void OnPositionChanged(Position position) { }
        protected virtual void OnOrderRegisterFailed(Order order, string message) { }
        protected virtual void OnOrderCancelFailed(Order order, string message) { }
        protected virtual void OnOrderModifyFailed(Order order, Order newOrder, string error) { }

        // --- host calls --------------------------------------------------------
        public void Start() => OnStarted();

        public void Stop() => OnStopping();

        public void NewTrade(MarketDataArg trade)
        {
            _lastLive = trade.Price;
            OnNewTrade(trade);
        }

        /// <summary>A new best bid (IsBid) or best ask.</summary>
        public void BestBidAsk(MarketDataArg level)
        {
            if (level.IsBid) BestBid = level;
            else BestAsk = level;
            OnBestBidAskChanged(level);
        }

        /// <summary>One depth level; volume 0 removes it.</summary>
        public void Depth(MarketDataArg level)
        {
            var book = level.IsBid ? _bids : _asks;
            lock (book)
            {
                if (level.Volume == 0m) book.Remove(level.Price);
                else book[level.Price] = level;
            }
            MarketDepthsChanged(new[] { level });
        }

        internal void RaiseNewOrder(Order order) => OnNewOrder(order);
        internal void RaiseOrderChanged(Order order) => OnOrderChanged(order);
        internal void RaiseNewMyTrade(MyTrade trade) => OnNewMyTrade(trade);
        internal void RaisePositionChanged(Position position) => OnPositionChanged(position);
        internal void RaiseOrderRegisterFailed(Order order, string message) => OnOrderRegisterFailed(order, message);

        private List<MarketDataArg> LoadedTrades()
        {
            lock (Trades) return Trades.ToList();
        }

        // One candle a minute, built from the loaded trades.
        private List<IndicatorCandle> Candles()
        {
            var candles = new List<IndicatorCandle>();
            foreach (var t in LoadedTrades())
            {
                var minute = new DateTime(t.Time.Ticks - t.Time.Ticks % TimeSpan.TicksPerMinute, t.Time.Kind);
                var c = candles.LastOrDefault();
                if (c == null || c.Time != minute)
                    candles.Add(new IndicatorCandle { Time = minute, Open = t.Price, High = t.Price, Low = t.Price, Close = t.Price, Volume = t.Volume });
                else
                {
                    c.High = Math.Max(c.High, t.Price);
                    c.Low = Math.Min(c.Low, t.Price);
                    c.Close = t.Price;
                    c.Volume += t.Volume;
                }
            }
            return candles;
        }

        private sealed class DepthSnapshot(ChartStrategy chart) : IMarketDepthInfoProvider
        {
            public IEnumerable<MarketDataArg> GetMarketDepthSnapshot()
            {
                lock (chart._bids) lock (chart._asks)
                    return chart._bids.Values.Concat(chart._asks.Values).ToList();
            }
        }
    }
}
