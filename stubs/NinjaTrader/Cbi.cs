// Stand-in for the NinjaTrader 8 API (NinjaTrader.Cbi): instruments, connections, orders,
// positions and executions as plain state that the host program registers and changes.
using System;
using System.Collections.Generic;
using NinjaTrader.Data;

namespace NinjaTrader.Cbi
{
    public enum Currency
    {
        UsDollar, Euro, BritishPound, JapaneseYen, SwissFranc, CanadianDollar, AustralianDollar,
        NewZealandDollar, HongKongDollar, SingaporeDollar, KoreanWon, IndianRupee, SwedishKrona,
        NorwegianKrone, DanishKrone, MexicanPeso, BrazilianReal, ChineseYuan, MalaysianRinggit,
        ThaiBaht, TaiwaneseDollar, SouthAfricanRand, CzechKoruna, HungarianForint, PolishZloty,
        TurkishLira, IsraeliShekel, RussianRuble, SaudiRiyal
    }

    public enum AccountItem { CashValue, RealizedProfitLoss, UnrealizedProfitLoss, BuyingPower }
    public enum AccountStatus { Enabled, Disabled }
    public enum ConnectionStatus { Connected, Disconnected }
    public enum Provider { Simulator, Playback, Replay }
    public enum Mode { Simulation, Live }
    public enum ErrorCode { NoError, NoData }
    public enum MarketPosition { Flat, Long, Short }
    public enum Operation { Add, Update, Remove }
    public enum OrderAction { Buy, Sell, SellShort }
    public enum OrderEntry { Manual }
    public enum OrderState { Submitted, Working, Filled, Cancelled, Rejected }
    public enum OrderType { Market, Limit, StopMarket, StopLimit, MIT }
    public enum PerformanceUnit { Currency }
    public enum TimeInForce { Day, Gtc }

    public class MasterInstrument
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public double TickSize { get; set; }
        public double PointValue { get; set; }
        public Currency Currency { get; set; }
        public TradingHours TradingHours { get; set; }

        public double RoundToTickSize(double price)
        {
            return Math.Round(price / TickSize) * TickSize;
        }
    }

    public class Instrument
    {
        private static readonly Dictionary<string, Instrument> registered = new Dictionary<string, Instrument>();
        private static int nextId;

        public Instrument(string fullName, MasterInstrument master, DateTime expiry, string exchange)
        {
            FullName = fullName;
            MasterInstrument = master;
            Expiry = expiry;
            Exchange = exchange;
            Id = ++nextId;
            Trades = new List<MarketDataEventArgs>();
            MarketData = new MarketData(this);
            MarketDepth = new MarketDepth(this);
        }

        public int Id { get; private set; }
        public string FullName { get; private set; }
        public MasterInstrument MasterInstrument { get; private set; }
        public DateTime Expiry { get; private set; }
        public string Exchange { get; private set; }
        public MarketData MarketData { get; private set; }
        public MarketDepth MarketDepth { get; private set; }

        // Host side: the trades the host holds as this instrument's history.
        public List<MarketDataEventArgs> Trades { get; private set; }

        // Host side: the instrument database.
        public static void Register(Instrument instrument)
        {
            lock (registered)
            {
                registered[instrument.FullName] = instrument;
            }
        }

        /// <summary>
        /// The create argument is ignored, so a name that was never passed to Register gives null
        /// either way; NinjaTrader's GetInstrument can create the instrument when create is true.
        /// </summary>
        public static Instrument GetInstrument(string name, bool create)
        {
            lock (registered)
            {
                Instrument found;
                return registered.TryGetValue(name, out found) ? found : null;
            }
        }

        // The last live trade price, else the last trade of the history.
        internal double LastPrice()
        {
            if (MarketData.Last > 0)
            {
                return MarketData.Last;
            }
            return Trades.Count > 0 ? Trades[Trades.Count - 1].Price : 0;
        }
    }

    public class ConnectOptions
    {
        public Mode Mode { get; set; }

        public static string GetBrandName(Provider provider, bool full)
        {
            return provider.ToString();
        }
    }

    public class ConnectionStatusEventArgs : EventArgs
    {
    }

    public class Connection
    {
        public static event EventHandler<ConnectionStatusEventArgs> ConnectionStatusUpdate;

        public ConnectOptions Options { get; set; }
        public string[] Features { get; set; }
        public TimeInForce[] TimeInForces { get; set; }
        public OrderType[] OrderTypes { get; set; }
    }

    public class Order
    {
        public long Id { get; set; }
        public string OrderId { get; set; }
        public Account Account { get; set; }
        public Instrument Instrument { get; set; }
        public OrderAction OrderAction { get; set; }
        public OrderType OrderType { get; set; }
        public TimeInForce TimeInForce { get; set; }
        public OrderState OrderState { get; set; }
        public int Quantity { get; set; }
        public int Filled { get; set; }
        public double LimitPrice { get; set; }
        public double StopPrice { get; set; }
        public int QuantityChanged { get; set; }
        public double LimitPriceChanged { get; set; }
        public double StopPriceChanged { get; set; }
        public string Oco { get; set; }
        public string Name { get; set; }
        public string OnBehalfOf { get; set; }
        public bool IsSimulatedStop { get; set; }

        public static bool IsTerminalState(OrderState state)
        {
            return state == OrderState.Filled || state == OrderState.Cancelled || state == OrderState.Rejected;
        }
    }

    public class Position
    {
        public Account Account { get; set; }
        public Instrument Instrument { get; set; }
        public MarketPosition MarketPosition { get; set; }
        public int Quantity { get; set; }
        public double AveragePrice { get; set; }

        // Double.MinValue as the price means the instrument's last price.
        public double GetUnrealizedProfitLoss(PerformanceUnit unit, double price)
        {
            double last = price == Double.MinValue ? Instrument.LastPrice() : price;
            int sign = MarketPosition == MarketPosition.Short ? -1 : 1;
            return (last - AveragePrice) * sign * Quantity * Instrument.MasterInstrument.PointValue;
        }
    }

    public class Execution
    {
        public Account Account { get; set; }
        public Instrument Instrument { get; set; }
        public double Commission { get; set; }
    }

    public class AccountStatusEventArgs : EventArgs
    {
    }

    public class AccountItemEventArgs : EventArgs
    {
    }

    public class OrderEventArgs : EventArgs
    {
        public Order Order { get; set; }
        public string OrderId { get; set; }
        public OrderState OrderState { get; set; }
        public int Quantity { get; set; }
        public int Filled { get; set; }
        public double LimitPrice { get; set; }
        public double StopPrice { get; set; }
        public ErrorCode Error { get; set; }
        public string Comment { get; set; }
        public DateTime Time { get; set; }
    }

    public class ExecutionEventArgs : EventArgs
    {
        public Execution Execution { get; set; }
        public string ExecutionId { get; set; }
        public string OrderId { get; set; }
        public MarketPosition MarketPosition { get; set; }
        public Operation Operation { get; set; }
        public int Quantity { get; set; }
        public double Price { get; set; }
        public DateTime Time { get; set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public Position Position { get; set; }
        public MarketPosition MarketPosition { get; set; }
        public Operation Operation { get; set; }
        public int Quantity { get; set; }
        public double AveragePrice { get; set; }
    }
}
