/*
 * Wraps an OrderDataModel for one order-entry view. It pulls accounts, durations, routes,
 * preferences, the last server message, positions and orders from the model, and mirrors them into
 * the OXDataSet tables and into BindingLists that controls can bind to. Model collections are
 * watched through ListChanged, PropertyChanged and OnAddNew handlers. The methods that fetch a
 * subscribed collection first detach their handler from the old instance, so a server reset that
 * reruns InitializeDataModel does not stack handlers. Positions and orders are matched to existing
 * rows by key and updated column by column, most columns only when null or different. Outgoing
 * orders are built on the single Order the model hands out in the constructor: InitOrder fills it
 * from an OrderInfo, and SendOrder, CancelOrder and ReplaceOrder forward to the model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;

using AnalyzerInterface;

using OptionsCache;

using TradeStation.Domain.OX;
using TradeStation.Domain.OX.Managed;

namespace OXDoc
{
    /// <summary>
    /// Owns the OrderDataModel it creates in the constructor and releases it in Dispose, where most
    /// model references are also set to null.
    /// </summary>
    public class OxManager
    {
        /// <summary>
        /// Written as RP_PARENTID on each real-position row inserted here, so all those rows share
        /// the parent id 0.
        /// </summary>
        private const int MasterRowId = 0;
        private readonly OrderDataModel _dataModel;
        private readonly IOXDataModelEvents _orderEvents;
        /// <summary>
        /// The one working order the model hands out in the constructor. InitOrder,
        /// SetSingleOrderProperties and SetSpreadOrderProperties overwrite its fields for each new
        /// order, and the Underlying setter writes into it as well.
        /// </summary>
        private Order _order;

        /// <summary>
        /// Collections owned by the model and replaced on each fetch, which is why handlers are
        /// detached from the old instance before the Get methods ask for new ones.
        /// </summary>
        private CollectionPropertyEx<Order> _orders;
        private CollectionProperty<SimpleClassProperty<AccountInfo>> _accounts;
        private CollectionProperty<SimpleClassProperty<string>> _spreadDurations;
        private CollectionProperty<SimpleClassProperty<string>> _optionDurations;
        private CollectionProperty<SimpleClassProperty<string>> _equityDurations;
        private CollectionProperty<SimpleClassProperty<string>> _spreadRoutes;
        private CollectionProperty<SimpleClassProperty<string>> _equityRoutes;
        private CollectionProperty<SimpleClassProperty<string>> _optionRoutes;
        private SimpleClassProperty<string> _lastServerMessage;
        private Preferences _equityPreferences;
        private Preferences _optionPreferences;

        /// <summary>
        /// Bindable copies of the model collections. Each list object is created once and then
        /// cleared and refilled in place, so a control bound to it keeps the same list across
        /// refreshes and resets.
        /// </summary>
        private BindingList<AccountData> _bindingAccount;
        private BindingList<string> _bindingSpreadDuration;
        private BindingList<string> _bindingOptionDuration;
        private BindingList<string> _bindingEquityDuration;
        private BindingList<string> _bindingSpreadRoutes;
        private BindingList<string> _bindingEquityRoutes;
        private BindingList<string> _bindingOptionRoutes;

        private CollectionPropertyEx<PositionInfo> _positions;
        /// <summary>
        /// Instrument data supplied by the caller. Position rows look up option type, expiration,
        /// strike, contract size and underlying symbol in it by symbol.
        /// </summary>
        private readonly InstrumentsDataSet _outSideDataSet;

        /// <summary>
        /// Write-only: both BaseSymbol and Symbol of the working order receive the value. The
        /// setter does nothing once _order is null, as it is after Dispose.
        /// </summary>
        public string Underlying
        {
            set
            {
                if (_order != null)
                {
                    _order.BaseSymbol.Value = value;
                    _order.Symbol.Value = value;
                }
            }
        }

        /// <summary>
        /// Raised after OrderEventsReset has cleared the tables and reloaded everything from the
        /// model, with a fresh EventArgs.
        /// </summary>
        public event OnTradeServerReset OnResetServer;
        /// <summary>
        /// Raised after an alias change has been applied to positions, account rows and account
        /// bindings; handlers receive null as the second argument.
        /// </summary>
        public event OnAccountAliasChanged OnAliasSettingChanged;

        /// <summary>
        /// Each read rebuilds the list from the model's accounts before returning it, so callers
        /// always get the same BindingList instance with current contents.
        /// </summary>
        public BindingList<AccountData> Accounts
        {
            get
            {
                UpdateAccountBinding();
                return _bindingAccount;
            }
        }

        /// <summary>
        /// Creates the list on first use, then clears it and adds one AccountData for each account
        /// that has a value. With no account collection, the list ends up empty.
        /// </summary>
        private void UpdateAccountBinding()
        {
            if (_bindingAccount == null) _bindingAccount = new BindingList<AccountData>();
            _bindingAccount.Clear();

            if (_accounts != null)
            {
                foreach (SimpleClassProperty<AccountInfo> account in _accounts.Value.Where(account => account.HasValue))
                {
                    _bindingAccount.Add(new AccountData
                    {
                        Account = account.Value.Account.Value,
                        Alias = account.Value.Alias.Value,
                        ShowAlias = account.Value.CanShowAlias.Value
                    });
                }
            }
        }

        /// <summary>
        /// Like the other duration and route properties, every get clears and refills the shared
        /// list for its asset type; spreads use AssetType.MultiLeg.
        /// </summary>
        public BindingList<string> SpreadDurations
        {
            get { return BindingDurations(AssetType.MultiLeg); }
        }

        public BindingList<string> EquityDurations
        {
            get { return BindingDurations(AssetType.Equity); }
        }

        public BindingList<string> OptionDurations
        {
            get { return BindingDurations(AssetType.Option); }
        }

        /// <summary>
        /// Picks the cached list and the model collection for the asset type, creating the list on
        /// first use, then refills it from the entries that have a value. An asset type outside the
        /// three cases gets a new, unshared list that stays empty, because no collection is chosen
        /// for it.
        /// </summary>
        private BindingList<string> BindingDurations(AssetType kind)
        {
            BindingList<string> bindinglist = null;
            CollectionProperty<SimpleClassProperty<string>> collection = null;
            switch (kind)
            {
                case AssetType.Equity:
                    if (_bindingEquityDuration == null) _bindingEquityDuration = new BindingList<string>();
                    bindinglist = _bindingEquityDuration;
                    collection = _equityDurations;
                    break;
                case AssetType.Option:
                    if (_bindingOptionDuration == null) _bindingOptionDuration = new BindingList<string>();
                    bindinglist = _bindingOptionDuration;
                    collection = _optionDurations;
                    break;
                case AssetType.MultiLeg:
                    if (_bindingSpreadDuration == null) _bindingSpreadDuration = new BindingList<string>();
                    bindinglist = _bindingSpreadDuration;
                    collection = _spreadDurations;
                    break;
            }

            if (bindinglist == null) bindinglist = new BindingList<string>();
            bindinglist.Clear();

            if (collection != null)
            {
                foreach (SimpleClassProperty<string> duration in collection.Value.Where(duration => duration.HasValue))
                {
                    // The entry is a SimpleClassProperty<string> added to a list of string, so
                    // this relies on an implicit conversion from that type to string.
                    bindinglist.Add(duration);
                }
            }

            return bindinglist;
        }

        public BindingList<string> SpreadRoutes
        {
            get { return BindingRoutes(AssetType.MultiLeg); }
        }

        public BindingList<string> EquityRoutes
        {
            get { return BindingRoutes(AssetType.Equity); }
        }

        public BindingList<string> OptionRoutes
        {
            get { return BindingRoutes(AssetType.Option); }
        }

        /// <summary>
        /// Same pattern as BindingDurations, applied to routes: one cached list per asset type,
        /// cleared and refilled from the entries with a value. An unknown type yields an empty
        /// throwaway list.
        /// </summary>
        private BindingList<string> BindingRoutes(AssetType kind)
        {
            BindingList<string> bindinglist = null;
            CollectionProperty<SimpleClassProperty<string>> collection = null;
            switch (kind)
            {
                case AssetType.Equity:
                    if (_bindingEquityRoutes == null) _bindingEquityRoutes = new BindingList<string>();
                    bindinglist = _bindingEquityRoutes;
                    collection = _equityRoutes;
                    break;
                case AssetType.Option:
                    if (_bindingOptionRoutes == null) _bindingOptionRoutes = new BindingList<string>();
                    bindinglist = _bindingOptionRoutes;
                    collection = _optionRoutes;
                    break;
                case AssetType.MultiLeg:
                    if (_bindingSpreadRoutes == null) _bindingSpreadRoutes = new BindingList<string>();
                    bindinglist = _bindingSpreadRoutes;
                    collection = _spreadRoutes;
                    break;
            }

            if (bindinglist == null) bindinglist = new BindingList<string>();
            bindinglist.Clear();

            if (collection != null)
            {
                foreach (SimpleClassProperty<string> route in collection.Value.Where(route => route.HasValue))
                {
                    bindinglist.Add(route);
                }
            }

            return bindinglist;
        }

        /// <summary>
        /// The dataset exposed through DataSet. It is created once for the manager's lifetime, and
        /// on reset its tables are cleared rather than replaced.
        /// </summary>
        private readonly OXDataSet _dataSet = new OXDataSet();
        /// <summary>
        /// Stable property handed out by LastMessage. GetLastMessage copies the model's message
        /// into it, so bindings survive when the model's own property object is replaced.
        /// </summary>
        private readonly SimpleClassProperty<string> _lastMessage = new SimpleClassProperty<string>("Message");

        /// <summary>
        /// Order matters here. The reset and alias handlers are hooked before anything is loaded,
        /// the working order is obtained next, and InitializeDataModel then fills every table and
        /// list.
        /// </summary>
        public OxManager(InstrumentsDataSet outSideDataSet)
        {
            _outSideDataSet = outSideDataSet;
            _dataModel = new OrderDataModel(false);
            _dataModel.NeedUpdateForOptionChain(true);
            _orderEvents = _dataModel;
            _orderEvents.Reset += OrderEventsReset;
            _orderEvents.AliasChanged += OrderEventsAliasChanged;
            _dataModel.InitOrder(out _order);
            InitializeDataModel();
        }

        /// <summary>
        /// Clears the position rows and reloads them, so each row is rebuilt and reads its alias
        /// afresh through GetAccountAlias. It then copies the new show flag to every account row
        /// and account binding before notifying listeners.
        /// </summary>
        private void OrderEventsAliasChanged(object sender, bool show)
        {
            // BeginLoadData and EndLoadData suspend notifications, index maintenance and
            // constraints while the table is emptied.
            _dataSet.RealPositions.BeginLoadData();
            _dataSet.RealPositions.Clear();
            _dataSet.RealPositions.EndLoadData();
            LoadRealPositions();

            foreach (OXDataSet.AccountsRow accountRow in _dataSet.Accounts.Rows)
            {
                accountRow.AC_ShowAlias = show;
            }

            foreach (AccountData accountBindingData in _bindingAccount)
            {
                accountBindingData.ShowAlias = show;
            }

            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot cause a null invocation.
            var tempEvent = OnAliasSettingChanged;
            if (tempEvent != null)
            {
                tempEvent(this, null);
            }
        }

        /// <summary>
        /// Accounts load first because positions and orders look up their alias in the Accounts
        /// table through GetAccountAlias. Loading accounts later would leave aliases empty when
        /// those rows are first inserted.
        /// </summary>
        private void InitializeDataModel()
        {
            GetAccounts();
            GetDurations();
            GetRoutes();
            GetPreferences();
            GetLastMessage();
            LoadRealPositions();
            GetOrders();
        }

        /// <summary>
        /// Detaches from the previous model message property, takes the current one, subscribes to
        /// it and copies its present value. After a reset, only the new property drives
        /// _lastMessage.
        /// </summary>
        private void GetLastMessage()
        {
            if (_lastServerMessage != null) _lastServerMessage.PropertyChanged -= LastMessagePropertyChanged;
            _lastServerMessage = _dataModel.LastMessage();
            _lastServerMessage.PropertyChanged += LastMessagePropertyChanged;
            _lastMessage.Value = _lastServerMessage.Value;
        }

        private void LastMessagePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only changes of Value are copied. A message property without a value gives an empty
            // string.
            if (e.PropertyName == "Value") _lastMessage.Value = _lastServerMessage != null && _lastServerMessage.HasValue ? _lastServerMessage.Value : "";
        }

        /// <summary>
        /// Handles a model reset: it empties the four tables, reloads everything through
        /// InitializeDataModel and then raises OnResetServer, so listeners see the reloaded data.
        /// </summary>
        private void OrderEventsReset(object sender, EventArgs e)
        {
            // Each table is cleared in its own try/finally, so EndLoadData still runs and takes
            // the table out of load mode if Clear throws.
            try
            {
                _dataSet.RealPositions.BeginLoadData();
                _dataSet.RealPositions.Clear();
            }
            finally { _dataSet.RealPositions.EndLoadData(); }

            try
            {
                _dataSet.Accounts.BeginLoadData();
                _dataSet.Accounts.Clear();
            }
            finally { _dataSet.Accounts.EndLoadData(); }

            try
            {
                _dataSet.Order_Legs.BeginLoadData();
                _dataSet.Order_Legs.Clear();
            }
            finally { _dataSet.Order_Legs.EndLoadData(); }

            try
            {
                _dataSet.Orders.BeginLoadData();
                _dataSet.Orders.Clear();
            }
            finally { _dataSet.Orders.EndLoadData(); }

            InitializeDataModel();

            var tempEvent = OnResetServer;
            if (tempEvent != null) tempEvent(this, new EventArgs());
        }

        /// <summary>
        /// Set by the first Dispose(true); later calls return at once.
        /// </summary>
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false, which makes Dispose return without doing anything. Cleanup
        /// happens only through an explicit Dispose call.
        /// </summary>
        ~OxManager()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (IsDisposed || !disposing) return;
            IsDisposed = true;

            // Dropping these references releases the manager's hold on the model collections and
            // preferences.
            _order = null;
            _orders = null;
            _positions = null;
            _accounts = null;
            _spreadRoutes = null;
            _optionRoutes = null;
            _equityRoutes = null;
            _equityPreferences = null;
            _optionPreferences = null;
            _spreadDurations = null;
            _optionDurations = null;
            _equityDurations = null;

            // The empty using block disposes _dataModel when the block ends.
            using (_dataModel) { }
        }

        /// <summary>
        /// Null until GetPreferences has run. Only equity and option preferences are fetched; there
        /// is none for spreads.
        /// </summary>
        public Preferences EquityPreferences
        {
            get { return _equityPreferences; }
        }

        public Preferences OptionPreferences
        {
            get { return _optionPreferences; }
        }

        public SimpleClassProperty<string> LastMessage
        {
            get { return _lastMessage; }
        }

        /// <summary>
        /// Detaches each route handler from its old collection, fetches the three route
        /// collections, and attaches handlers to whichever came back non-null, so a reset leaves
        /// one handler per list. The binding lists are not rebuilt here; the next read of
        /// SpreadRoutes, EquityRoutes or OptionRoutes refills them.
        /// </summary>
        private void GetRoutes()
        {
            if (_spreadRoutes != null) _spreadRoutes.Value.ListChanged -= SpreadRouteListChanged;
            if (_equityRoutes != null) _equityRoutes.Value.ListChanged -= EquityRouteListChanged;
            if (_optionRoutes != null) _optionRoutes.Value.ListChanged -= OptionRouteListChanged;

            _dataModel.GetRoutes(out _spreadRoutes, AssetType.MultiLeg);
            _dataModel.GetRoutes(out _optionRoutes, AssetType.Option);
            _dataModel.GetRoutes(out _equityRoutes, AssetType.Equity);

            if (_spreadRoutes != null) _spreadRoutes.Value.ListChanged += SpreadRouteListChanged;
            if (_equityRoutes != null) _equityRoutes.Value.ListChanged += EquityRouteListChanged;
            if (_optionRoutes != null) _optionRoutes.Value.ListChanged += OptionRouteListChanged;
        }

        /// <summary>
        /// Fetches equity and option preferences through out parameters; no spread preferences are
        /// requested.
        /// </summary>
        private void GetPreferences()
        {
            _dataModel.GetPreferences(out _equityPreferences, AssetType.Equity);
            _dataModel.GetPreferences(out _optionPreferences, AssetType.Option);
        }

        /// <summary>
        /// The three route handlers differ only in the asset type they pass to RouteListChanged.
        /// </summary>
        private void SpreadRouteListChanged(object sender, ListChangedEventArgs e)
        {
            RouteListChanged(AssetType.MultiLeg, e);
        }

        private void EquityRouteListChanged(object sender, ListChangedEventArgs e)
        {
            RouteListChanged(AssetType.Equity, e);
        }

        private void OptionRouteListChanged(object sender, ListChangedEventArgs e)
        {
            RouteListChanged(AssetType.Option, e);
        }

        /// <summary>
        /// Applies one change of a model route list to the matching binding list instead of
        /// rebuilding it. An added entry with a value is read at e.NewIndex in the model collection
        /// and appended, and Reset clears the binding list. Moved and Deleted changes fall through
        /// without effect.
        /// </summary>
        private void RouteListChanged(AssetType kind, ListChangedEventArgs e)
        {
            BindingList<string> bindinglist = null;
            CollectionProperty<SimpleClassProperty<string>> collection = null;
            switch (kind)
            {
                case AssetType.Equity:
                    if (_bindingEquityRoutes == null) _bindingEquityRoutes = new BindingList<string>();
                    bindinglist = _bindingEquityRoutes;
                    collection = _equityRoutes;
                    break;
                case AssetType.Option:
                    if (_bindingOptionRoutes == null) _bindingOptionRoutes = new BindingList<string>();
                    bindinglist = _bindingOptionRoutes;
                    collection = _optionRoutes;
                    break;
                case AssetType.MultiLeg:
                    if (_bindingSpreadRoutes == null) _bindingSpreadRoutes = new BindingList<string>();
                    bindinglist = _bindingSpreadRoutes;
                    collection = _spreadRoutes;
                    break;
            }

            if (collection == null && bindinglist == null) return;

            switch (e.ListChangedType)
            {
                case ListChangedType.ItemAdded:
                    if (collection != null && collection[e.NewIndex].HasValue)
                    {
                        bindinglist.Add(collection[e.NewIndex].Value);
                    }
                    break;
                case ListChangedType.ItemChanged:
                    if (collection != null && collection[e.NewIndex].HasValue)
                    {
                        bindinglist.Remove(collection[e.NewIndex].Value);
                    }
                    break;
                case ListChangedType.Reset:
                    bindinglist.Clear();
                    break;
            }
        }

        /// <summary>
        /// Same detach, fetch and reattach sequence as GetRoutes, applied to the three duration
        /// collections.
        /// </summary>
        private void GetDurations()
        {
            if (_spreadDurations != null) _spreadDurations.Value.ListChanged -= SpreadDurationListChanged;
            if (_optionDurations != null) _optionDurations.Value.ListChanged -= OptionDurationListChanged;
            if (_equityDurations != null) _equityDurations.Value.ListChanged -= EquityDurationListChanged;

            _dataModel.GetDurations(out _spreadDurations, AssetType.MultiLeg);
            _dataModel.GetDurations(out _optionDurations, AssetType.Option);
            _dataModel.GetDurations(out _equityDurations, AssetType.Equity);

            if (_spreadDurations != null) _spreadDurations.Value.ListChanged += SpreadDurationListChanged;
            if (_optionDurations != null) _optionDurations.Value.ListChanged += OptionDurationListChanged;
            if (_equityDurations != null) _equityDurations.Value.ListChanged += EquityDurationListChanged;
        }

        private void SpreadDurationListChanged(object sender, ListChangedEventArgs e)
        {
            DurationListChanged(AssetType.MultiLeg, e);
        }

        private void OptionDurationListChanged(object sender, ListChangedEventArgs e)
        {
            DurationListChanged(AssetType.Option, e);
        }

        private void EquityDurationListChanged(object sender, ListChangedEventArgs e)
        {
            DurationListChanged(AssetType.Equity, e);
        }

        /// <summary>
        /// Mirror of RouteListChanged for durations: added entries with a value are appended to the
        /// cached list, and Reset clears it.
        /// </summary>
        private void DurationListChanged(AssetType kind, ListChangedEventArgs e)
        {
            BindingList<string> bindinglist = null;
            CollectionProperty<SimpleClassProperty<string>> collection = null;
            switch (kind)
            {
                case AssetType.Equity:
                    if (_bindingEquityDuration == null) _bindingEquityDuration = new BindingList<string>();
                    bindinglist = _bindingEquityDuration;
                    collection = _equityDurations;
                    break;
                case AssetType.Option:
                    if (_bindingOptionDuration == null) _bindingOptionDuration = new BindingList<string>();
                    bindinglist = _bindingOptionDuration;
                    collection = _optionDurations;
                    break;
                case AssetType.MultiLeg:
                    if (_bindingSpreadDuration == null) _bindingSpreadDuration = new BindingList<string>();
                    bindinglist = _bindingSpreadDuration;
                    collection = _spreadDurations;
                    break;
            }

            if (collection == null && bindinglist == null) return;

            switch (e.ListChangedType)
            {
                case ListChangedType.ItemAdded:
                    if (collection != null && collection[e.NewIndex].HasValue)
                    {
                        bindinglist.Add(collection[e.NewIndex].Value);
                    }
                    break;
                case ListChangedType.ItemChanged:
                    if (collection != null && collection[e.NewIndex].HasValue)
                    {
                        bindinglist.Remove(collection[e.NewIndex].Value);
                    }
                    break;
                case ListChangedType.Reset:
                    bindinglist.Clear();
                    break;
            }
        }

        /// <summary>
        /// Fetches the accounts by ref, passing the current collection in, and asks only for the
        /// Option asset type. Each account with a value is loaded into the Accounts table, and the
        /// binding list is then rebuilt.
        /// </summary>
        private void GetAccounts()
        {
            if (_accounts != null) _accounts.Value.ListChanged -= AccountListChanged;

            _dataModel.GetAccountsInfo(ref _accounts, AssetType.Option);

            if (_accounts != null)
            {
                _accounts.Value.ListChanged += AccountListChanged;
                // InsertAccount takes an AccountInfo, so each entry goes through the implicit
                // conversion from SimpleClassProperty<AccountInfo>.
                foreach (SimpleClassProperty<AccountInfo> account in _accounts.Value.Where(account => account.HasValue))
                {
                    InsertAccount(account);
                }

                UpdateAccountBinding();
            }
        }

        /// <summary>
        /// Applies model account changes one at a time. An added account with a value goes into
        /// both the Accounts table and the binding list, and Reset empties both. Other change types
        /// leave them as they are.
        /// </summary>
        private void AccountListChanged(object sender, ListChangedEventArgs e)
        {
            if (_accounts == null) return;

            switch (e.ListChangedType)
            {
                case ListChangedType.ItemAdded:
                    if (_accounts[e.NewIndex].HasValue)
                    {
                        InsertAccount(_accounts[e.NewIndex].Value);
                        _bindingAccount.Add(new AccountData
                        {
                            Account = _accounts[e.NewIndex].Value.Account.Value,
                            Alias = _accounts[e.NewIndex].Value.Alias.Value,
                            ShowAlias = _accounts[e.NewIndex].Value.CanShowAlias.Value
                        });
                    }
                    break;
                case ListChangedType.Reset:
                    _dataSet.Accounts.Clear();
                    _bindingAccount.Clear();
                    break;
            }
        }

        /// <summary>
        /// Builds a full value array by column ordinal; columns not set here stay null. LoadDataRow
        /// with false does not call AcceptChanges on the row. If the table defines a primary key, a
        /// row with the same key is updated instead of a second one being added.
        /// </summary>
        private void InsertAccount(AccountInfo account)
        {
            var values = new object[_dataSet.Accounts.Columns.Count];
            values[_dataSet.Accounts.AC_AccountNameColumn.Ordinal] = account.Account.Value;
            values[_dataSet.Accounts.AC_AliasColumn.Ordinal] = account.Alias.Value;
            values[_dataSet.Accounts.AC_ShowAliasColumn.Ordinal] = account.CanShowAlias.Value;
            _dataSet.Accounts.LoadDataRow(values, false);
        }

        /// <summary>
        /// Chooses the action for a single order from the requested side and the account's current
        /// position in that symbol. Example: long 100 with Sell 60 gives Close, while Sell 120
        /// throws; short 50 with Buy 50 gives BuyToClose; no position or a flat one gives Open for
        /// Buy and SellOpen for Sell.
        /// </summary>
        private OrderAction DetermineOrderAction(Side side, int qty, string account, string symbol)
        {
            // NoSide is rejected up front with an ArgumentException; the other failures below
            // throw a plain Exception.
            if (side == Side.NoSide) throw new ArgumentException("Can't determine order action - order side is invalid");
            IEnumerable<OXDataSet.RealPositionsRow> realPositions = _dataSet.RealPositions.Where(rprow => rprow.RP_Account == account && rprow.RP_Symbol == symbol);

            Side positionSide = Side.NoSide;
            int positionQuantity = 0;

            // Without a matching row, the position stays NoSide with quantity 0 and takes the
            // no-position branch. With several matching rows, only the first is used.
            if (realPositions.Count() > 0)
            {
                OXDataSet.RealPositionsRow realPositionRow = realPositions.First();
                // RP_SIDE holds the value GetSide stored when the row was written, and the
                // quantity is compared as an absolute value.
                positionSide = (Side)realPositionRow.RP_SIDE;
                positionQuantity = Math.Abs(realPositionRow.RP_Quantity);
            }

            if (positionSide == Side.NoSide || positionSide == Side.Flat)
            {
                if (side == Side.Buy)
                {
                    return OrderAction.Open;
                }
                else if (side == Side.Sell)
                {
                    return OrderAction.SellOpen;
                }
            }
            else if (positionSide == Side.Long)
            {
                if (side == Side.Buy)
                {
                    return OrderAction.Open;
                }
                else if (side == Side.Sell)
                {
                    // Equal quantities close the whole position. Selling more than is held long is
                    // refused rather than split into a close and a new short.
                    if (qty <= positionQuantity)
                    {
                        return OrderAction.Close;
                    }
                    else
                    {
                        throw new Exception("Sell Quantity is greater than existing LONG position");
                    }
                }
            }
            else if (positionSide == Side.Short)
            {
                if (side == Side.Buy)
                {
                    if (qty <= positionQuantity)
                    {
                        return OrderAction.BuyToClose;
                    }
                    else
                    {
                        throw new Exception("Buy Quantity is greater than existing SHORT position");
                    }
                }
                else if (side == Side.Sell)
                {
                    return OrderAction.SellOpen;
                }
            }

            // Any side other than Buy or Sell, such as Short, reaches here and throws.
            throw new Exception("Unable to determine order action");
        }

        /// <summary>
        /// Only an empty Account and more than four legs are rejected; a null Legs list passes, and
        /// no other field is checked here.
        /// </summary>
        private static void ValidateOrderInfo(ISpreadInfo oi)
        {
            if (oi.Account.Length == 0) throw new ArgumentException(string.Format("Invalid or missing Account. {0}", oi.Account));
            if (oi.Legs != null && oi.Legs.Count > 4) throw new ArgumentException(string.Format("Can not trade spreads with more than 4 legs."));
        }

        /// <summary>
        /// Fills the working order for a new order. It sets GeneratingApp, validates, clears legs
        /// left from the previous order, then takes the single-order path when there are no legs
        /// and the spread path otherwise. A validation failure throws before any other order field
        /// has changed.
        /// </summary>
        public void InitOrder(OrderInfo oi)
        {
            _order.GeneratingApp.Value = 86;
            ValidateOrderInfo(oi);

            // Without this Clear, legs from an earlier spread would stay on the reused order.
            _order.Legs.Clear();

            if (oi.Legs == null || oi.Legs.Count == 0)
            {
                SetSingleOrderProperties(oi);
            }
            else
            {
                SetSpreadOrderProperties(oi);
            }
        }

        public bool IsOrderForNextSesson()
        {
            return _dataModel.IsOrderForNextSession();
        }

        /// <summary>
        /// Any exception from the model becomes false, with its message in error, so callers only
        /// need to check the return value.
        /// </summary>
        public bool ValidateUserSettings(out string error)
        {
            try
            {
                return _dataModel.ValidateUserSettings(out error);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Same error contract as ValidateUserSettings. No order is passed, so the model decides
        /// what is sent; InitOrder only fills the order object the model handed out in the
        /// constructor.
        /// </summary>
        public bool SendOrder(out string error)
        {
            try
            {
                Trace.WriteLine("Order manager send an order.");
                return _dataModel.SendOrder(out error);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Exceptions from the model reach the caller, so a failed cancel is not taken for done.
        /// </summary>
        public void CancelOrder(string orderId)
        {
            try
            {
                Trace.WriteLine("Cancel order for an order ID");
                _dataModel.CancelOrder(orderId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// dayonly is inverted before it reaches the model, and the third argument is always false.
        /// Exceptions propagate to the caller, as with CancelOrder.
        /// </summary>
        public void CancelAllOrderForSymbol(string symbol, bool dayonly)
        {
            try
            {
                Trace.WriteLine("Cancel all order for symbol");
                _dataModel.CancelAllSymbolOrder(symbol, !dayonly, false);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds a fresh Order carrying only the order id and the fields that were supplied. Null
        /// arguments leave their fields unset, and a makeMarket of false or null leaves the order
        /// type unset. For example, qty 10 with everything else null sends an order with just the
        /// id, the quantity and GeneratingApp.
        /// </summary>
        public void ReplaceOrder(string orderId, bool? makeMarket, int? qty, double? limitPrice, double? stopPrice)
        {
            var replaceOrder = new Order();
            replaceOrder.OrderID.Value = orderId;
            if (makeMarket != null && makeMarket.Value)
            {
                replaceOrder.OrderType.Value = OrderType.Market;
            }
            if (qty != null)
            {
                replaceOrder.Quantity.Value = qty.Value;
            }
            if (limitPrice != null)
            {
                replaceOrder.LimitPrice.Value.Value = limitPrice.Value;
            }
            if (stopPrice != null)
            {
                replaceOrder.StopPrice.Value.Value = stopPrice.Value;
            }

            replaceOrder.GeneratingApp.Value = 86;
            _dataModel.ReplaceOrder(replaceOrder);
        }

        public bool IsMarketOpen(string symbol)
        {
            return _dataModel.IsMarketOpen(symbol);
        }

        public bool CanReplaceOrder(string orderId)
        {
            return _dataModel.CanReplaceOrder(orderId);
        }

        public string GetOrderString(string orderId)
        {
            return _dataModel.GetOrderString(orderId);
        }

        /// <summary>
        /// The three ref values go to the model, which may overwrite them; the bool result comes
        /// straight from the model.
        /// </summary>
        public bool GetOrderSymbolInfo(string orderId, ref double minMove, ref short basecode, ref double last)
        {
            return _dataModel.GetOrderSymbolInfo(orderId, ref minMove, ref basecode, ref last);
        }

        /// <summary>
        /// Copies a single-leg OrderInfo onto the working order. Type strings other than the four
        /// listed fall back to Limit, and the quantity is stored as its absolute value. The order
        /// action comes from DetermineOrderAction, which throws when the order would close more
        /// than the position holds.
        /// </summary>
        protected void SetSingleOrderProperties(OrderInfo oi)
        {
            _order.MarketData.BaseSymbol.Value = oi.BaseSymbol;
            _order.BaseSymbol.Value = oi.BaseSymbol;
            _order.Duration.Value = oi.Duration;
            _order.MarketData.Ask.Value = oi.Ask;
            _order.MarketData.Bid.Value = oi.Bid;
            _order.MarketData.Last.Value = oi.Last;
            switch (oi.Type)
            {
                case "Limit": _order.OrderType.Value = OrderType.Limit; break;
                case "Market": _order.OrderType.Value = OrderType.Market; break;
                case "Stop Market": _order.OrderType.Value = OrderType.StopMarket; break;
                case "Stop Limit": _order.OrderType.Value = OrderType.StopLimit; break;
                default: _order.OrderType.Value = OrderType.Limit; break;
            }
            _order.LimitPrice.Value.Value = oi.LimitPrice;
            _order.StopPrice.Value.Value = oi.StopPrice;
            _order.Symbol.Value = oi.Symbol;
            _order.Quantity.Value = Math.Abs(oi.Quantity);
            _order.BrokerID.Value = oi.Account;
            _order.OrderAction.Value = DetermineOrderAction(oi.Side, oi.Quantity, oi.Account, oi.Symbol);

            // Category 3 for options and 2 for stocks are the codes UpdateOrder maps back to
            // Option and Stock. Any other instrument type leaves Category as it was.
            switch (oi.Instrument)
            {
                case InstrumentType.Option:
                    // ToOADate stores the expiration as an OLE Automation double; UpdateOrder
                    // reads it back with DateTime.FromOADate.
                    _order.ExpirationDate.Value = oi.OptionExpiration.ToOADate();
                    _order.MarketData.StrikePrice.Value = oi.OptionStrike;
                    // Call is stored as 0 and every other option type as 1, the same 1 that marks
                    // a put on spread legs below.
                    _order.MarketData.OptionType.Value = oi.OptionType == OptionType.Call ? 0 : 1;
                    _order.MarketData.Category.Value = 3;
                    break;
                case InstrumentType.Stock:
                    _order.MarketData.Category.Value = 2;
                    break;
            }
        }

        /// <summary>
        /// Copies a spread OrderInfo onto the working order. The first leg supplies the order's own
        /// action, quantity and symbol, plus expiration, strike and put/call for an option. Each
        /// later leg becomes an OrderLeg on _order.Legs, so the four-leg limit in ValidateOrderInfo
        /// allows up to three OrderLeg entries.
        /// </summary>
        protected void SetSpreadOrderProperties(OrderInfo oi)
        {
            _order.LimitPrice.Value.Value = 0.0;
            _order.StopPrice.Value.Value = 0.0;
            _order.MarketData.BaseSymbol.Value = oi.BaseSymbol;
            _order.BaseSymbol.Value = oi.BaseSymbol;
            _order.Duration.Value = oi.Duration;
            _order.MarketData.Ask.Value = oi.Ask;
            _order.MarketData.Bid.Value = oi.Bid;
            _order.MarketData.Last.Value = oi.Last;
            switch (oi.Type)
            {
                case "Limit": _order.OrderType.Value = OrderType.Limit; break;
                case "Market": _order.OrderType.Value = OrderType.Market; break;
                case "Stop Market": _order.OrderType.Value = OrderType.StopMarket; break;
                case "Stop Limit": _order.OrderType.Value = OrderType.StopLimit; break;
                default: _order.OrderType.Value = OrderType.Limit; break;
            }
            _order.LimitPrice.Value.Value = oi.LimitPrice;
            _order.StopPrice.Value.Value = oi.StopPrice;
            _order.Route.Value = oi.Route;
            _order.BrokerID.Value = oi.Account;
            // ShortDescription becomes the spread name, which UpdateOrder later copies into the
            // SpreadName column.
            _order.MultiLegOrderName.Value = oi.ShortDescription;

            bool isFirstLeg = true;
            foreach (OrderInfo.OrderLeg leg in oi.Legs)
            {
                if (isFirstLeg)
                {
                    _order.OrderAction.Reset();
                    // Spread leg actions come from GetOrderAction by side alone, without
                    // consulting positions as DetermineOrderAction does for single orders.
                    _order.OrderAction.Value = GetOrderAction(leg.Side);
                    _order.Quantity.Value = Math.Abs(leg.Quantity);
                    _order.Symbol.Value = leg.Symbol;
                    switch (leg.Instrument)
                    {
                        case InstrumentType.Stock:
                            _order.MarketData.Category.Value = 2;
                            break;
                        case InstrumentType.Option:
                            // For an option first leg, the base symbol is taken from the leg,
                            // replacing the OrderInfo base symbol set above.
                            _order.BaseSymbol.Value = leg.BaseSymbol;
                            _order.ExpirationDate.Value = leg.ExpirationDate.ToOADate();
                            _order.MarketData.StrikePrice.Value = leg.StrikePrice;
                            _order.MarketData.OptionType.Value = leg.PutOrCall;
                            _order.MarketData.Category.Value = 3;
                            break;
                    }
                }
                else
                {
                    var orderLeg = new OrderLeg();
                    orderLeg.Symbol.Value = leg.Symbol;
                    orderLeg.Quantity.Value = Math.Abs(leg.Quantity);
                    orderLeg.BaseSymbol.Value = leg.BaseSymbol;
                    orderLeg.OrderAction.Value = GetOrderAction(leg.Side);
                    switch (leg.Instrument)
                    {
                        case InstrumentType.Stock:
                            break;
                        case InstrumentType.Option:
                            orderLeg.ExpirationDate.Value = leg.ExpirationDate.ToOADate();
                            orderLeg.StrikePrice.Value = leg.StrikePrice;
                            orderLeg.Symbol.Value = leg.Symbol;
                            // PutOrCall 1 marks a put; any other value is stored as not a put.
                            orderLeg.IsPut.Value = leg.PutOrCall == 1;
                            break;
                    }
                    _order.Legs.Add(orderLeg);
                }
                isFirstLeg = false;
            }
        }

        /// <summary>
        /// Maps a side to an action without using position data: Buy opens, Short sells to open,
        /// Sell closes and Cover buys to close. Any other side, NoSide included, falls back to
        /// Open.
        /// </summary>
        private static OrderAction GetOrderAction(Side side)
        {
            switch (side)
            {
                case Side.Buy: return OrderAction.Open;
                case Side.Short: return OrderAction.SellOpen;
                case Side.Sell: return OrderAction.Close;
                case Side.Cover: return OrderAction.BuyToClose;
            }
            return OrderAction.Open;
        }

        /// <summary>
        /// Takes the model's position collection, subscribes to its property changes and reconciles
        /// the RealPositions table with it.
        /// </summary>
        public void LoadRealPositions()
        {
            // Detached from the old collection first, so a reload leaves one handler.
            if (_positions != null) _positions.PropertyChanged -= PositionListPropertyChanged;
            _dataModel.GetPositions(out _positions);
            _positions.PropertyChanged += PositionListPropertyChanged;

            RefreshRealPosition();
        }

        /// <summary>
        /// Only a change of Count triggers a full reconcile; changes inside one position reach the
        /// table through PosPropertyChanged instead.
        /// </summary>
        private void PositionListPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Count")
            {
                RefreshRealPosition();
            }
        }

        /// <summary>
        /// Runs under BeginLoadData. ToList collects the rows to drop before any is removed,
        /// because removing rows while enumerating the table would break the enumeration. Example:
        /// with rows for (A, acc1) and (B, acc1) and only A still in the model, the A row is kept
        /// and updated and the B row is removed.
        /// </summary>
        public void RefreshRealPosition()
        {
            try
            {
                _dataSet.RealPositions.BeginLoadData();
                // Rows of positions that are gone are removed; the others are inserted or updated.
                foreach (var row in _dataSet.RealPositions.Where(r => !_positions.Value.Values.Any(p => p.Symbol.Value == r.RP_Symbol && p.Account.Value == r.RP_Account)).ToList())
                    _dataSet.RealPositions.Rows.Remove(row);
                InsertOrUpdatePositions(_positions);
            }
            finally
            {
                _dataSet.RealPositions.EndLoadData();
            }
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted DataTable filter literal, so
        /// A'B becomes A''B. Null stays null and is then formatted as an empty literal.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Looks a row up by symbol and account with DataTable.Select. If more than one row
        /// matches, the first is returned.
        /// </summary>
        private OXDataSet.RealPositionsRow FindRealPositionRow(string symbol, string account)
        {
            DataRow[] results = _dataSet.RealPositions.Select(string.Format("{0} = '{1}' AND {2} = '{3}'",
                _dataSet.RealPositions.RP_SymbolColumn.ColumnName, EscapeFilterValue(symbol), _dataSet.RealPositions.RP_AccountColumn.ColumnName, EscapeFilterValue(account)));
            if (results.Length > 0)
            {
                return results[0] as OXDataSet.RealPositionsRow;
            }
            return null;
        }

        private void PositionsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var posCollection = sender as CollectionPropertyEx<PositionInfo>;
            if (posCollection == null) return;

            if (string.Equals(e.PropertyName, "Value")) InsertOrUpdatePositions(posCollection);
        }

        /// <summary>
        /// Raised by a single position; inserts or updates just that position's row.
        /// </summary>
        private void PosPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var pos = sender as PositionInfo;
            if (pos == null) return;
            InsertOrUpdatePosition(pos);
        }

        /// <summary>
        /// Removing the handler before adding it again keeps one PosPropertyChanged subscription
        /// per position, however often the collection is reconciled.
        /// </summary>
        private void InsertOrUpdatePositions(CollectionPropertyEx<PositionInfo> positions)
        {
            foreach (var pos in positions.Value.Values)
            {
                pos.PropertyChanged -= PosPropertyChanged;
                InsertOrUpdatePosition(pos);
                pos.PropertyChanged += PosPropertyChanged;
            }
        }

        /// <summary>
        /// Null positions are ignored. Otherwise the row keyed by symbol and account is updated, or
        /// a new row is inserted when none exists.
        /// </summary>
        private void InsertOrUpdatePosition(PositionInfo pos)
        {
            if (pos == null) return;

            OXDataSet.RealPositionsRow row = FindRealPositionRow(pos.Symbol.Value, pos.Account.Value);
            if (row == null)
            {
                InsertRealPositionRow(pos);
                return;
            }

            UpdateRealPositionRow(pos, row);
        }

        /// <summary>
        /// Determines whether the position's symbol is already loaded
        /// </summary>
        private bool InstrumentLoaded(PositionInfo pos)
        {
            return _outSideDataSet.Instruments.BySymbol(pos.Symbol) != null;
        }

        /// <summary>
        /// A new row takes alias, average price, percent change, open P/L and quantity from the
        /// position, then instrument data from the caller's dataset, before it is added.
        /// </summary>
        private void InsertRealPositionRow(PositionInfo pos)
        {
            OXDataSet.RealPositionsRow row = _dataSet.RealPositions.NewRealPositionsRow();
            row.RP_PARENTID = MasterRowId;
            row.RP_Symbol = pos.Symbol;
            row.RP_Account = pos.Account;
            row.RP_AccountAlias = GetAccountAlias(pos.Account);
            row.RP_AvgPrice = pos.AvgPrice;
            // The percent is stored as a fraction, so 2.5 becomes 0.025. Anything within
            // double.Epsilon of zero is written as exactly 0.
            row.RP_PercentChange = Math.Abs(pos.PercentChange - 0.0) > double.Epsilon ? pos.PercentChange / 100.0 : 0.0;
            // Quantity is truncated to int and keeps its sign. Through GetSide, 5 gives Long, 0
            // Flat and -3 Short.
            row.RP_Quantity = (int) pos.Quantity;
            row.RP_OpenPL = pos.OpenPL.Value;
            row.RP_SIDE = GetSide(row.RP_Quantity);

            // Instrument columns are filled before AddRealPositionsRow, so the row enters the
            // table with them already set.
            UpdateInstrumentInfo(row);

            _dataSet.RealPositions.AddRealPositionsRow(row);
        }

        /// <summary>
        /// When the symbol is found in the caller's Instruments table, fills the instrument
        /// columns: option fields for any non-stock type, and for a stock NoType with the symbol as
        /// its own underlying. A symbol that is not found leaves those columns untouched. In either
        /// case, a null or empty alias is looked up again.
        /// </summary>
        private void UpdateInstrumentInfo(OXDataSet.RealPositionsRow row)
        {
            OptionsCache.Instrument instrument = _outSideDataSet.Instruments.BySymbol(row.RP_Symbol);
            if (instrument != null)
            {
                if (instrument.Type.Value != InstrumentType.Stock)
                {
                    row.RP_OTYPE = instrument.OptType.Value;
                    row.RP_EXPIRATION = instrument.Expiration.Value;

                    row.RP_STRIKE = instrument.Strike.Value;
                    row.RP_CNTRSIZE = instrument.ContractSize.Value;
                    row.RP_InstrumentType = (int) InstrumentType.Option;
                    row.RP_Symbol = instrument.Symbol.Value;
                    row.RP_USYMBOL = instrument.UnderlyingSymbol.Value;
                }
                else
                {
                    row.RP_OTYPE = OptionType.NoType;
                    row.RP_InstrumentType = (int) InstrumentType.Stock;
                    row.RP_Symbol = instrument.Symbol.Value;
                    row.RP_USYMBOL = instrument.Symbol.Value;
                }
            }
            if (row.IsRP_AccountAliasNull() || row.RP_AccountAlias == "")
            {
                row.RP_AccountAlias = GetAccountAlias(row.RP_Account);
            }
        }

        /// <summary>
        /// Returns the alias only when exactly one account row has that name. No match, or
        /// duplicate names, give an empty string.
        /// </summary>
        private string GetAccountAlias(string account)
        {
            var aliases = from m in _dataSet.Accounts.Where(m => m.AC_AccountName == account) select m.AC_Alias;
            if (aliases.Count() == 1) return aliases.First();
            return "";
        }

        /// <summary>
        /// Each column is written only when it is null or different, so unchanged values raise no
        /// column change on the row.
        /// </summary>
        private void UpdateRealPositionRow(PositionInfo pos, OXDataSet.RealPositionsRow row)
        {
            if (row.IsRP_SymbolNull() || row.RP_Symbol != pos.Symbol)
            {
                row.RP_Symbol = pos.Symbol;
            }
            // A changed account also refreshes the alias from the Accounts table.
            if (row.IsRP_AccountNull() || row.RP_Account != pos.Account)
            {
                row.RP_Account = pos.Account;
                row.RP_AccountAlias = GetAccountAlias(pos.Account);
            }
            if (row.IsRP_OpenPLNull() || Math.Abs(row.RP_OpenPL - pos.OpenPL.Value) > double.Epsilon)
            {
                row.RP_OpenPL = pos.OpenPL.Value;
            }
            if (row.IsRP_AvgPriceNull() || Math.Abs(row.RP_AvgPrice - pos.AvgPrice) > double.Epsilon)
            {
                row.RP_AvgPrice = pos.AvgPrice;
            }
            if (row.IsRP_PercentChangeNull() || Math.Abs(row.RP_PercentChange - pos.PercentChange) > double.Epsilon)
            {
                row.RP_PercentChange = Math.Abs(pos.PercentChange - 0.0) < double.Epsilon ? 0.0 : pos.PercentChange / 100.0;
            }
            // Quantity is compared as a double against the position and stored truncated to int,
            // and RP_SIDE is recomputed from the stored value.
            if (row.IsRP_QuantityNull() || Math.Abs(row.RP_Quantity - pos.Quantity) > double.Epsilon)
            {
                row.RP_Quantity = (int) pos.Quantity;
                row.RP_SIDE = GetSide(row.RP_Quantity);
            }
        }

        private static Side GetSide(int qty)
        {
            if (qty > 0)
            {
                return Side.Long;
            }
            else if (qty == 0)
            {
                return Side.Flat;
            }
            else
            {
                return Side.Short;
            }
        }

        /// <summary>
        /// Re-applies instrument data to every position row. For example, rows inserted before
        /// their symbol was in the caller's Instruments table get their option fields once it is
        /// there.
        /// </summary>
        public void MaintainRealPositionsInstrumentsData()
        {
            _dataSet.RealPositions.BeginLoadData();
            foreach (OXDataSet.RealPositionsRow row in _dataSet.RealPositions)
            {
                UpdateInstrumentInfo(row);
            }
            _dataSet.RealPositions.EndLoadData();
        }

        #region orders

        /// <summary>
        /// The tables kept in step with the model; it is the same instance for the manager's whole
        /// lifetime.
        /// </summary>
        public OXDataSet DataSet
        {
            get { return _dataSet; }
        }

        /// <summary>
        /// Fetches orders by ref, hooks OnAddNew so that orders added later are inserted, then
        /// reconciles every current order.
        /// </summary>
        private void GetOrders()
        {
            // Detached from the old collection first, so a reset leaves one handler.
            if (_orders != null) _orders.OnAddNew -= _orders_OnAddNew;
            _dataModel.GetOrders(ref _orders);
            _orders.OnAddNew += _orders_OnAddNew;
            InsertOrUpdateOrders(_orders);
        }

        private void _orders_OnAddNew(object sender, AddingNewEventArgs e)
        {
            InsertOrUpdateOrder(e.NewObject as Order);
        }

        /// <summary>
        /// Finds an order row by OrderID, falling back to ClientID when the id is empty or matches
        /// nothing. Example: a row inserted while OrderID was empty is found by ClientID when the
        /// order later arrives with an id, and UpdateOrder then writes that id into the row.
        /// </summary>
        private OXDataSet.OrdersRow FindOrder(string orderId, string clientId)
        {
            string sql;
            DataRow[] results;
            if (string.IsNullOrEmpty(orderId) && !string.IsNullOrEmpty(clientId))
            {
                // The column object is formatted directly; DataColumn.ToString yields its
                // ColumnName when the column has no expression.
                sql = string.Format("{0} = '{1}'", _dataSet.Orders.ClientIDColumn, EscapeFilterValue(clientId));
                results = _dataSet.Orders.Select(sql);
            }
            else
            {
                sql = string.Format("{0} = '{1}'", _dataSet.Orders.OrderIDColumn, EscapeFilterValue(orderId));
                results = _dataSet.Orders.Select(sql);
                //Use ClientOrderId search when no record founded for OrderId
                if (results.Length == 0 && !string.IsNullOrEmpty(clientId))
                {
                    sql = string.Format("{0} = '{1}'", _dataSet.Orders.ClientIDColumn, EscapeFilterValue(clientId));
                    results = _dataSet.Orders.Select(sql);
                }
            }

            if (results.Length > 0)
            {
                return results[0] as OXDataSet.OrdersRow;
            }
            return null;
        }

        /// <summary>
        /// Raised for every property change on an order inserted here, and the whole row is
        /// reconciled each time.
        /// </summary>
        private void OrderPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var order = sender as Order;
            if (order == null) return;
            InsertOrUpdateOrder(order);
        }

        private void InsertOrUpdateOrders(CollectionPropertyEx<Order> orders)
        {
            foreach (Order order in orders.Value.Values)
            {
                InsertOrUpdateOrder(order);
            }
        }

        /// <summary>
        /// Null orders are skipped. Otherwise the matching row is updated or, when none is found,
        /// InsertOrder adds one, subject to its category filter.
        /// </summary>
        private void InsertOrUpdateOrder(Order order)
        {
            if (order == null) return;

            OXDataSet.OrdersRow row = FindOrder(order.OrderID, order.ClientID);
            if (row == null)
            {
                InsertOrder(order);
                return;
            }

            UpdateOrder(order, row);
        }

        /// <summary>
        /// Rejects categories 1, 12 and 254; every other code is accepted.
        /// </summary>
        private static bool IsCategorySupported(int category)
        {
            switch (category)
            {
                case 1: // NON-COLLECTIBLE PRODUCT
                case 12: // Forex Rolling Spot/Forward
                    return false;
            }
            return (category != 254); //not supported categories
        }

        /// <summary>
        /// Orders in unsupported categories get neither a row nor a change handler, so later
        /// changes to them are not tracked. The row is filled by UpdateOrder before AddOrdersRow,
        /// so it enters the table with its columns already set.
        /// </summary>
        private void InsertOrder(Order order)
        {
            if (!IsCategorySupported(order.MarketData.Category.Value)) return; //we only need these categories of orders

            order.PropertyChanged += OrderPropertyChanged;
            OXDataSet.OrdersRow row = _dataSet.Orders.NewOrdersRow();
            UpdateOrder(order, row);
            _dataSet.Orders.AddOrdersRow(row);
        }

        /// <summary>
        /// A row is cancellable while quantity remains or while its status is exactly Queued. A
        /// null QuantityLeft counts as nothing left.
        /// </summary>
        public static bool CanCancel(OXDataSet.OrdersRow orderRow)
        {
            return (!orderRow.IsQuantityLeftNull() && orderRow.QuantityLeft != 0) ||
                   (!orderRow.IsStatusNull() && orderRow.Status == "Queued");
        }

        /// <summary>
        /// Reconciles an order row field by field, writing a column only when it is null or
        /// different, then rebuilds the leg rows. EnteredTime and Category are write-once: they are
        /// set only while still null.
        /// </summary>
        private void UpdateOrder(Order order, OXDataSet.OrdersRow row)
        {
            if (row.IsAccountNull() || row.Account != order.Account.Value)
            {
                row.Account = order.BrokerID.Value;
                row.AccountAlias = GetAccountAlias(row.Account);
            }
            if (row.IsEnteredTimeNull())
            {
                // The model's entry time is an OLE Automation date taken as UTC and converted to
                // local time; for example, 12:00 UTC shows as 14:00 on a machine at UTC+2.
                var utcEntryTime = new DateTime(DateTime.FromOADate(order.EntertedTime.Value).Ticks, DateTimeKind.Utc);
                row.EnteredTime = utcEntryTime.ToLocalTime();
            }
            if (row.OrderID != order.OrderID.Value)
            {
                row.OrderID = order.OrderID.Value;
            }
            if (row.ClientID != order.ClientID.Value)
            {
                row.ClientID = order.ClientID.Value;
            }
            // Codes 0, 2, 3, 8 and 11 map to an instrument type. Code 1 and any other code leave
            // Category null, so it is tried again on the next update.
            if (row.IsCategoryNull() && order.MarketData != null && order.MarketData.Category.HasValue)
            {
                switch (order.MarketData.Category.Value)
                {
                    case 0: //NON-SPECIFIC PRODUCTS
                        row.Category = (int)InstrumentType.Future;
                        break;
                    case 1: //NON-COLLECTIBLE PRODUCT
                        break;
                    case 2:
                        row.Category = (int)InstrumentType.Stock;
                        break;
                    case 3: //OPTION PRODUCT
                    case 8: //OPTION ON FUTURE
                    case 11: //OPTION ON FORWARD
                        row.Category = (int)InstrumentType.Option;
                        break;
                    default:
                        break;
                }
            }
            if (row.IsStatusNull() || row.Status != order.OrderStatus.Value)
            {
                row.Status = order.OrderStatus.Value;
            }
            if (row.IsSpreadNameNull() || row.SpreadName != order.MultiLegOrderName.Value)
            {
                row.SpreadName = order.MultiLegOrderName.Value;
            }

            if (row.IsSymbolNull() || row.Symbol != order.Symbol.Value)
            {
                row.Symbol = order.Symbol.Value;
            }
            
            if (row.IsSideNull() || row.Side != order.DisplayOrderAction.Value)
            {
                row.Side = order.DisplayOrderAction.Value;
            }
            if (row.IsQuantityNull() || row.Quantity != order.Quantity.Value)
            {
                row.Quantity = order.Quantity.Value;
            }
            if (row.IsLimitPriceNull() || Math.Abs(row.LimitPrice - order.LimitPrice.Value.Value) > double.Epsilon)
            {
                row.LimitPrice = order.LimitPrice.Value.Value;
            }
            if (row.IsStopPriceNull() || Math.Abs(row.StopPrice - order.StopPrice.Value.Value) > double.Epsilon)
            {
                row.StopPrice = order.StopPrice.Value.Value;
            }
            if (row.IsFillQuantityNull() || row.FillQuantity != order.FilledQty.Value)
            {
                row.FillQuantity = order.FilledQty.Value;
            }
            if (row.IsFillPriceNull() || Math.Abs(row.FillPrice - order.FilledPrice.Value) > double.Epsilon)
            {
                row.FillPrice = order.FilledPrice.Value;
            }
            // An expiration of 0 counts as none and leaves ExpirationDate as it was.
            if (Math.Abs(order.ExpirationDate.Value - 0.0) > double.Epsilon)
            {
                if (row.IsExpirationDateNull() || row.ExpirationDate != DateTime.FromOADate(order.ExpirationDate.Value))
                {
                    row.ExpirationDate = DateTime.FromOADate(order.ExpirationDate.Value);
                }
            }
            if (row.IsDurationNull() || row.Duration != order.Duration.Value)
            {
                row.Duration = order.Duration.Value;
            }
            if (row.IsQuantityLeftNull() || row.QuantityLeft != order.QuantityLeft.Value)
            {
                row.QuantityLeft = order.QuantityLeft.Value;
            }
            if (row.IsRouteNull() || row.Route != order.Route.Value)
            {
                row.Route = order.Route.Value;
            }
            if (row.IsUnderlierNull() || row.Underlier != order.BaseSymbol.Value)
            {
                row.Underlier = order.BaseSymbol.Value;
            }
            if (row.IsOrderTypeNull() || row.OrderType != order.OrderType.Value.ToString())
            {
                row.OrderType = order.OrderType.Value.ToString();
            }
            // A row without an underlier shows its own symbol as the underlier; for example, a
            // stock order on XYZ gets Underlier XYZ.
            if (row.IsUnderlierNull() || string.IsNullOrEmpty(row.Underlier)) row.Underlier = row.Symbol;
            // Leg rows are keyed by OrderID, so an order without an id stops here and gets no leg
            // rows yet.
            if (string.IsNullOrEmpty(order.OrderID)) return;
            int legId = 0;
            // This query is deferred. Each Count() and ElementAt below re-runs it over the current
            // table, so leg rows added earlier in this call are included.
            IEnumerable<OXDataSet.Order_LegsRow> orderLegRows = GetLegRows(order.OrderID);
            int quantity = row.IsQuantityNull() ? 0 : row.Quantity;
            int quantityFilled = row.IsFillQuantityNull() ? 0 : row.FillQuantity;
            // For a spread, the order itself becomes leg 0 and each entry in order.Legs follows as
            // leg 1, 2 and so on; existing leg rows of the order are reused in LegID order, and
            // missing ones are created. The parent row is relabelled as Underlier plus -Spread,
            // for example XYZ-Spread, and its side, expiration, quantity and fill quantity are
            // cleared before the totals below are recomputed.
            if (order.Legs.Count() > 0)
            {
                row.Symbol = row.Underlier + "-Spread";
                row.Side = "";
                row.SetExpirationDateNull();
                row.SetQuantityNull();
                row.SetFillQuantityNull();
                //spread
                OXDataSet.Order_LegsRow legRow = null;
                bool isNewRow = false;
                if (orderLegRows == null || orderLegRows.Count() <= legId)
                {
                    legRow = _dataSet.Order_Legs.NewOrder_LegsRow();
                    isNewRow = true;
                }
                else
                {
                    legRow = orderLegRows.ElementAt(legId);
                }

                UpdateLegRow(legRow, order.Symbol, order.DisplayOrderAction, order.Quantity,
                                Math.Abs(order.ExpirationDate.Value - 0.0) > double.Epsilon ? DateTime.FromOADate(order.ExpirationDate.Value) : DateTime.MinValue,
                                order.OrderID, order.BaseSymbol);
                legRow.QuantityFilled = order.FilledQty;

                // The totals start from the order's own quantities and are then combined with each
                // leg's quantities below.
                quantity = order.Quantity;
                quantityFilled = order.FilledQty;
                if (isNewRow) _dataSet.Order_Legs.AddOrder_LegsRow(legRow);
                legId++;
            }

            // For an order without legs this loop does nothing, and Quantity and FillQuantity keep
            // the values already set above.
            foreach (var leg in order.Legs)
            {
                bool isNewRow = false;
                OXDataSet.Order_LegsRow legRow = null;
                if (orderLegRows == null || orderLegRows.Count() <= legId)
                {
                    legRow = _dataSet.Order_Legs.NewOrder_LegsRow();
                    isNewRow = true;
                }
                else
                {
                    legRow = orderLegRows.ElementAt(legId);
                }
                legId++;
                UpdateLegRow(legRow, leg.Symbol, leg.DisplayOrderAction, leg.Quantity,
                                Math.Abs(leg.ExpirationDate.Value - 0.0) < double.Epsilon ? DateTime.MinValue : DateTime.FromOADate(leg.ExpirationDate.Value),
                                order.OrderID, order.BaseSymbol);
                legRow.QuantityFilled = leg.FilledQuantity;

                // Each leg's quantity is combined into the running value through
                // MarketDataEngine.Spread.GcfHelper; while the running value is 0, it simply takes
                // the leg's quantity.
                quantity = quantity != 0 ? MarketDataEngine.Spread.GcfHelper(quantity, leg.Quantity) : leg.Quantity;
                quantityFilled = quantityFilled != 0 ? MarketDataEngine.Spread.GcfHelper(quantityFilled, leg.FilledQuantity) : leg.FilledQuantity;
                if (isNewRow) _dataSet.Order_Legs.AddOrder_LegsRow(legRow);
            }
            // A combined quantity of 0 is not written, so a spread row keeps the null set above.
            // FillQuantity is written even when it is 0.
            if (quantity != 0)
            {
                row.Quantity = quantity;
            }
            row.FillQuantity = quantityFilled;
        }

        /// <summary>
        /// Writes leg columns only when they are null or different. DateTime.MinValue stands for no
        /// expiration and leaves ExpirationDate untouched; the caller sets QuantityFilled
        /// separately.
        /// </summary>
        private void UpdateLegRow(OXDataSet.Order_LegsRow row, string symbol, string action, int qty, DateTime expDate, string orderId, string underlier)
        {
            if (row.IsSymbolNull() || row.Symbol != symbol)
            {
                row.Symbol = symbol;
            }
            if (row.IsOrderIDNull() || row.OrderID != orderId)
            {
                row.OrderID = orderId;
            }
            if (row.IsTypeNull() || row.Type != action)
            {
                row.Type = action;
            }
            if (row.IsQuantityNull() || row.Quantity != qty)
            {
                row.Quantity = qty;
            }
            if (expDate != DateTime.MinValue)
            {
                if (row.IsExpirationDateNull() || row.ExpirationDate != expDate)
                {
                    row.ExpirationDate = expDate;
                }
            }
            if (row.IsUnderlierNull() || row.Underlier != underlier)
            {
                row.Underlier = underlier;
            }
        }

        /// <summary>
        /// Leg rows of one order sorted by LegID; this order decides which existing row each leg
        /// index reuses in UpdateOrder.
        /// </summary>
        private IEnumerable<OXDataSet.Order_LegsRow> GetLegRows(string orderId)
        {
            return _dataSet.Order_Legs.Where(m => m.OrderID == orderId).OrderBy(m => m.LegID);
        }

        #endregion
    }
}
