// Stand-in for the order-execution platform's domain types (not the real platform): orders, legs,
// accounts, positions and preferences, with only the members the order manager calls.
using System;
using System.Collections.Generic;
using TradeStation.Domain.OX.Managed;

namespace TradeStation.Domain.OX
{
    public enum AssetType
    {
        Equity,
        Option,
        MultiLeg
    }

    public enum OrderType
    {
        Limit,
        Market,
        StopMarket,
        StopLimit
    }

    public enum OrderAction
    {
        Open,
        SellOpen,
        Close,
        BuyToClose
    }

    /// <summary>
    /// A price; HasValue tells whether it was ever set.
    /// </summary>
    public class Price
    {
        private double _value;

        public bool HasValue { get; private set; }

        public double Value
        {
            get { return _value; }
            set { _value = value; HasValue = true; }
        }
    }

    public class MarketData : Record
    {
        public SimpleClassProperty<string> BaseSymbol { get; } = new SimpleClassProperty<string>();
        public SimpleClassProperty<double> Ask { get; } = new SimpleClassProperty<double>();
        public SimpleClassProperty<double> Bid { get; } = new SimpleClassProperty<double>();
        public SimpleClassProperty<double> Last { get; } = new SimpleClassProperty<double>();
        public SimpleClassProperty<double> StrikePrice { get; } = new SimpleClassProperty<double>();
        /// <summary>0 a call, 1 a put.</summary>
        public SimpleClassProperty<int> OptionType { get; } = new SimpleClassProperty<int>();
        public SimpleClassProperty<int> Category { get; } = new SimpleClassProperty<int>();
    }

    /// <summary>
    /// An order; after the first leg, which is the order itself, a spread's legs are in Legs.
    /// Dates are OLE Automation dates.
    /// </summary>
    public class Order : Record
    {
        public SimpleClassProperty<string> OrderID { get; } = new SimpleClassProperty<string>();
        public SimpleClassProperty<string> ClientID { get; } = new SimpleClassProperty<string>();
        public SimpleClassProperty<int> GeneratingApp { get; } = new SimpleClassProperty<int>();
        public SimpleClassProperty<string> BrokerID { get; } = new SimpleClassProperty<string>();
        public SimpleClassProperty<string> Account { get; } = new SimpleClassProperty<string>();
        public SimpleClassProperty<string> BaseSymbol { get; } = new SimpleClassProperty<string>();
        public SimpleClassProperty<string> Symbol { get; } = new SimpleClassProperty<string>();
        public SimpleClassProperty<string> Duration { get; } = new SimpleClassProperty<string>();
        public SimpleClassProperty<string> Route { get; } = new SimpleClassProperty<string>();
        public SimpleClassProperty<string> MultiLegOrderName { get; } = new SimpleClassProperty<string>();
        public SimpleClassProperty<string> OrderStatus { get; } = new SimpleClassProperty<string>();
        public SimpleClassProperty<string> DisplayOrderAction { get; } = new SimpleClassProperty<string>();
        public SimpleClassProperty<OrderType> OrderType { get; } = new SimpleClassProperty<OrderType>();
        public SimpleClassProperty<OrderAction> OrderAction { get; } = new SimpleClassProperty<OrderAction>();
        public SimpleClassProperty<Price> LimitPrice { get; } = new SimpleClassProperty<Price>("LimitPrice", new Price());
        public SimpleClassProperty<Price> StopPrice { get; } = new SimpleClassProperty<Price>("StopPrice", new Price());
        public SimpleClassProperty<int> Quantity { get; } = new SimpleClassProperty<int>();
        public SimpleClassProperty<int> QuantityLeft { get; } = new SimpleClassProperty<int>();
        public SimpleClassProperty<int> FilledQty { get; } = new SimpleClassProperty<int>();
        public SimpleClassProperty<double> FilledPrice { get; } = new SimpleClassProperty<double>();
        public SimpleClassProperty<double> ExpirationDate { get; } = new SimpleClassProperty<double>();
        public SimpleClassProperty<double> EntertedTime { get; } = new SimpleClassProperty<double>();
        public MarketData MarketData { get; } = new MarketData();
        public List<OrderLeg> Legs { get; } = new List<OrderLeg>();
    }

    public class OrderLeg : Record
    {
        public SimpleClassProperty<string> Symbol { get; } = new SimpleClassProperty<string>();
        public SimpleClassProperty<string> BaseSymbol { get; } = new SimpleClassProperty<string>();
        public SimpleClassProperty<string> DisplayOrderAction { get; } = new SimpleClassProperty<string>();
        public SimpleClassProperty<OrderAction> OrderAction { get; } = new SimpleClassProperty<OrderAction>();
        public SimpleClassProperty<int> Quantity { get; } = new SimpleClassProperty<int>();
        public SimpleClassProperty<int> FilledQuantity { get; } = new SimpleClassProperty<int>();
        public SimpleClassProperty<double> ExpirationDate { get; } = new SimpleClassProperty<double>();
        public SimpleClassProperty<double> StrikePrice { get; } = new SimpleClassProperty<double>();
        public SimpleClassProperty<bool> IsPut { get; } = new SimpleClassProperty<bool>();
    }

    public class AccountInfo : Record
    {
        public SimpleClassProperty<string> Account { get; } = new SimpleClassProperty<string>();
        public SimpleClassProperty<string> Alias { get; } = new SimpleClassProperty<string>();
        public SimpleClassProperty<bool> CanShowAlias { get; } = new SimpleClassProperty<bool>();
    }

    public class PositionInfo : Record
    {
        public SimpleClassProperty<string> Symbol { get; } = new SimpleClassProperty<string>();
        public SimpleClassProperty<string> Account { get; } = new SimpleClassProperty<string>();
        public SimpleClassProperty<double> Quantity { get; } = new SimpleClassProperty<double>();
        public SimpleClassProperty<double> AvgPrice { get; } = new SimpleClassProperty<double>();
        /// <summary>In percent: 2.5 is 2.5%.</summary>
        public SimpleClassProperty<double> PercentChange { get; } = new SimpleClassProperty<double>();
        public SimpleClassProperty<double> OpenPL { get; } = new SimpleClassProperty<double>();
    }

    /// <summary>
    /// The user's order preferences for one asset type; the order manager only hands them on.
    /// </summary>
    public class Preferences
    {
    }
}
