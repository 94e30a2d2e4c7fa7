/*
 * Holds market instruments as DynamicRecord objects made of named Synchronized fields, and keeps
 * them in a symbol-keyed cache that can be saved to and restored from XML. Comparers and filters
 * select and order option chains: filters pass or reject single instruments by expiry category,
 * deliverable and expiration, and ChainProximityFilter trims a chain, given as one sequence per
 * expiration, to the strikes around an underlying price. BindingTypedList exposes records with a
 * column set decided at run time to data binding. Each AddColumn adds a field to every listed
 * record, and GetItemProperties reports one descriptor per column, which reads that field by name.
 */
using System;
using System.Xml.Serialization;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

using AnalyzerInterface;
using static OptionsCache.Queries;

namespace OptionsCache
{
    /// <summary>
    /// Equal only when both StrikeEqualityComparer and TypeEqualityComparer report equality; the
    /// hash XORs their two hashes, so pairs equal under both hash alike as long as each part keeps
    /// its own hash consistent with its Equals.
    /// </summary>
    public class StrikeTypeEqualityComparer : IEqualityComparer<Instrument>
    {
        StrikeEqualityComparer sc = new StrikeEqualityComparer();
        TypeEqualityComparer tc = new TypeEqualityComparer();

        public bool Equals(Instrument x, Instrument y) { return sc.Equals(x, y) && tc.Equals(x, y); }
        public int GetHashCode(Instrument r) { return sc.GetHashCode(r) ^ tc.GetHashCode(r); }
    }

    /// <summary>
    /// Equals needs the expiration, strike and type comparers all to agree.
    /// </summary>
    public class ExpirationStrikeTypeEqualityComparer : IEqualityComparer<Instrument> 
	{
        ExpirationEqualityComparer ec = new ExpirationEqualityComparer();
        StrikeEqualityComparer sc = new StrikeEqualityComparer();
        TypeEqualityComparer tc = new TypeEqualityComparer();

        public bool Equals(Instrument x, Instrument y) { return ec.Equals(x, y) && sc.Equals(x, y) && tc.Equals(x, y); }
        public int GetHashCode(Instrument r) { return ec.GetHashCode() ^ sc.GetHashCode() ^ tc.GetHashCode(); }
    }

    // Type unsafe -- intended to compare options with options
    public class StrikeComparer : IComparer<Instrument>
    {
        /// <summary>
        /// Compares Strike.Value alone, so a call and a put at the same strike give 0; a NaN strike
        /// also gives 0 against any strike, since both tests are false.
        /// </summary>
        public int Compare(Instrument x, Instrument y)
        {
            if (x.Strike.Value > y.Strike.Value) return 1;
            if (x.Strike.Value < y.Strike.Value) return -1;
            return 0;
        }
    }

    public class StrikeTypeComparer : IComparer<Instrument>
    {
        public int Compare(Instrument x, Instrument y)
        {
            // Orders by strike, then by option type; 0 only for the same strike and the same type.
            if (x.Strike.Value > y.Strike.Value) return 1;
            if (x.Strike.Value < y.Strike.Value) return -1;
            return x.OptType.Value.CompareTo(y.OptType.Value);
        }
    }

    public class OptionTypeFilter : IInstrumentFilter
    {
        private bool ShowWeeklys {get;set;}
        private bool ShowQuarterlys {get;set;}
        private bool ShowNonStandard {get;set;}
        private bool ShowMonthlies {get;set;}

        /// <summary>
        /// bShowMonthlies defaults to true, so callers passing three arguments keep monthly
        /// contracts.
        /// </summary>
        public OptionTypeFilter(bool bShowWeeklys, bool bShowQuarterlys, bool bShowNonStandard, bool bShowMonthlies = true)
        {
            ShowWeeklys = bShowWeeklys;
            ShowQuarterlys = bShowQuarterlys;
            ShowNonStandard = bShowNonStandard;
            ShowMonthlies = bShowMonthlies;
        }

        public bool Match(Instrument instr) { return filter(instr); }
        /// <summary>
        /// Each Show flag, when false, removes one category, and everything else passes, including
        /// an ExpirType outside the three named. Example with (false, true, false): a standard
        /// weekly is rejected, a quarterly with an empty Deliverable passes, and a monthly with a
        /// non-empty Deliverable is rejected.
        /// </summary>
        private bool filter(Instrument ins)
        {
            if (!this.ShowWeeklys && ins.ExpirType.Value == ExpiryType.Weekly) return false;
            if (!this.ShowQuarterlys && ins.ExpirType.Value == ExpiryType.Quarterly) return false;
            // A non-empty Deliverable marks a non-standard contract; null and empty both count as
            // standard.
            if (!this.ShowNonStandard && !String.IsNullOrEmpty(ins.Deliverable.Value)) return false;
            if (!this.ShowMonthlies && ins.ExpirType.Value == ExpiryType.Monthly) return false;
            return true;
        }

        static bool isoption(Instrument ins)
        {
            return ins.Type.Value == InstrumentType.StockOption || ins.Type.Value == InstrumentType.IndexOption;
        }
    }

    public class VIXCalculationOptionFilter : IInstrumentFilter
    {
        private DateTime WeekAhead { get; set; }

        /// <summary>
        /// dtWeekAhead is an exclusive bound: a contract expiring exactly at that moment is
        /// rejected.
        /// </summary>
        public VIXCalculationOptionFilter(DateTime dtWeekAhead)
        {
            WeekAhead = dtWeekAhead;
        }

        public bool Match(Instrument instr) { return filter(instr); }
        
        private bool filter(Instrument ins)
        {
            // Accepts only monthly contracts with a standard deliverable that expire after
            // WeekAhead.
            if (ins.ExpirType.Value == ExpiryType.Monthly && String.IsNullOrEmpty(ins.Deliverable.Value) && ins.Expiration.Value > WeekAhead)
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Takes a chain as one inner sequence per expiration; the outer order decides which
    /// expirations count as nearest, because only the first ExpirationsProximity sequences are
    /// kept.
    /// </summary>
    public class ChainProximityFilter
    {
        private double Price { get; set; }
        private int StrikesProximity { get; set; }
        private int ExpirationsProximity { get; set; }

        public ChainProximityFilter(double UnderlyingPrice, int strikesProximity, int expirationsProximity)
        {
            Price = UnderlyingPrice;
            StrikesProximity = strikesProximity;
            ExpirationsProximity = expirationsProximity;
        }

        public IEnumerable<IEnumerable<Instrument>> SelectFilter(IEnumerable<IEnumerable<Instrument>> all)
        {
            // A zero or negative ExpirationsProximity makes Take return nothing, so the result is
            // empty.
            all = all.Take(ExpirationsProximity);
            var listing = new List<IEnumerable<Instrument>>();
            foreach (var series in all)
            {
                var n = series.Count();
                // A series with at most four times StrikesProximity entries is kept whole; a
                // longer one is cut to at most twice StrikesProximity strikes on each side of
                // Price.
                if (n <= (StrikesProximity * 4))
                {
                    listing.Add(series);
                }
                else
                {
                    // A strike equal to Price falls on the lower side.
                    var xs = series.Where(i => i.Strike.Value <= Price);
                    // Keeps the last 2×StrikesProximity strikes at or below Price, which are the
                    // nearest ones only when the series is sorted by ascending strike. Example:
                    // StrikesProximity 3, Price 100, strikes 80 to 175 in steps of 5 (20 entries,
                    // more than 12). Five strikes lie at or below 100, and Skip(max(0, 5 − 6))
                    // skips none, so all five stay. Then 105 to 130 are taken above, 11 strikes in
                    // all.
                    xs = xs.Skip(Math.Max(0, xs.Count() - StrikesProximity * 2)).Take(StrikesProximity * 2);
                    var ys = series.Where(i => i.Strike.Value > Price).Take(StrikesProximity * 2);
                    listing.Add(xs.Concat(ys));
                }
            }
            return listing;
        }
    }

    [Serializable()]
    public class InstrumentsCache : SerializableDictionary<string, Instrument>
    {
        /// <summary>
        /// Returns null rather than throwing when the symbol is absent.
        /// </summary>
        public Instrument BySymbol(string symbol)
        {
            Instrument i = null;
            if (this.TryGetValue(symbol, out i))
            {
                return i;
            }
            return null;
        }

        /// <summary>
        /// Resolves an option's underlying through its UnderlyingSymbol; the result is null when no
        /// instrument with that symbol was added.
        /// </summary>
        public Instrument GetUnderlying(Instrument option)
        {
            return BySymbol(option.UnderlyingSymbol.Value);
        }

        /// <summary>
        /// Keys the entry by the instrument's own Symbol and returns TryAdd's success flag instead
        /// of throwing.
        /// </summary>
        public bool Add(Instrument instr)
        {
            return base.TryAdd(instr.Symbol.Value, instr);
        }
        public bool Remove(string symbol)
        {
            Instrument instr;
            return base.TryRemove(symbol, out instr);
        }

        public void SaveXml(string file)
        {
            XmlSerializationHelper.Save(this, file);
        }
        /// <summary>
        /// The file is loaded before Clear runs, so a load that throws leaves the current contents
        /// in place.
        /// </summary>
        public void RestoreXml(string file)
        {
            var instrs = XmlSerializationHelper.Load<InstrumentsCache>(file);
            this.Clear();
            foreach (var kv in instrs)
            {
                // Re-adding goes through Add, so entries are keyed by each instrument's own
                // Symbol, not the key stored in the file; the serializer replaced the public
                // fields, so they are registered again for access by name.
                kv.Value.StorePublicFields(typeof(Instrument));
                this.Add(kv.Value);
            }
        }
    }

    /// <summary>
    /// Keeps _keys, an Id-to-record map, next to the list, so Find and Remove(int) need no scan;
    /// the add and remove methods here update both. _cols holds the runtime column names that every
    /// record carries.
    /// </summary>
    public class BindingTypedList : System.ComponentModel.BindingList<BindingTypedList.BindingTypedRecord>, System.ComponentModel.ITypedList
    {
        public class BindingTypedRecord : DynamicRecord
        {
            public int Id { get; set; }
            /// <summary>
            /// Because this constructor is not public, NewRecord's new() constraint rules out
            /// BindingTypedRecord itself; T must be a subclass with a public parameterless
            /// constructor.
            /// </summary>
            protected internal BindingTypedRecord() { }
            public virtual void AddField(string FieldName)
            {
                // Each dynamic column is an untyped Synchronized<object> named after the column.
                base.AddField(new Synchronized<object>(FieldName));
            }
        }

        protected Dictionary<int, BindingTypedRecord> _keys = new Dictionary<int, BindingTypedRecord>();
        protected List<string> _cols = new List<string>();

        /// <summary>
        /// Called by data binding to learn the columns: it starts from listAccessors and adds one
        /// read-only descriptor per name in _cols, in the order the columns were added.
        /// </summary>
        public PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors)
        {
            var pdcoll = new PropertyDescriptorCollection(listAccessors);
            _cols.ForEach(prop => { pdcoll.Add(new NewColumnPropertyDescriptor(prop)); });
            return pdcoll;
        }
        public string GetListName(PropertyDescriptor[] listAccessors) { return String.Empty; }

        public void Clear()
        {
            _keys.Clear();
            base.Clear();
        }
        public void Add(BindingTypedRecord r)
        {
            // Dictionary.Add throws on a duplicate Id before base.Add runs, so the list stays
            // unchanged in that case; Insert behaves the same way.
            _keys.Add(r.Id, r);
            base.Add(r);
        }
        public void Insert(int index, BindingTypedRecord r)
        {
            _keys.Add(r.Id, r);
            base.Insert(index, r);
        }
        public bool Remove(BindingTypedRecord r)
        {
            _keys.Remove(r.Id);
            return base.Remove(r);
        }
        public void Remove(int key)
        {
            // An unknown key does nothing.
            if (_keys.ContainsKey(key))
            {
                var r = _keys[key];
                base.Remove(r);
                _keys.Remove(key);
            }
        }

        public BindingTypedRecord Find(int key)
        {
            BindingTypedRecord r;
            if (_keys.TryGetValue(key, out r)) { return r; }
            return null;
        }

        /// <summary>
        /// Adds the field to records already in the list, then registers the name and raises
        /// PropertyDescriptorAdded so bound views rebuild their columns. A record made by NewRecord
        /// but not yet added does not get this field.
        /// </summary>
        public void AddColumn(string name)
        {
            foreach (var r in this)
            {
                r.AddField(name);
            }
            _cols.Add(name);
            OnListChanged(new ListChangedEventArgs(ListChangedType.PropertyDescriptorAdded, 0));
        }
        /// <summary>
        /// Removes the name first, strips the field from every listed record, then raises
        /// PropertyDescriptorDeleted so bound views drop the column.
        /// </summary>
        public void RemoveColumn(string name)
        {
            _cols.Remove(name);
            foreach (var r in this)
            {
                r.RemoveField(name);
            }
            OnListChanged(new ListChangedEventArgs(ListChangedType.PropertyDescriptorDeleted, 0));
        }
        public bool ContainsColumn(string name)
        {
            return _cols.Contains(name);
        }
        public IEnumerable<string> Columns
        {
            get { return _cols; }
        }

        /// <summary>
        /// Builds a record with every current column but does not add it to the list; call Add
        /// afterwards, and create it only after the columns it needs exist.
        /// </summary>
        public T NewRecord<T>(int id) where T: BindingTypedRecord, new()
        {
            var r = new T();
            r.Id = id;
           
            foreach (var c in _cols)
            {
                r.AddField(c);
            }
            return r;
        }
    }

    public class NewColumnPropertyDescriptor : PropertyDescriptor
    {
        public NewColumnPropertyDescriptor(string FieldName) : base(FieldName, null) { }
        public override bool CanResetValue(object component) { return true; }
        public override Type ComponentType { get { return typeof(BindingTypedList.BindingTypedRecord); } }
        /// <summary>
        /// Looks up the field whose name equals this descriptor's Name, so a column name passed to
        /// AddColumn must match the field name that AddField gave the record.
        /// </summary>
        public override object GetValue(object component)
        {
            var o = component as BindingTypedList.BindingTypedRecord;
            return o[this.Name].ValueAsObject;
        }
        /// <summary>
        /// Read-only, and SetValue does nothing, so edits made in a bound view never reach the
        /// record.
        /// </summary>
        public override bool IsReadOnly { get { return true; } }
        public override Type PropertyType { get { return typeof(System.Object); } }
        public override void ResetValue(object component) { }
        public override void SetValue(object component, object value) { }
        public override bool ShouldSerializeValue(object component) { return false; }
    }

    /// <summary>
    /// Each public Synchronized field carries its own name string, which can differ from the member
    /// name: UnderlyingSymbol is named USymbol and BidSize is named Bid Size. The constructor
    /// passes this type to StorePublicFields.
    /// </summary>
    public class Instrument : DynamicRecord
    {
        #region 'Public' Reflection-based fields impelementation

        public Synchronized<string> Symbol = new Synchronized<string>("Symbol");
        public Synchronized<InstrumentType> Type = new Synchronized<InstrumentType>("Type");
        public Synchronized<string> UnderlyingSymbol = new Synchronized<string>("USymbol");
        public Synchronized<string> Description = new Synchronized<string>("Description");
        public Synchronized<double> Strike = new Synchronized<double>("Strike");
        public Synchronized<OptionType> OptType = new Synchronized<OptionType>("OType");
        public Synchronized<DateTime> Expiration = new Synchronized<DateTime>("Expiration");
        public Synchronized<DateTime> Settlement = new Synchronized<DateTime>("Settlement");
        public Synchronized<ExpirationStyle> ExpirStyle = new Synchronized<ExpirationStyle>("ExpStyle");
        public Synchronized<ExpiryType> ExpirType = new Synchronized<ExpiryType>("ExpType");
        public Synchronized<string> SettlementType = new Synchronized<string>("SettlementType");
        public Synchronized<string> Deliverable = new Synchronized<string>("Deliverable");
        public Synchronized<int> ContractSize = new Synchronized<int>("ContractSize");
        /// <summary>
        /// The only field here created with an explicit initial value, AmPmSettled.Unspecified.
        /// </summary>
        public Synchronized<AmPmSettled> AmPmSettle = new Synchronized<AmPmSettled>("AmPmSettle", AmPmSettled.Unspecified);
        public Synchronized<DateTime> Session1Open = new Synchronized<DateTime>("Session1Open");
        public Synchronized<DateTime> Session1Close = new Synchronized<DateTime>("Session1Close");
        public Synchronized<uint> ExchangeTimeOffset = new Synchronized<uint>("ExchangeTimeOffset");
        public Synchronized<uint> LocalTimeOffset = new Synchronized<uint>("LocalTimeOffset");

        public Synchronized<short> BaseCode = new Synchronized<short>("BaseCode");
        public Synchronized<double> Bid = new Synchronized<double>("Bid");
        public Synchronized<double> Ask = new Synchronized<double>("Ask");
        public Synchronized<int> BidSize = new Synchronized<int>("Bid Size");
        public Synchronized<int> AskSize = new Synchronized<int>("Ask Size");
        public Synchronized<double> Last = new Synchronized<double>("Last");
        public Synchronized<double> NetChg = new Synchronized<double>("Net Chg");
        public Synchronized<double> Open = new Synchronized<double>("Open");
        public Synchronized<double> High = new Synchronized<double>("High");
        public Synchronized<double> Low = new Synchronized<double>("Low");
        public Synchronized<double> High52Wk = new Synchronized<double>("High 52 Wk");
        public Synchronized<double> Low52Wk = new Synchronized<double>("Low 52 Wk");
        public Synchronized<double> NetChgPct = new Synchronized<double>("Net Chg %");
        public Synchronized<double> PrevVolume = new Synchronized<double>("Prev Volume");
        public Synchronized<DataWithStatus<double, IVStatus>> Volatility = new Synchronized<DataWithStatus<double, IVStatus>>("Volatility");
        public Synchronized<double> TV = new Synchronized<double>("TV");
        public Synchronized<double> Delta = new Synchronized<double>("Delta");
        public Synchronized<double> Gamma = new Synchronized<double>("Gamma");
        public Synchronized<double> Theta = new Synchronized<double>("Theta");
        public Synchronized<double> Rho = new Synchronized<double>("Rho");
        public Synchronized<double> Vega = new Synchronized<double>("Vega");
        public Synchronized<double> Extrinsic = new Synchronized<double>("Extrinsic");
        public Synchronized<int> OpIntst = new Synchronized<int>("Op Intst");
        public Synchronized<int> Volume = new Synchronized<int>("Volume");
        public Synchronized<double> Intrinsic = new Synchronized<double>("Intrinsic");
        public Synchronized<double> Mid = new Synchronized<double>("Mid");
        public Synchronized<DataWithStatus<double, CalcStatus>> HstVolatility = new Synchronized<DataWithStatus<double, CalcStatus>>("Hst Volatility");
        public Synchronized<DataWithStatus<double, CalcStatus>> VIXVolatility = new Synchronized<DataWithStatus<double, CalcStatus>>("VIX Volatility");
        public Synchronized<double> Close = new Synchronized<double>("Close");
        public Synchronized<double> PrevClose = new Synchronized<double>("Prev Close");
        public Synchronized<double> MinMove = new Synchronized<double>("MinMove");
        public Synchronized<DateTime> CalculationTime = new Synchronized<DateTime>("CalculationTime");
        public Synchronized<int> PutVol = new Synchronized<int>("Put Vol");
        public Synchronized<int> CallVol = new Synchronized<int>("Call Vol");
        public Synchronized<double> PutCallVolRatio = new Synchronized<double>("PutCall Vol Ratio");
        public Synchronized<DateTime> LoadTime = new Synchronized<DateTime>("LoadTime");

        public Synchronized<double> MaxRisk = new Synchronized<double>("MaxRisk");
        public Synchronized<double> MaxReward = new Synchronized<double>("MaxReward");
        public Synchronized<double> RewardRiskRatio = new Synchronized<double>("RewardRiskRatio");
        public Synchronized<double> ProbabilityITM = new Synchronized<double>("ProbabilityITM");
        public Synchronized<double> ProbabilityBE = new Synchronized<double>("ProbabilityBE");

        #endregion 

        public Instrument()
        {
            this.StorePublicFields(typeof(Instrument));
        }
        /// <summary>
        /// Chains to the parameterless constructor, so StorePublicFields has run before Symbol is
        /// set.
        /// </summary>
        public Instrument(string symbol) : this() 
        {
            this.Symbol.Value = symbol; 
        }

    }

    #region Data structures

    /// <summary>
    /// Pairs a value with a status; the volatility fields on Instrument use it with IVStatus or
    /// CalcStatus.
    /// </summary>
    public struct DataWithStatus<D, S> 
    {
        public D Data;
        public S Status;

        public DataWithStatus(D d, S s) { Data = d; Status = s; }
        /// <summary>
        /// A null Data gives an empty string instead of a call on null.
        /// </summary>
        public override string ToString() { return Data == null ? String.Empty : Data.ToString(); }
        public override int GetHashCode()
        {
            return Data.GetHashCode() ^ Status.GetHashCode();
        }
    }


    [Serializable()]
    public class InstrumentsDataSet
    {
        public HistoryCache History { get { return _history; } set { _history = value; } }
        public InstrumentsCache Instruments { get { return _instruments; } set { _instruments = value; } }

        InstrumentsCache _instruments = new InstrumentsCache();
        HistoryCache _history = new HistoryCache();

        public InstrumentsDataSet() { _instruments = new InstrumentsCache(); _history = new HistoryCache(); }

        public void Clear() { this.Instruments.Clear(); this.History.Clear(); }
        
        /// <summary>
        /// Instruments are passed one by one to InstrumentsCache.Add, so each is keyed by its own
        /// Symbol, and Add's result is ignored.
        /// </summary>
        public void Merge(InstrumentsDataSet other)
        {
            foreach (var pair in other.Instruments) { this.Instruments.Add(pair.Value); }
            // History entries are appended as they come, with no check for duplicates, under the
            // history's own lock.
            lock (this.History) this.History.AddRange(other.History);
        }
    }
    #endregion


    /// <summary>
    /// Untyped view of a named field; ValueAsObject is the member NewColumnPropertyDescriptor reads
    /// to show a column value.
    /// </summary>
    public interface INamedField
    {
        object ValueAsObject { get; set; }
        bool Dirty { get; set; }
        bool Empty { get; set; }
        string FieldName { get; set; }
    }
	
}
