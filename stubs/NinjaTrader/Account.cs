// Stand-in for the NinjaTrader 8 API (NinjaTrader.Cbi.Account): a simulated account that works
// orders in memory. Market orders fill at once at the instrument's last trade price.
using System;
using System.Collections.Generic;

namespace NinjaTrader.Cbi
{
    public class Account
    {
        public static readonly string PFSimulationAccountPrefixLegacy = "";
        public static readonly string BackTestAccountName = "Backtest";
        private static long nextOrderId;
        private static long nextExecutionId;

        public static event EventHandler<AccountStatusEventArgs> AccountStatusUpdate;

        // Host side: the accounts the platform knows.
        public static readonly List<Account> All = new List<Account>();

        private readonly Dictionary<AccountItem, double> values = new Dictionary<AccountItem, double>();

        public Account()
        {
            Orders = new List<Order>();
            Positions = new List<Position>();
        }

        public string Name { get; set; }
        public Provider Provider { get; set; }
        public Connection Connection { get; set; }
        public ConnectionStatus ConnectionStatus { get; set; }
        public AccountStatus AccountStatus { get; set; }
        public Currency Denomination { get; set; }
        public int MaxOrderSize { get; set; }
        public List<Order> Orders { get; private set; }
        public List<Position> Positions { get; private set; }

        public event EventHandler<OrderEventArgs> OrderUpdate;
        public event EventHandler<ExecutionEventArgs> ExecutionUpdate;
        public event EventHandler<PositionEventArgs> PositionUpdate;
        public event EventHandler<AccountItemEventArgs> AccountItemUpdate;

        // Host side: the cash, realized P&L and buying power the platform holds.
        public void Set(AccountItem item, double value)
        {
            lock (values)
            {
                values[item] = value;
            }
            EventHandler<AccountItemEventArgs> handler = AccountItemUpdate;
            if (handler != null)
            {
                // The event args are left empty here, while NinjaTrader's AccountItemEventArgs
                // carry the item and its new value.
                handler(this, new AccountItemEventArgs());
            }
        }

        public double Get(AccountItem item, Currency currency)
        {
            if (item == AccountItem.UnrealizedProfitLoss)
            {
                double sum = 0;
                lock (Positions)
                {
                    foreach (Position position in Positions)
                    {
                        sum += position.GetUnrealizedProfitLoss(PerformanceUnit.Currency, Double.MinValue);
                    }
                }
                return sum;
            }
            lock (values)
            {
                double value;
                return values.TryGetValue(item, out value) ? value : 0;
            }
        }

        public bool IsOrderTypeSupported(OrderType orderType)
        {
            return Connection == null || Connection.OrderTypes == null || Array.IndexOf(Connection.OrderTypes, orderType) >= 0;
        }

        public static Order FindOrderById(IList<Order> orders, string orderId)
        {
            foreach (Order order in orders)
            {
                if (order.OrderId == orderId)
                {
                    return order;
                }
            }
            return null;
        }

        public Order CreateOrder(Instrument instrument, OrderAction action, OrderType orderType, OrderEntry entry,
            TimeInForce timeInForce, int quantity, double limitPrice, double stopPrice, string oco, string name,
            DateTime gtd, object customOrder)
        {
            Order order = new Order();
            order.Id = System.Threading.Interlocked.Increment(ref nextOrderId);
            order.OrderId = "NT" + order.Id;
            order.Account = this;
            order.Instrument = instrument;
            order.OrderAction = action;
            order.OrderType = orderType;
            order.TimeInForce = timeInForce;
            order.Quantity = quantity;
            order.LimitPrice = limitPrice;
            order.StopPrice = stopPrice;
            order.Oco = oco;
            order.Name = name;
            return order;
        }

        public void Submit(IEnumerable<Order> orders)
        {
            foreach (Order order in orders)
            {
                lock (Orders)
                {
                    Orders.Add(order);
                }
                // Submitted and Working are raised back to back inside Submit, with no Accepted
                // step. In NinjaTrader, these updates come from the connection after Submit
                // returns.
                Update(order, OrderState.Submitted);
                Update(order, OrderState.Working);
                // Only market orders fill here, so limit and stop orders stay Working; a
                // NinjaTrader connection fills them when the price reaches them.
                if (order.OrderType == OrderType.Market)
                {
                    Fill(order, order.Instrument.LastPrice());
                }
            }
        }

        public void Cancel(IEnumerable<Order> orders)
        {
            foreach (Order order in orders)
            {
                // Goes straight to Cancelled with no CancelPending update, which NinjaTrader
                // reports first.
                Update(order, OrderState.Cancelled);
            }
        }

        public void Change(IEnumerable<Order> orders)
        {
            foreach (Order order in orders)
            {
                // Applies the changed values and reports Working at once, skipping the
                // ChangePending and ChangeSubmitted updates that NinjaTrader sends.
                order.Quantity = order.QuantityChanged;
                order.LimitPrice = order.LimitPriceChanged;
                order.StopPrice = order.StopPriceChanged;
                Update(order, OrderState.Working);
            }
        }

        public void CancelAllOrders(Instrument instrument)
        {
            List<Order> working = new List<Order>();
            lock (Orders)
            {
                foreach (Order order in Orders)
                {
                    if (order.Instrument == instrument && !Order.IsTerminalState(order.OrderState))
                    {
                        working.Add(order);
                    }
                }
            }
            Cancel(working);
        }

        public void Flatten(ICollection<Instrument> instruments)
        {
            foreach (Instrument instrument in instruments)
            {
                Position position = PositionOf(instrument);
                if (position == null)
                {
                    continue;
                }
                OrderAction action = position.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.Buy;
                Submit(new Order[] { CreateOrder(instrument, action, OrderType.Market, OrderEntry.Manual,
                    TimeInForce.Day, position.Quantity, 0, 0, "", "Close", DateTime.MaxValue, null) });
            }
        }

        private Position PositionOf(Instrument instrument)
        {
            lock (Positions)
            {
                foreach (Position position in Positions)
                {
                    if (position.Instrument == instrument)
                    {
                        return position;
                    }
                }
            }
            return null;
        }

        private void Update(Order order, OrderState state)
        {
            order.OrderState = state;
            EventHandler<OrderEventArgs> handler = OrderUpdate;
            if (handler == null)
            {
                return;
            }
            OrderEventArgs args = new OrderEventArgs();
            args.Order = order;
            args.OrderId = order.OrderId;
            args.OrderState = state;
            args.Quantity = order.Quantity;
            args.Filled = order.Filled;
            args.LimitPrice = order.LimitPrice;
            args.StopPrice = order.StopPrice;
            args.Time = DateTime.Now;
            handler(this, args);
        }

        private void Fill(Order order, double price)
        {
            order.Filled = order.Quantity;
            Update(order, OrderState.Filled);
            bool buy = order.OrderAction == OrderAction.Buy;

            // This Execution carries only Account and Instrument, with price and quantity only in
            // the event args; a NinjaTrader Execution holds them itself.
            Execution execution = new Execution();
            execution.Account = this;
            execution.Instrument = order.Instrument;
            EventHandler<ExecutionEventArgs> onExecution = ExecutionUpdate;
            if (onExecution != null)
            {
                ExecutionEventArgs args = new ExecutionEventArgs();
                args.Execution = execution;
                args.ExecutionId = "EX" + System.Threading.Interlocked.Increment(ref nextExecutionId);
                args.OrderId = order.OrderId;
                args.MarketPosition = buy ? MarketPosition.Long : MarketPosition.Short;
                args.Operation = Operation.Add;
                args.Quantity = order.Quantity;
                args.Price = price;
                args.Time = DateTime.Now;
                onExecution(this, args);
            }

            Position position = PositionOf(order.Instrument);
            Operation operation = Operation.Update;
            if (position == null)
            {
                position = new Position();
                position.Account = this;
                position.Instrument = order.Instrument;
                operation = Operation.Add;
            }
            int before = position.MarketPosition == MarketPosition.Short ? -position.Quantity : position.Quantity;
            int after = before + (buy ? order.Quantity : -order.Quantity);
            if (after == 0)
            {
                operation = Operation.Remove;
            }
            else if (before == 0 || Math.Sign(after) != Math.Sign(before))
            {
                position.AveragePrice = price;
            }
            else if (Math.Abs(after) > Math.Abs(before))
            {
                position.AveragePrice = (position.AveragePrice * Math.Abs(before) + price * order.Quantity) / Math.Abs(after);
            }
            position.Quantity = Math.Abs(after);
            position.MarketPosition = after > 0 ? MarketPosition.Long : after < 0 ? MarketPosition.Short : MarketPosition.Flat;
            lock (Positions)
            {
                if (operation == Operation.Add)
                {
                    Positions.Add(position);
                }
                else if (operation == Operation.Remove)
                {
                    Positions.Remove(position);
                }
            }
            EventHandler<PositionEventArgs> onPosition = PositionUpdate;
            if (onPosition != null)
            {
                PositionEventArgs args = new PositionEventArgs();
                args.Position = position;
                args.MarketPosition = position.MarketPosition;
                args.Operation = operation;
                args.Quantity = position.Quantity;
                args.AveragePrice = position.AveragePrice;
                onPosition(this, args);
            }
        }
    }
}
