/*
 * Holds one order's settings and legs, and keeps its Bid, Ask, Mid and Last prices in step with a
 * MarketDataSpreadCalculator while raising change notifications for bound views. Most setters
 * return early when the value is unchanged and otherwise call RaisePropertyChanged; both classes
 * return their own Synchronize property as the base class's Sync. DataCalculator must be assigned
 * before SpreadId, because the SpreadId setter registers the four price fields on it, and ticks
 * tagged with any other id are ignored. MakeOpposite and MakeClosing turn an opening order into a
 * closing one by rewriting leg sides, the Name prefix and the short description code.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using AnalyzerInterface;
using MarketDataEngine;

namespace OXDoc
{
    /// <summary>
    /// Implements ISpreadInfo. The leg list, IsClosing and the one-shot DelayInitLimitPrice flag
    /// together decide how incoming prices are signed and which of them seeds LimitPrice.
    /// </summary>
    public class OrderInfo : NotifyPropertyImpl, ISpreadInfo
    {

        /// <summary>
        /// One leg of the order. Its setters skip equal values before notifying, and setting
        /// Instrument also derives IsOption.
        /// </summary>
        public class OrderLeg : NotifyPropertyImpl, ILegInfo
        {
            private string _symbol;
            private DateTime _expirationDate;
            private double _strikePrice;
            private int _qty;
            private bool _isOption;
            private InstrumentType _instrument;

            public string BaseSymbol { get; set; }
            public OptionType OptionType { get; set; }
            public Side Side { get; set; }
            public InstrumentType Instrument
            {
                get { return _instrument; }
                set { _instrument = value;
                    // IsOption is true only for Option, ProLegOption and TradeStationSpType. It
                    // goes through the IsOption setter, so a change is announced under that name;
                    // Instrument itself raises no notification.
                    IsOption = _instrument == InstrumentType.Option || _instrument == InstrumentType.ProLegOption ||
                               _instrument == InstrumentType.TradeStationSpType;
                }
            }

            public string Symbol
            {
                get { return _symbol; }
                set
                {
                    if (_symbol == value) return;
                    _symbol = value;
                    RaisePropertyChanged("Symbol"); 
                }
            }
            public DateTime ExpirationDate
            {
                get { return _expirationDate; }
                set
                {
                    if (_expirationDate == value) return;
                    _expirationDate = value;
                    RaisePropertyChanged("ExpirationDate");
                }
            }
            public double StrikePrice
            {
                get { return _strikePrice; }
                set
                {
                    // double.Epsilon is the smallest positive double, so this returns early only
                    // when the two values are exactly equal.
                    if (Math.Abs(_strikePrice - value) < double.Epsilon) return;
                    _strikePrice = value;
                    RaisePropertyChanged("StrikePrice");
                }
            }
            public int PutOrCall
            {
                // Put maps to 1 and every other OptionType maps to 0. The setter maps 1 to Put and
                // any other number, 2 included, to Call.
                get { return OptionType == OptionType.Put ? 1 : 0; }
                set
                {
                    OptionType = value == 1 ? OptionType.Put : OptionType.Call;
                    RaisePropertyChanged("PutOrCall");
                }
            }
            public string Action
            {
                get
                {
                    // Sides other than these four, NoSide among them, read as an empty string.
                    switch (Side)
                    {
                        case Side.Cover: return "Cover";
                        case Side.Short: return "Short";
                        case Side.Sell: return "Sell";
                        case Side.Buy: return "Buy";
                        default: return "";
                    }
                }
                set
                {
                    // Action has no field of its own; the parsed value is stored in Side, and the
                    // notification is raised even when Side did not change.
                    Side = Enums.ParseEnum(value, Side.NoSide);
                    RaisePropertyChanged("Action");
                }
            }
            public ISynchronizeInvoke Synchronize { get; set; }
            public int Quantity
            {
                get
                {
                    return _qty;
                }
                set
                {
                    if (_qty == value) return;
                    _qty = value;
                    RaisePropertyChanged("Quantity");
                }
            }
            public bool IsOption
            {
                get { return _isOption; }
                set
                {
                    if (_isOption == value) return;
                    _isOption = value;
                    RaisePropertyChanged("IsOption");
                }
            }

            /// <summary>
            /// Returns null until Synchronize is set.
            /// </summary>
            protected override ISynchronizeInvoke Sync { get { return Synchronize; } }
        }

        double _bid;
        double _ask;
        double _last;
        double _mid;
        double _bigPointValue;
        double _limit;
        double _minMove;
        short _baseCode;
        double _stop;
        string _route;
        string _duration;
        string _account;
        string _name;
        string _orderType;
        int _qty;
        private MarketDataSpreadCalculator _dataCalculator;
        private int _spreadId;
        private string _shortDes;
        private BindingList<ILegInfo> _legs = new BindingList<ILegInfo>();
        /// <summary>
        /// 1 for an opening order and -1 for a closing one; IsClosing reads only its sign.
        /// </summary>
        private int _sideMultipler = 1;

        
        /// <summary>
        /// Subscribes to the default leg list, so adding or removing a leg re-raises IsSingleLeg.
        /// With DelayInitLimitPrice false, ticks do not touch LimitPrice until a caller sets it to
        /// true.
        /// </summary>
        public OrderInfo()
        {
            _legs.ListChanged += LegsListChanged;
            DelayInitLimitPrice = false;
        }

        /// <summary>
        /// Fires on every kind of list change, not only adds and removes.
        /// </summary>
        void LegsListChanged(object sender, ListChangedEventArgs e)
        {
            RaisePropertyChanged("IsSingleLeg");
        }

        public InstrumentType Instrument { get; set; }
        public string Symbol { get; set; }
        public string BaseSymbol { get; set; }
        public DateTime OptionExpiration { get; set; }
        public OptionType OptionType { get; set; }
        public double OptionStrike { get; set; }
        public Side Side { get; set; }
        public int LimitPriceBasecode { get; set; }

        /// <summary>
        /// An order with no legs also counts as single-leg, so its prices are stored as absolute
        /// values.
        /// </summary>
        public bool IsSingleLeg { get { return _legs.Count <= 1; } }
        public bool IsClosing
        {
            get { return _sideMultipler < 0; }
            set { _sideMultipler = value ? -1 : 1; }
        }
        #region ISpreadInfo 

        public double Bid
        {
            get { return _bid; }
            set
            {
                if (Math.Abs(_bid - value) < double.Epsilon) return;            
                _bid = value;
                RaisePropertyChanged("Bid"); 
            }
        }
        public double Ask
        {
            get { return _ask; }
            set
            {
                if (Math.Abs(_ask - value) < double.Epsilon) return;
                _ask = value;
                RaisePropertyChanged("Ask");
            }
        }
        public double Last
        {
            get { return _last; }
            set
            {
                if (Math.Abs(_last - value) < double.Epsilon) return;
                _last = value;            
                RaisePropertyChanged("Last");
            }
        }
        public double Mid
        {
            get { return _mid; }
            set
            {
                if (Math.Abs(_mid - value) < double.Epsilon) return;
                _mid = value;
                RaisePropertyChanged("Mid");
            }
        }
        public double BigPoint
        {
            get { return _bigPointValue; }
            set
            {
                if (Math.Abs(_bigPointValue - value) < double.Epsilon) return;            
                _bigPointValue = value;
                RaisePropertyChanged("BigPoint");
            }
        }
        public string Type
        {
            get { return _orderType; }
            set
            {
                if (_orderType == value) return;
                _orderType = value;
                RaisePropertyChanged("Type");
            }
        }
        public double LimitPrice
        {
            get { return _limit; }
            set
            {
                if (Math.Abs(_limit - value) < double.Epsilon) return;
                _limit = value;
                RaisePropertyChanged("LimitPrice");
            }
        }
        public double MinMove {
            get { return _minMove;  } 
            set
            {
                if (Math.Abs(_minMove - value) < double.Epsilon) return;
                _minMove = value;
                RaisePropertyChanged("MinMove"); }
        }
        public short BaseCode { 
            get { return _baseCode; } 
            set
            {
                if (_baseCode == value) return;            
                _baseCode = value;
                RaisePropertyChanged("BaseCode");
            } 
        }
        public double StopPrice { 
            get { return _stop; } 
            set
            {
                if (Math.Abs(_stop - value) < double.Epsilon) return;
                _stop = value;
                RaisePropertyChanged("StopPrice");
            } 
        }
        public string Route { get { return _route; } 
            set
            {
                if (_route == value) return;            
                _route = value;
                RaisePropertyChanged("Route");
            } 
            
        }
        public string Duration
        {
            get { return _duration; }
            set
            {
                if (_duration == value) return;
                _duration = value;
                RaisePropertyChanged("Duration");
            }
        }
        public string Name
        {
            get { return _name; }
            set
            {
                // The first space-separated word is always replaced by "Open" or "Close" from
                // IsClosing. For example, "Open Buy 1 XYZ" on a closing order becomes "Close Buy 1
                // XYZ". A value starting with a space has an empty first word, and null has no
                // word; both are kept as given.
                string name = value;
                var arr = (value ?? String.Empty).Split(' ');
                if (arr.Length > 0 && !String.IsNullOrWhiteSpace(arr[0]))
                {
                    arr[0] = IsClosing ? "Close" : "Open";
                    name = String.Join(" ", arr);
                }
                if (_name == name) return;
                _name = name;
                RaisePropertyChanged("Name");
             }
        }
        public string Account
        {
            get { return _account; }
            set
            {
                if (_account == value) return;
                _account = value;
                RaisePropertyChanged("Account");
            }
        }
        public int Quantity
        {
            get { return _qty; }
            set
            {
                if (_qty == value) return;
                _qty = value;
                RaisePropertyChanged("Quantity"); 
            }
        }

        public int UnderlyingMoveImageIndex { get; set; }

        public double UnderlyingMoveRequired { get; set; }

        public double MaxReward { get; set; }

        public double MaxRisk { get; set; }

        public BindingList<ILegInfo> Legs
        {
            get { return _legs; }
            set
            {
                // The IsSingleLeg change follows the new list.
                if (_legs != null) _legs.ListChanged -= LegsListChanged;
                _legs = value;
                if (_legs != null) _legs.ListChanged += LegsListChanged;
            }
        }

        public ISynchronizeInvoke Synchronize { get; set; }

        protected override ISynchronizeInvoke Sync { get { return Synchronize; } }

        public MarketDataSpreadCalculator DataCalculator
        {
            get { return _dataCalculator; }
            set
            {    
                // The previous calculator, the same one included, is unsubscribed first, so a
                // repeated assignment does not subscribe twice. The field is stored before the
                // null check, so null clears it.
                if (_dataCalculator != null) _dataCalculator.SpreadTick -= OnDataCalculatorSpreadTick;
                _dataCalculator = value;
                if (_dataCalculator == null) return;
                _dataCalculator.SpreadTick += OnDataCalculatorSpreadTick;
            }
        }

        /// <summary>
        /// Stops the calculator but keeps the reference and the SpreadTick subscription. The field
        /// is set to -1 directly, bypassing the SpreadId setter, so no fields are re-added. The
        /// four prices are then zeroed, which notifies only for those that were non-zero. With no
        /// calculator, nothing changes.
        /// </summary>
        public void StopDataUpdate()
        {
            if (_dataCalculator == null) return;
            _dataCalculator.Stop();
            _spreadId = -1;
            Bid = 0.0;
            Ask = 0.0;
            Mid = 0.0;
            Last = 0.0;
            Trace.WriteLine("remove the calculator and set the values to zero");
        }

        /// <summary>
        /// One-shot flag: while it is true, the first tick carrying the chosen price sets
        /// LimitPrice and then clears the flag. Only this class can read it.
        /// </summary>
        public bool DelayInitLimitPrice { private get; set; }

        public bool UseMidPrice { get; set; }
        
        public int SpreadId
        {
            get { return _spreadId; }
            set
            {
                // Needs DataCalculator to be set first, otherwise the AddField calls throw. Each
                // assignment, even of the same id, calls AddField again for all four names and
                // raises no notification.
                _spreadId = value;
                _dataCalculator.AddField("Mid");            
                _dataCalculator.AddField("Ask"); 
                _dataCalculator.AddField("Bid");
                _dataCalculator.AddField("Last");                   
            }
        }
        public string ShortDescription
        {
            get { return _shortDes; }
            set
            {
                if (_shortDes == value) return;
                _shortDes = value;
                RaisePropertyChanged("ShortDescription");
            }
        }
        #endregion
        
        /// <summary>
        /// Handles every SpreadTick from the calculator. e.Tag must be an int, and only ticks whose
        /// tag equals SpreadId are used. Only dirty, non-null values are applied, each cast to
        /// double.
        /// </summary>
        void OnDataCalculatorSpreadTick(DataTickEventArgs e)
        {
            if ((int) e.Tag != SpreadId) 
                return;
            Trace.WriteLine("Updated the spread.");
            foreach (var nvp in e.Values.Where(nvp => nvp.Dirty && nvp.Value != null))
            {
                switch (nvp.Field)
                {
                    case "Mid":
                        // A single leg, or no leg, stores the absolute value, while a multi-leg
                        // order keeps the sign: -1.25 becomes 1.25 for one leg but stays -1.25 for
                        // two.
                        if (IsSingleLeg)
                            Mid = Math.Abs((double) nvp.Value);
                        else 
                           Mid = (double) nvp.Value;
                        // Mid seeds the limit only when UseMidPrice is set. Here, continue and
                        // break have the same effect: both move on to the next value.
                        if (!DelayInitLimitPrice || !UseMidPrice) continue;
                        LimitPrice = Mid;
                        DelayInitLimitPrice = false;
                        break;
                    case "Bid":
                        if (IsSingleLeg)
                            Bid = Math.Abs((double) nvp.Value);
                        else
                            Bid = (double) nvp.Value;
                        // For a single Sell leg with UseMidPrice false, a tick carrying Ask 2.10
                        // and then Bid 2.00 skips the Ask, sets LimitPrice to 2.00 and clears the
                        // flag. If both UseBid and UseMidPrice are true, whichever of Mid or Bid
                        // comes first in the tick wins.
                        if (!DelayInitLimitPrice || !UseBid) continue;
                        LimitPrice = Bid;
                        DelayInitLimitPrice = false;                        
                        break;
                    case "Ask":
                        if (IsSingleLeg)
                            Ask = Math.Abs((double) nvp.Value);
                        else 
                            Ask = (double) nvp.Value;
                        // Ask seeds the limit only when neither the bid nor the mid is chosen.
                        if (!DelayInitLimitPrice || UseBid || UseMidPrice) continue;
                        LimitPrice = Ask;
                        DelayInitLimitPrice = false;
                        break;
                    // Last is stored but never seeds LimitPrice.
                    case "Last":
                        if (IsSingleLeg)
                            Last = Math.Abs((double) nvp.Value);
                        else
                            Last = (double) nvp.Value;
                        break;
                }
            }
        }

        bool UseBid
        {
            get
            {
                // Only a single leg whose Action is "Short" or "Sell" prices off the bid.
                // Multi-leg orders and orders with no legs yet never do.
                return Legs.Count == 1 && (Legs[0].Action == "Short" || Legs[0].Action == "Sell");
            }
        }


        /// <summary>
        /// Acts only on single-leg orders. If the one leg is an option, the method returns before
        /// anything changes. Every leg must be an OrderLeg or the cast throws. With zero legs, the
        /// order is still marked closing and renamed.
        /// </summary>
        public void MakeOpposite()
        {
            if (!IsSingleLeg)
                return;
            foreach (OrderLeg leg in Legs)
            {
                if (leg.IsOption)
                    return;
                // Buy becomes Cover, and every other side becomes Sell.
                leg.Side = leg.Side == Side.Buy ? Side.Cover : Side.Sell;
            }
            // IsClosing must be set before Name is reassigned, because the Name setter reads it to
            // choose the "Close" prefix.
            IsClosing = true;
            Name = _name;
            if (_shortDes == null) 
                return;
            // The first code is flipped to the matching closing code, so "BTO 1 XYZ" becomes "BTC
            // 1 XYZ". Any other first word is kept. The field is written directly, so no
            // ShortDescription notification is raised.
            var arr = _shortDes.Split(' ');
            if (arr.Length > 0)
            {
                switch (arr[0])
                {
                    case "BTO":
                        arr[0] = "BTC";
                        break;
                    case "STO":
                        arr[0] = "STC";
                        break;
                }
                _shortDes = String.Join(" ", arr);
            }
        }

        /// <summary>
        /// Applies to any order, options and multi-leg orders included. Calling it twice remaps
        /// sides again: Buy goes to Sell on the first call, then Sell goes to Cover on the second.
        /// </summary>
        public void MakeClosing()
        {
            IsClosing = true;
            foreach(OrderLeg leg in Legs)
            {
                // Buy becomes Sell, and every other side becomes Cover.
                leg.Side = leg.Side == Side.Buy ? Side.Sell : Side.Cover;
            }
            if (!IsSingleLeg)
            {
                // For a multi-leg order both prices change sign, so a LimitPrice of 1.50 becomes
                // -1.50.
                LimitPrice *= -1;
                StopPrice *= -1;
            }
            Name = _name;
            if (_shortDes == null) 
                return;
            var arr = _shortDes.Split(' ');
            if (arr.Length > 0)
            {
                // The codes swap direction here, unlike in MakeOpposite: BTO becomes STC and STO
                // becomes BTC, so "STO 2 XYZ" becomes "BTC 2 XYZ".
                switch (arr[0])
                {
                    case "BTO":
                        arr[0] = "STC";
                        break;
                    case "STO":
                        arr[0] = "BTC";
                        break;
                }
                _shortDes = String.Join(" ", arr);
            }
        }

        #region Dispose
        /// <summary>
        /// Stops the calculator and unsubscribes from it. The reference itself is kept.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~OrderInfo()
        {
            // Passes false, so a finalizer run leaves the calculator untouched.
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The lock keeps concurrent Dispose calls from stopping and unsubscribing at the same
            // time.
            lock (this)
            {
                if (disposing && _dataCalculator != null)
                {
                    _dataCalculator.Stop();                    
                    _dataCalculator.SpreadTick -= OnDataCalculatorSpreadTick;
                }
            }
        }
        #endregion
    }
}
