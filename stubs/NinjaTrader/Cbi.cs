// Stand-in for the NinjaTrader 8 host (not NinjaTrader itself): accounts, orders, positions and
// instruments as the indicators call them. The host (or the example that plays its part) adds
// accounts to Account.All and sets their values and positions; nothing here talks to a broker.
using System;
using System.Collections.Generic;

namespace NinjaTrader.Cbi
{
	public enum MarketPosition { Flat, Long, Short }

	public enum OrderState { Initialized, Submitted, Filled }

	public enum OrderAction { Buy }

	public enum OrderType { Market, Limit, StopMarket }

	public enum OrderEntry { Manual }

	public enum TimeInForce { Day }

	public enum AccountItem { RealizedProfitLoss, UnrealizedProfitLoss, NetLiquidation }

	public enum Currency { UsDollar }

	public enum PerformanceUnit { Currency }

	public class MasterInstrument
	{
		public string Name { get; set; }
		public double TickSize { get; set; }
		public double PointValue { get; set; }
	}

	public class Instrument
	{
		public string FullName { get; set; }
		public MasterInstrument MasterInstrument { get; set; }
	}

	public class Order
	{
		public Account Account { get; internal set; }
		public Instrument Instrument { get; internal set; }
		public string OrderId { get; internal set; }
		public string Name { get; internal set; }
		public OrderAction OrderAction { get; internal set; }
		public OrderType OrderType { get; internal set; }
		public OrderState OrderState { get; internal set; }
		public int Quantity { get; internal set; }
		public bool IsMarket => OrderType == OrderType.Market;
		public bool IsLimit => OrderType == OrderType.Limit;
		public bool IsStopMarket => OrderType == OrderType.StopMarket;
	}

	public class Position
	{
		public Account Account { get; internal set; }
		public Instrument Instrument { get; internal set; }
		public MarketPosition MarketPosition { get; internal set; }
		public int Quantity { get; internal set; }
		public double AveragePrice { get; internal set; }

		/// <summary>Open P/L at the given price (double.MinValue: at the average price), signed by side.</summary>
		public double GetUnrealizedProfitLoss(PerformanceUnit unit, double price)
		{
			if (MarketPosition == MarketPosition.Flat)
				return 0.0;
			double at = price == double.MinValue ? AveragePrice : price;
			double side = MarketPosition == MarketPosition.Long ? 1.0 : -1.0;
			return side * (at - AveragePrice) * Quantity * Instrument.MasterInstrument.PointValue;
		}
	}

	public class OrderEventArgs : EventArgs
	{
		public Order Order { get; internal set; }
	}

	public class PositionEventArgs : EventArgs
	{
		public Position Position { get; internal set; }
	}

	public class Account
	{
		private static int nextOrderId;
		private readonly Dictionary<AccountItem, double> values = new Dictionary<AccountItem, double>();

		public Account(string name)
		{
			Name = name;
		}

		/// <summary>Every account the platform knows; lock it while reading.</summary>
		public static List<Account> All { get; } = new List<Account>();

		public string Name { get; }
		public List<Position> Positions { get; } = new List<Position>();
		public List<Order> Orders { get; } = new List<Order>();

		public event EventHandler<OrderEventArgs> OrderUpdate;
		public event EventHandler<PositionEventArgs> PositionUpdate;

		public double Get(AccountItem item, Currency currency)
		{
			double value;
			return values.TryGetValue(item, out value) ? value : 0.0;
		}

		/// <summary>Host side: the account's current value of an item.</summary>
		public void SetValue(AccountItem item, double value)
		{
			values[item] = value;
		}

		public Order CreateOrder(Instrument instrument, OrderAction action, OrderType orderType, OrderEntry orderEntry,
			TimeInForce timeInForce, int quantity, double limitPrice, double stopPrice, string oco, string name,
			DateTime gtd, object customOrder)
		{
			return new Order
			{
				Account = this,
				Instrument = instrument,
				OrderId = (++nextOrderId).ToString(),
				Name = name,
				OrderAction = action,
				OrderType = orderType,
				OrderState = OrderState.Initialized,
				Quantity = quantity
			};
		}

		public void Submit(IEnumerable<Order> orders)
		{
			foreach (Order order in orders)
			{
				order.OrderState = OrderState.Submitted;
				Orders.Add(order);
				OrderUpdate?.Invoke(this, new OrderEventArgs { Order = order });
			}
		}

		/// <summary>Closes the positions on these instruments.</summary>
		public void Flatten(ICollection<Instrument> instruments)
		{
			foreach (Instrument instrument in instruments)
				UpdatePosition(instrument, MarketPosition.Flat, 0, 0.0);
		}

		/// <summary>Host side: sets the position on an instrument and raises PositionUpdate.</summary>
		public void UpdatePosition(Instrument instrument, MarketPosition marketPosition, int quantity, double averagePrice)
		{
			Position position = Positions.Find(p => p.Instrument == instrument);
			if (position == null)
			{
				position = new Position { Account = this, Instrument = instrument };
				Positions.Add(position);
			}
			position.MarketPosition = marketPosition;
			position.Quantity = quantity;
			position.AveragePrice = averagePrice;
			PositionUpdate?.Invoke(this, new PositionEventArgs { Position = position });
		}
	}

	public static class UserEntitlement
	{
		/// <summary>This machine's id: its network name.</summary>
		public static string MachineId => Environment.MachineName;
	}
}
