// Stand-in for the order-execution platform's data model (not the real platform: no broker, no
// server). Its state lives in memory in Platform, shared by every OrderDataModel of the process;
// a test or the example fills it and drives its events.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TradeStation.Domain.OX.Managed
{
    public delegate void AliasChangedEventHandler(object sender, bool show);

    public interface IOXDataModelEvents
    {
        event EventHandler Reset;
        event AliasChangedEventHandler AliasChanged;
    }

    /// <summary>
    /// What a symbol trades with, for GetOrderSymbolInfo.
    /// </summary>
    public class SymbolInfo
    {
        public double MinMove { get; set; }
        public short BaseCode { get; set; }
        public double Last { get; set; }
    }

    /// <summary>
    /// The platform's state: what the models hand out, the booked orders, and the events a test
    /// can raise.
    /// </summary>
    public static class Platform
    {
        private static readonly List<OrderDataModel> Models = new List<OrderDataModel>();
        private static int _lastOrderId;

        public static CollectionProperty<SimpleClassProperty<AccountInfo>> Accounts { get; private set; }
        public static Dictionary<AssetType, CollectionProperty<SimpleClassProperty<string>>> Routes { get; private set; }
        public static Dictionary<AssetType, CollectionProperty<SimpleClassProperty<string>>> Durations { get; private set; }
        public static Dictionary<AssetType, Preferences> Preferences { get; private set; }
        public static SimpleClassProperty<string> LastMessage { get; private set; }
        public static CollectionPropertyEx<PositionInfo> Positions { get; private set; }
        public static CollectionPropertyEx<Order> Orders { get; private set; }
        public static Dictionary<string, SymbolInfo> Symbols { get; private set; }
        public static bool MarketOpen { get; set; }

        static Platform()
        {
            Clear();
        }

        /// <summary>
        /// Starts over with an empty platform; models made earlier keep what they were given but
        /// get no more events.
        /// </summary>
        public static void Clear()
        {
            lock (Models) Models.Clear();
            var assetTypes = (AssetType[])Enum.GetValues(typeof(AssetType));
            Accounts = new CollectionProperty<SimpleClassProperty<AccountInfo>>();
            Routes = assetTypes.ToDictionary(t => t, t => new CollectionProperty<SimpleClassProperty<string>>());
            Durations = assetTypes.ToDictionary(t => t, t => new CollectionProperty<SimpleClassProperty<string>>());
            Preferences = assetTypes.ToDictionary(t => t, t => new Preferences());
            LastMessage = new SimpleClassProperty<string>("LastMessage");
            Positions = new CollectionPropertyEx<PositionInfo>();
            Orders = new CollectionPropertyEx<Order>();
            Symbols = new Dictionary<string, SymbolInfo>();
            MarketOpen = false;
        }

        /// <summary>
        /// Adds an account; alias may be null.
        /// </summary>
        public static AccountInfo AddAccount(string account, string alias)
        {
            var info = new AccountInfo();
            info.Account.Value = account;
            if (alias != null) info.Alias.Value = alias;
            info.CanShowAlias.Value = false;
            Accounts.Value.Add(new SimpleClassProperty<AccountInfo>(account, info));
            return info;
        }

        public static PositionInfo AddPosition(string account, string symbol, double quantity)
        {
            var position = new PositionInfo();
            position.Account.Value = account;
            position.Symbol.Value = symbol;
            position.Quantity.Value = quantity;
            Positions.Add(account + "|" + symbol, position);
            return position;
        }

        /// <summary>
        /// The platform was reset: every model raises Reset.
        /// </summary>
        public static void RaiseReset()
        {
            foreach (var model in LiveModels()) model.OnReset();
        }

        /// <summary>
        /// The user changed the show-alias setting: every account takes it, then every model
        /// raises AliasChanged.
        /// </summary>
        public static void RaiseAliasChanged(bool show)
        {
            foreach (var account in Accounts.Value) account.Value.CanShowAlias.Value = show;
            foreach (var model in LiveModels()) model.OnAliasChanged(show);
        }

        private static List<OrderDataModel> LiveModels()
        {
            lock (Models) return Models.ToList();
        }

        internal static void Register(OrderDataModel model, bool add)
        {
            lock (Models)
            {
                if (add) Models.Add(model);
                else Models.Remove(model);
            }
        }

        internal static string NextOrderId()
        {
            return System.Threading.Interlocked.Increment(ref _lastOrderId).ToString();
        }
    }

    /// <summary>
    /// One client of the platform: hands out the shared state, fills and books its working order.
    /// </summary>
    public class OrderDataModel : IOXDataModelEvents, IDisposable
    {
        private readonly Order _working = new Order();

        public event EventHandler Reset;
        public event AliasChangedEventHandler AliasChanged;

        public OrderDataModel(bool startStreaming)
        {
            Platform.Register(this, true);
        }

        /// <summary>
        /// No option-chain stream stands behind this stand-in.
        /// </summary>
        public void NeedUpdateForOptionChain(bool need) { }

        public void Dispose()
        {
            Platform.Register(this, false);
        }

        internal void OnReset()
        {
            var handler = Reset;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        internal void OnAliasChanged(bool show)
        {
            var handler = AliasChanged;
            if (handler != null) handler(this, show);
        }

        public void GetAccountsInfo(ref CollectionProperty<SimpleClassProperty<AccountInfo>> accounts, AssetType assetType)
        {
            accounts = Platform.Accounts;
        }

        public void GetRoutes(out CollectionProperty<SimpleClassProperty<string>> routes, AssetType assetType)
        {
            routes = Platform.Routes[assetType];
        }

        public void GetDurations(out CollectionProperty<SimpleClassProperty<string>> durations, AssetType assetType)
        {
            durations = Platform.Durations[assetType];
        }

        public void GetPreferences(out Preferences preferences, AssetType assetType)
        {
            preferences = Platform.Preferences[assetType];
        }

        public SimpleClassProperty<string> LastMessage()
        {
            return Platform.LastMessage;
        }

        public void GetPositions(out CollectionPropertyEx<PositionInfo> positions)
        {
            positions = Platform.Positions;
        }

        public void GetOrders(ref CollectionPropertyEx<Order> orders)
        {
            orders = Platform.Orders;
        }

        public void InitOrder(out Order order)
        {
            order = _working;
        }

        public bool ValidateUserSettings(out string error)
        {
            error = null;
            if (!Platform.Accounts.Value.Any(a => a.HasValue && a.Value.Account.Value == _working.BrokerID.Value))
                error = string.Format("Unknown account '{0}'.", _working.BrokerID.Value);
            else if (_working.Quantity.Value <= 0)
                error = "The quantity must be above 0.";
            return error == null;
        }

        /// <summary>
        /// Books a copy of the working order under a new order id; the working order then goes
        /// back to the state of a new order.
        /// </summary>
        public bool SendOrder(out string error)
        {
            if (!ValidateUserSettings(out error)) return false;
            var booked = new Order();
            ((ICopyable)booked).CopyFrom(_working);
            foreach (var leg in _working.Legs)
            {
                var copy = new OrderLeg();
                ((ICopyable)copy).CopyFrom(leg);
                copy.DisplayOrderAction.Value = DisplayAction(leg.OrderAction.Value);
                booked.Legs.Add(copy);
            }
            string id = Platform.NextOrderId();
            booked.OrderID.Value = id;
            booked.ClientID.Value = "C" + id;
            booked.OrderStatus.Value = "Received";
            booked.QuantityLeft.Value = booked.Quantity.Value;
            booked.Account.Value = booked.BrokerID.Value;
            booked.EntertedTime.Value = DateTime.UtcNow.ToOADate();
            booked.DisplayOrderAction.Value = DisplayAction(booked.OrderAction.Value);
            Platform.Orders.Add(id, booked);
            ((ICopyable)_working).Clear();
            _working.Legs.Clear();
            return true;
        }

        private static string DisplayAction(OrderAction action)
        {
            switch (action)
            {
                case OrderAction.SellOpen: return "Sell Short";
                case OrderAction.Close: return "Sell";
                case OrderAction.BuyToClose: return "Buy to Cover";
                default: return "Buy";
            }
        }

        public void CancelOrder(string orderId)
        {
            Cancel(Platform.Orders.Value[orderId]);
        }

        private static void Cancel(Order order)
        {
            order.OrderStatus.Value = "Cancelled";
            order.QuantityLeft.Value = 0;
        }

        /// <summary>
        /// Cancels the open orders of a symbol; only Day orders unless includeNonDay.
        /// </summary>
        public void CancelAllSymbolOrder(string symbol, bool includeNonDay, bool confirm)
        {
            foreach (var order in Platform.Orders.Value.Values.Where(o => o.Symbol.Value == symbol && o.QuantityLeft.Value > 0 &&
                                                                           (includeNonDay || o.Duration.Value == "Day")).ToList())
                Cancel(order);
        }

        /// <summary>
        /// Copies the fields the sparse order sets onto the booked order with its id; a new
        /// quantity leaves what is not filled of it.
        /// </summary>
        public void ReplaceOrder(Order order)
        {
            var booked = Platform.Orders.Value[order.OrderID.Value];
            ((ICopyable)booked).CopyFrom(order);
            if (order.Quantity.HasValue) booked.QuantityLeft.Value = booked.Quantity.Value - booked.FilledQty.Value;
        }

        public bool CanReplaceOrder(string orderId)
        {
            Order order;
            return Platform.Orders.Value.TryGetValue(orderId, out order) && order.QuantityLeft.Value > 0;
        }

        public string GetOrderString(string orderId)
        {
            Order order;
            if (!Platform.Orders.Value.TryGetValue(orderId, out order)) return string.Empty;
            return string.Format("{0} {1} {2} {3} {4} {5} {6}", order.DisplayOrderAction.Value, order.Quantity.Value, order.Symbol.Value,
                order.OrderType.Value, order.LimitPrice.Value.Value, order.Duration.Value, order.OrderStatus.Value);
        }

        public bool GetOrderSymbolInfo(string orderId, ref double minMove, ref short basecode, ref double last)
        {
            Order order;
            SymbolInfo info;
            if (!Platform.Orders.Value.TryGetValue(orderId, out order) || !Platform.Symbols.TryGetValue(order.Symbol.Value, out info))
                return false;
            minMove = info.MinMove;
            basecode = info.BaseCode;
            last = info.Last;
            return true;
        }

        public bool IsMarketOpen(string symbol)
        {
            return Platform.MarketOpen;
        }

        public bool IsOrderForNextSession()
        {
            return !Platform.MarketOpen;
        }
    }
}
