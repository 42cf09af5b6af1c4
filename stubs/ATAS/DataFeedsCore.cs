// Stand-in for the ATAS API (ATAS.DataFeedsCore): orders, securities, portfolios, positions and a
// trading manager that works orders in memory. Market orders fill at once at the last trade price;
// a disconnected portfolio refuses new orders.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ATAS.Strategies.Chart;

namespace ATAS.DataFeedsCore;

public enum OrderDirections { Buy, Sell }
public enum OrderStates { None, Active, Done, Failed }
public enum OrderTypes { Market, Limit, Stop, StopLimit }
public enum ConnectionState { Connected, Disconnected }

public enum TimeInForce
{
    Day,
    GoodTillCancel,
    ImmediateOrCancel,
    FillOrKill,
    GTC = GoodTillCancel,
    Ioc = ImmediateOrCancel,
    Fok = FillOrKill
}

public class Security
{
    public string Instrument { get; set; }
    public string SecurityId { get; set; }
    public string ConnectorId { get; set; }
    public string Exchange { get; set; }
    public string QuoteCurrency { get; set; }
    public decimal TickSize { get; set; }
    public decimal TickCost { get; set; }
    public DateTime Expiration { get; set; }
}

public class Portfolio
{
    public string AccountID { get; set; }
    public bool IsRealAccount { get; set; }
    public ConnectionState? ConnectionState { get; set; }
    public string Currency { get; set; }
    public decimal Balance { get; set; }
    public decimal BalancePower { get; set; }
    public decimal ClosedPnL { get; set; }
    public decimal OpenPnL { get; set; }
}

public class Order
{
    public string Id { get; set; }
    public long ExtId { get; set; }
    public Portfolio Portfolio { get; set; }
    public string AccountID { get; set; }
    public Security Security { get; set; }
    public string SecurityId { get; set; }
    public OrderDirections Direction { get; set; }
    public OrderTypes Type { get; set; }
    public OrderStates State { get; set; }
    public TimeInForce TimeInForce { get; set; }
    public decimal QuantityToFill { get; set; }
    public decimal Unfilled { get; set; }
    public decimal Price { get; set; }
    public decimal TriggerPrice { get; set; }
    public bool Canceled { get; set; }
    public string OCOGroup { get; set; }
    public string Comment { get; set; }

    public Order Clone() => (Order)MemberwiseClone();
}

public class Position
{
    public Security Security { get; set; }
    public string SecurityId { get; set; }
    public decimal Volume { get; set; }
    public decimal AveragePrice { get; set; }
    public decimal UnrealizedPnL { get; set; }
}

public class MyTrade
{
    public string Id { get; set; }
    public string OrderId { get; set; }
    public Security Security { get; set; }
    public string SecurityId { get; set; }
    public OrderDirections OrderDirection { get; set; }
    public decimal Volume { get; set; }
    public decimal Price { get; set; }
    public decimal? Commission { get; set; }
    public DateTime Time { get; set; }
}

public class TradingManager(Portfolio portfolio)
{
    private static long _lastId;
    private readonly List<Order> _orders = new();

    public Portfolio Portfolio { get; } = portfolio;
    public Position Position { get; private set; }
    public IEnumerable<Order> Orders { get { lock (_orders) return _orders.ToList(); } }

    // The chart whose events this manager raises; set when the chart takes it.
    internal ChartStrategy Chart { get; set; }

    public void OpenOrder(Order order, bool a, bool b, bool c)
    {
        if (Portfolio.ConnectionState == ConnectionState.Disconnected)
        {
            order.State = OrderStates.Failed;
            Chart.RaiseOrderRegisterFailed(order, "portfolio not connected");
            return;
        }
        long id = Interlocked.Increment(ref _lastId);
        order.Id = "O" + id;
        order.ExtId = id;
        order.State = OrderStates.Active;
        order.Unfilled = order.QuantityToFill;
        lock (_orders) _orders.Add(order);
        Chart.RaiseNewOrder(order);
        // Only market orders fill here, so limit and stop orders stay Active; on a real ATAS
        // connection they fill when the price reaches them.
        if (order.Type == OrderTypes.Market)
            Fill(order, Chart.LastPrice);
    }

    public void CancelOrder(Order order, bool a, bool b)
    {
        order.Canceled = true;
        Chart.RaiseOrderChanged(order);
    }

    public void ModifyOrder(Order order, Order newOrder, bool a, bool b)
    {
        order.Price = newOrder.Price;
        order.TriggerPrice = newOrder.TriggerPrice;
        Chart.RaiseOrderChanged(order);
    }

    public void ClosePosition(Position position, bool a, bool b)
    {
        OpenOrder(new Order
        {
            Portfolio = Portfolio, AccountID = Portfolio.AccountID, Security = position.Security, Type = OrderTypes.Market,
            Direction = position.Volume > 0 ? OrderDirections.Sell : OrderDirections.Buy,
            QuantityToFill = Math.Abs(position.Volume)
        }, false, false, false);
    }

    private void Fill(Order order, decimal price)
    {
        order.State = OrderStates.Done;
        order.Unfilled = 0m;
        Chart.RaiseOrderChanged(order);
        Chart.RaiseNewMyTrade(new MyTrade
        {
            Id = "T" + order.ExtId, OrderId = order.Id, Security = order.Security, SecurityId = order.SecurityId,
            OrderDirection = order.Direction, Volume = order.QuantityToFill, Price = price, Time = DateTime.UtcNow
        });
        Position ??= new Position { Security = order.Security, SecurityId = order.SecurityId };
        decimal before = Position.Volume;
        decimal after = before + (order.Direction == OrderDirections.Buy ? order.QuantityToFill : -order.QuantityToFill);
        if (after == 0m)
            Position.AveragePrice = 0m;
        else if (before == 0m || Math.Sign(after) != Math.Sign(before))
            Position.AveragePrice = price;
        else if (Math.Abs(after) > Math.Abs(before))
            Position.AveragePrice = (Position.AveragePrice * Math.Abs(before) + price * order.QuantityToFill) / Math.Abs(after);
        Position.Volume = after;
        // Fills here change only the position. The portfolio's balance and PnL fields and the
        // position's UnrealizedPnL stay as set, whereas a live ATAS connection keeps them updated.
        Chart.RaisePositionChanged(Position);
    }
}
