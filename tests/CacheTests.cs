/*
 * Checks the enum helpers of AnalyzerInterface and the option caches of OptionsCache only through
 * their public calls and what the assertions expect. The first class covers enum descriptions,
 * parsing and the XML form of an enum wrapper. The second builds options with the Option, Chain
 * and History helpers and tests synchronized fields, dynamic records, the instrument and
 * price-history caches with their XML save and restore, and the option-chain queries and filters.
 * Each test builds its own cache, and the tests that write a temporary file delete it in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using AnalyzerInterface;
using OptionsCache;
using Xunit;

namespace Tests
{
    /// <summary>
    /// XmlSerializer writes these public fields as the elements A, B and C, in the order the
    /// hand-written XML in J3 also uses. C comes after the two wrappers, so a wrapper that left the
    /// reader inside its element would show up as a wrong C.
    /// </summary>
    public class EnumHolder
    {
        public Enums.EnumWrapper<Side> A = new Enums.EnumWrapper<Side>();
        public Enums.EnumWrapper<ChartTypeId> B = new Enums.EnumWrapper<ChartTypeId>();
        /// <summary>
        /// A new holder starts with this value, so reading "tail" back in J3 proves that the C
        /// element was read and was not left at its initial value.
        /// </summary>
        public string C = "initial";
    }

    public class AnalyzerInterfaceTests
    {
        [Fact]
        public void J1_EnumDescriptions()
        {
            // The expected text differs from the member name (PnL gives "Value P&L"), so the
            // lookup cannot be a plain ToString of the value.
            Assert.Equal("Value P&L", Enums.GetDescription(ChartTypeId.PnL));
            Assert.Equal("Cash", Enums.GetDescription(InstrumentType.Cash));
            // The expected array holds the type's descriptions in member order, so a change in
            // order or in the number of members breaks this line.
            Assert.Equal(new[] { "Fixed", "Historical" }, Enums.GetDescriptions<StockVolatilityTypeId>());
            Assert.Equal("Black-Scholes", new Enums.Described<PricingModelId>(PricingModelId.BlackSholes).ToString());
            var converter = new Enums.EnumToStringUsingDescription();
            // The converter turns an enum value into its description. Asking it for int, or
            // passing the int 5 instead of an enum value, is expected to throw ArgumentException,
            // and so is GetDescriptions for a type that is not an enum.
            Assert.Equal("+/- 50% of Value", converter.ConvertTo(null, null, OptVolSliderRangeId.PlusMinus50Percent, typeof(string)));
            Assert.Throws<ArgumentException>(() => converter.ConvertTo(null, null, ChartTypeId.Rho, typeof(int)));
            Assert.Throws<ArgumentException>(() => converter.ConvertTo(null, null, 5, typeof(string)));
            Assert.Throws<ArgumentException>(() => Enums.GetDescriptions<int>());
        }

        [Fact]
        public void J2_EnumParsingAndListing()
        {
            // Parsing is expected to trim the text and ignore case. Text that matches no member,
            // such as "Vega-ish", gives back the default passed in, here Rho.
            Assert.Equal(ChartTypeId.Vega, Enums.ParseEnum(" vega ", ChartTypeId.PnL));
            Assert.Equal(ChartTypeId.Rho, Enums.ParseEnum("Vega-ish", ChartTypeId.Rho));
            Assert.Equal(ChartTypeId.Theta, Enums.ParseEnum((object)"THETA", ChartTypeId.PnL));
            // The object overload is expected to parse only strings: an enum object, even a valid
            // Vega, gives the default Rho and not Vega.
            Assert.Equal(ChartTypeId.Rho, Enums.ParseEnum((object)ChartTypeId.Vega, ChartTypeId.Rho));
            Assert.Equal(PricingModelId.BlackSholes, Enums.ParseEnum("Black-Scholes", PricingModelId.BlackSholes));
            // The list is expected in member order, not sorted by name or by description.
            Assert.Equal(new[] { DateRangeTypeId.ToEarliest, DateRangeTypeId.ToLatest, DateRangeTypeId.Custom }, Enums.EnumToList<DateRangeTypeId>());
        }

        [Fact]
        public void J3_EnumWrapperRoundTripsInXml_AndLeavesTheReaderPastItsElement()
        {
            // C is set to "tail" rather than left at "initial", so that the check on back.C can
            // tell a read value from the initializer.
            var holder = new EnumHolder { C = "tail" };
            holder.A.Id = Side.Sell;
            holder.B.Id = ChartTypeId.Vega;
            var serializer = new XmlSerializer(typeof(EnumHolder));
            var writer = new StringWriter();
            serializer.Serialize(writer, holder);
            // The wrapper is expected to write the member name as the element text, not its
            // number.
            Assert.Contains(">Sell<", writer.ToString());

            var back = (EnumHolder)serializer.Deserialize(new StringReader(writer.ToString()));
            Assert.Equal(Side.Sell, back.A.Id);
            Assert.Equal(ChartTypeId.Vega, back.B.Id);
            Assert.Equal("tail", back.C);

            // An empty wrapper element keeps the default value and the members after it are read.
            back = (EnumHolder)serializer.Deserialize(new StringReader("<EnumHolder><A /><B>Vega</B><C>tail</C></EnumHolder>"));
            Assert.Equal(default(Side), back.A.Id);
            // Packing B and C into one array checks both in a single assertion: Vega proves the
            // element after the empty A was read, and "tail" proves the reader went on to C.
            Assert.Equal(new object[] { ChartTypeId.Vega, "tail" }, new object[] { back.B.Id, back.C });
        }
    }

    public class OptionsCacheTests
    {
        /// <summary>
        /// Jan is the earlier expiry, so the ordering assertions below expect Jan before Feb.
        /// </summary>
        internal static readonly DateTime Jan = new DateTime(2027, 1, 15), Feb = new DateTime(2027, 2, 19);

        /// <summary>
        /// Every option gets a contract size of 100 and, unless the caller gives one, a monthly
        /// expiry, the underlying XYZ and a null deliverable. The FindOption test treats an option
        /// with a null deliverable as the standard one.
        /// </summary>
        internal static Instrument Option(string symbol, OptionType type, DateTime expiration, double strike,
            ExpiryType expiryType = ExpiryType.Monthly, string deliverable = null, string underlying = "XYZ")
        {
            var option = new Instrument(symbol);
            option.Type.Value = InstrumentType.Option;
            option.UnderlyingSymbol.Value = underlying;
            option.OptType.Value = type;
            option.Expiration.Value = expiration;
            option.Strike.Value = strike;
            option.ExpirType.Value = expiryType;
            option.Deliverable.Value = deliverable;
            option.ContractSize.Value = 100;
            return option;
        }

        /// <summary>XYZ stock; calls and puts at 90, 100, 110 in Jan; a call at 100 in Feb; one option of ABC.</summary>
        internal static InstrumentsCache Chain()
        {
            // The strikes are added as 110, 90, 100, so the sorted results expected in J7 and J8
            // come from sorting, not from the order of adding. The cache holds 9 instruments: the
            // stock, 6 Jan options, 1 Feb call and 1 ABC call, so XYZ has 7 options.
            var cache = new InstrumentsCache();
            var stock = new Instrument("XYZ");
            stock.Type.Value = InstrumentType.Stock;
            cache.Add(stock);
            foreach (var strike in new[] { 110.0, 90.0, 100.0 })
            {
                cache.Add(Option("XYZ C" + strike, OptionType.Call, Jan, strike));
                cache.Add(Option("XYZ P" + strike, OptionType.Put, Jan, strike));
            }
            cache.Add(Option("XYZ FEB C100", OptionType.Call, Feb, 100));
            cache.Add(Option("ABC C100", OptionType.Call, Jan, 100, underlying: "ABC"));
            return cache;
        }

        [Fact]
        public void J4_SynchronizedFieldsAndDynamicRecord()
        {
            var shared = new object();
            // A field made with an initial value (0 here) is expected to be neither Empty nor
            // Dirty, and setting Value makes it Dirty. A field made with only a name is Empty and
            // prints as an empty string.
            var field = new Synchronized<int>("Qty", 0, shared);
            Assert.False(field.Dirty);
            Assert.False(field.Empty);
            field.Value = 5;
            Assert.True(field.Dirty);
            var fresh = new Synchronized<string>("Name");
            Assert.True(fresh.Empty);
            Assert.Equal(String.Empty, fresh.ToString());
            // A field keeps its place in a hashed set when its value is set later.
            var set = new HashSet<Synchronized<string>> { fresh };
            fresh.Value = "XYZ";
            Assert.Contains(fresh, set);

            var record = new DynamicRecord();
            record.AddField(field);
            record.AddField(fresh);
            Assert.True(record.HasField("Qty"));
            Assert.Equal(5, record["Qty"].ValueAsObject);
            // Field names are expected in the order they were added.
            Assert.Equal(new[] { "Qty", "Name" }, record.GetFields());
            // A second field with a name already in the record is expected to throw, while
            // removing a name that is not there, such as "Missing", is expected to do nothing.
            Assert.Throws<ArgumentException>(() => record.AddField(new Synchronized<int>("Qty")));
            record.RemoveField("Qty");
            record.RemoveField("Missing");
            Assert.False(record.HasField("Qty"));
            Assert.Equal(new[] { "Name" }, record.GetFields());
        }

        [Fact]
        public void J5_InstrumentsCacheAddRemoveAndXmlRoundTrip()
        {
            var cache = Chain();
            var call = cache.BySymbol("XYZ C100");
            // Adding a symbol that is already cached is expected to return false and keep the
            // first instrument, which Assert.Same checks by reference.
            Assert.False(cache.Add(Option("XYZ C100", OptionType.Put, Feb, 1)));
            Assert.Same(call, cache.BySymbol("XYZ C100"));
            // The underlying is found through the option's underlying symbol, so the XYZ stock is
            // returned.
            Assert.Equal("XYZ", cache.GetUnderlying(call).Symbol.Value);
            // Remove is expected to return true the first time and false once the symbol is gone.
            Assert.True(cache.Remove("ABC C100"));
            Assert.False(cache.Remove("ABC C100"));
            Assert.Null(cache.BySymbol("ABC C100"));
            Assert.Equal("Strike", call["Strike"].FieldName);
            // Description is set here, and not by Option, so the round trip also covers a field
            // the helper leaves unset.
            call.Description.Value = "first";

            // Deliverable stays null: saving must not fail on it.
            var file = Path.GetTempFileName();
            try
            {
                cache.SaveXml(file);
                var restored = new InstrumentsCache();
                // The restored cache already holds "OLD". Comparing the keys proves that
                // RestoreXml replaces the contents instead of merging into them; the keys are
                // sorted because dictionary order is not guaranteed.
                restored.Add(Option("OLD", OptionType.Call, Jan, 1));
                restored.RestoreXml(file);
                Assert.Equal(cache.Keys.OrderBy(k => k), restored.Keys.OrderBy(k => k));
                var back = restored.BySymbol("XYZ C100");
                Assert.Equal(100.0, back.Strike.Value);
                Assert.Equal(OptionType.Call, back.OptType.Value);
                Assert.Equal(Jan, back.Expiration.Value);
                Assert.Equal(InstrumentType.Option, back.Type.Value);
                // AmPmSettle is never set, so after a restore it is expected to be Unspecified.
                Assert.Equal(AmPmSettled.Unspecified, back.AmPmSettle.Value);
                Assert.Null(back.Deliverable.Value);
                // After a restore, the name indexer is expected to hand back the same object as
                // the typed property, so the two kinds of access stay linked.
                Assert.Same(back.Strike, back["Strike"]);
                Assert.Equal(100.0, back["Strike"].ValueAsObject);
                Assert.Equal("first", back["Description"].ValueAsObject);
                // The underlying symbol set by Option comes back under the field name USymbol.
                Assert.Equal("XYZ", back["USymbol"].ValueAsObject);

                // The data set is saved through the helper with its instruments and one history
                // record, and both are expected to load back.
                var dataSet = new InstrumentsDataSet { Instruments = cache };
                dataSet.History.Add(History("XYZ", 0, 10.5));
                XmlSerializationHelper.Save(dataSet, file);
                var loaded = XmlSerializationHelper.Load<InstrumentsDataSet>(file);
                Assert.Equal(cache.Count, loaded.Instruments.Count);
                Assert.Equal(10.5, loaded.History.Single().HR_Close.Value);

                var merged = new InstrumentsDataSet();
                // merged already holds an XYZ C100 that is a Feb put at 1. After the merge the
                // count equals the 9 of the cache and this record stays a put, so a symbol that is
                // already present is expected to keep its existing record.
                merged.Instruments.Add(Option("XYZ C100", OptionType.Put, Feb, 1));
                merged.Merge(loaded);
                Assert.Equal(cache.Count, merged.Instruments.Count);
                Assert.Equal(OptionType.Put, merged.Instruments.BySymbol("XYZ C100").OptType.Value);
                Assert.Single(merged.History);
                // Clear is expected to empty both the instruments and the history.
                merged.Clear();
                Assert.Empty(merged.Instruments);
                Assert.Empty(merged.History);
            }
            finally
            {
                File.Delete(file);
            }
        }

        internal static HistoryRecord History(string symbol, int bar, double close)
        {
            var record = new HistoryRecord();
            record.HR_Symbol.Value = symbol;
            record.HR_Barindex.Value = bar;
            record.HR_Close.Value = close;
            return record;
        }

        [Fact]
        public void J6_PriceHistory()
        {
            var history = new HistoryCache();
            // Bars are added as 2, 0, 1 for XYZ, with an ABC record among them. GetHistory is
            // expected to give the closes by bar index (10, 11, 12), GetHistoryRecords to give the
            // records in the order they were added (2, 0, 1), and GetHistoryForUnderlying to give
            // them by bar (0, 1, 2).
            history.Add(History("XYZ", 2, 12));
            history.Add(History("ABC", 0, 50));
            history.Add(History("XYZ", 0, 10));
            var last = History("XYZ", 1, 11);
            history.Add(last);
            Assert.Equal(new[] { 10.0, 11, 12 }, history.GetHistory("XYZ"));
            Assert.Equal(new[] { 2, 0, 1 }, history.GetHistoryRecords("XYZ").Select(r => r.HR_Barindex.Value));
            Assert.Equal(new[] { 0, 1, 2 }, Queries.GetHistoryForUnderlying(history, "XYZ").Select(r => r.HR_Barindex.Value));
            // Removing the record object for bar 1 leaves the closes 10 and 12.
            history.Remove(last);
            Assert.Equal(new[] { 10.0, 12 }, history.GetHistory("XYZ"));

            var file = Path.GetTempFileName();
            try
            {
                history.SaveXml(file);
                var restored = new HistoryCache();
                // "OLD" is there before the restore and gone after it, so RestoreXml is expected
                // to replace the history.
                restored.Add(History("OLD", 0, 1));
                restored.RestoreXml(file);
                Assert.Equal(new[] { 10.0, 12 }, restored.GetHistory("XYZ"));
                Assert.Empty(restored.GetHistory("OLD"));

                // Saving waits for a writer that holds the cache, then writes what it added.
                var saving = new System.Threading.Thread(() => history.SaveXml(file));
                // Holding the lock on the cache object makes a SaveXml that locks that same object
                // block. Join(300) returning false shows the saving thread was still waiting after
                // 300 ms, and the file then holds bar 3 (close 13), which was added while the lock
                // was held.
                lock (history)
                {
                    saving.Start();
                    Assert.False(saving.Join(300));
                    history.Add(History("XYZ", 3, 13));
                }
                saving.Join();
                Assert.Equal(new[] { 10.0, 12, 13 }, XmlSerializationHelper.Load<HistoryCache>(file).GetHistory("XYZ"));
            }
            finally
            {
                File.Delete(file);
            }
            // RemoveHistory is expected to drop every XYZ record, leaving only the ABC one.
            history.RemoveHistory("XYZ");
            Assert.Empty(history.GetHistory("XYZ"));
            Assert.Single(history);
            history.Clear();
            Assert.Empty(history);
        }

        [Fact]
        public void J7_OptionChainLookups()
        {
            var cache = Chain();
            // The 7 symbols are the 6 Jan options and the Feb call of XYZ; the stock and the ABC
            // option are left out.
            var symbols = Queries.OptionSymbolsForUnderlying(cache, "XYZ").ToList();
            Assert.Equal(7, symbols.Count);
            Assert.Equal("XYZ FEB C100", symbols.Last());
            Assert.Equal(7, Queries.OptionsForUnderlying(cache, "XYZ").Count());
            Assert.Single(Queries.OptionsForUnderlying(cache.Values, "ABC"));
            // Strike 100 matches the Jan call, the Jan put and the Feb call, which makes 3; the
            // ABC call at 100 is excluded by its underlying. Strike 90 matches only the Jan pair.
            Assert.Equal(3, Queries.ByStrike(cache, "XYZ", 100).Count());
            Assert.Equal(2, Queries.ByStrike(cache.Values, "XYZ", 90).Count());
            Assert.Equal("XYZ P110", Queries.FindOption(cache, "XYZ", OptionType.Put, Jan, 110).Symbol.Value);
            // There is no Feb put at 110, so the expected result is null rather than a near match.
            Assert.Null(Queries.FindOption(cache, "XYZ", OptionType.Put, Feb, 110));
            // The strikes were added as 110, 90, 100 but are expected in ascending order.
            Assert.Equal(new object[] { 90.0, 100.0, 110.0 }, Queries.GetStrikes(cache, "XYZ", OptionType.Call, Jan));
            Assert.Equal(new object[] { Jan, Feb }, Queries.GetExpirations(cache, "XYZ", OptionType.Call));
        }

        [Fact]
        public void FindOption_PicksStandardOrNonStandardByDeliverable()
        {
            var cache = new InstrumentsCache();
            // The option with a deliverable is added first, so picking the standard one by default
            // cannot be a matter of taking the first match. With false as the last argument, the
            // one with the deliverable is returned.
            cache.Add(Option("XYZ1 C100", OptionType.Call, Jan, 100, deliverable: "50 XYZ"));
            cache.Add(Option("XYZ C100", OptionType.Call, Jan, 100));
            Assert.Equal("XYZ C100", Queries.FindOption(cache, "XYZ", OptionType.Call, Jan, 100).Symbol.Value);
            Assert.Equal("XYZ1 C100", Queries.FindOption(cache, "XYZ", OptionType.Call, Jan, 100, false).Symbol.Value);
        }

        [Fact]
        public void J8_ChainGroupingAndFilters()
        {
            var cache = Chain();
            cache.Add(Option("XYZ W C100", OptionType.Call, Jan.AddDays(7), 100, ExpiryType.Weekly));
            cache.Add(Option("XYZ W P100", OptionType.Put, Jan.AddDays(7), 100, ExpiryType.Weekly));
            cache.Add(Option("XYZ1 C100", OptionType.Call, Jan, 100, deliverable: "50 XYZ"));

            var all = Queries.QueryOptionsInExpirationsGroups(cache, "XYZ", new OptionTypeFilter(true, true, true)).ToList();
            // The counts 6, 1, 2, 1 show that the non-standard Jan call is kept in its own group
            // apart from the 6 standard Jan options; grouping by expiry alone would give 7, 2, 1.
            // The groups then run Jan, Jan non-standard, the weekly pair and Feb.
            Assert.Equal(new[] { 6, 1, 2, 1 }, all.Select(g => g.Count()));
            var standardMonthly = Queries.QueryOptionsInExpirationsGroups(cache, "XYZ", new OptionTypeFilter(false, false, false)).ToList();
            Assert.Equal(new[] { Jan, Feb }, standardMonthly.Select(g => g.First().Expiration.Value));
            // Within the Jan group, the options are expected sorted by strike, with each call and
            // put at the same strike side by side.
            Assert.Equal(new[] { 90.0, 90, 100, 100, 110, 110 }, standardMonthly[0].Select(i => i.Strike.Value));
            // With a fourth argument of false, no group is expected to start with a monthly
            // option.
            Assert.DoesNotContain(Queries.QueryOptionsInExpirationsGroups(cache, "XYZ", new OptionTypeFilter(true, true, true, false)),
                g => g.First().ExpirType.Value == ExpiryType.Monthly);

            // Only Jan has put/call pairs among monthly standard options; Feb has a lone call.
            var pairs = Queries.QueryOptionsInExpirationsPutCallGroups(cache, "XYZ", new OptionTypeFilter(true, false, false)).ToList();
            Assert.Equal(2, pairs.Count);
            // In the first group each of the strikes 90, 100 and 110 holds one call and one put.
            Assert.Equal(new[] { 90.0, 100, 110 }, pairs[0].Select(p => p.First().Strike.Value));
            Assert.All(pairs[0], p => Assert.Equal(2, p.Select(i => i.OptType.Value).Distinct().Count()));

            var vix = Queries.QueryOptionsInExpirationsGroups(cache, "XYZ", new VIXCalculationOptionFilter(Jan)).ToList();
            // This filter is expected to leave a single group holding only the Feb call.
            Assert.Equal("XYZ FEB C100", vix.Single().Single().Symbol.Value);

            var strikes = Enumerable.Range(0, 10).Select(i => Option("S" + i, OptionType.Call, Jan, 10 * i)).ToList();
            // The first chain has strikes 0 to 90 in steps of 10. 42 lies between 40 and 50, and
            // the filter is expected to keep 30, 40, 50 and 60. The second chain, strikes 0 to 30,
            // is dropped when the third argument is 1 and kept when it is 5, where both chains
            // give four options each.
            var near = new ChainProximityFilter(42, 1, 1).SelectFilter(new[] { strikes, strikes.Take(4).ToList() }).ToList();
            Assert.Equal(new[] { 30.0, 40, 50, 60 }, near.Single().Select(i => i.Strike.Value));
            var both = new ChainProximityFilter(42, 1, 5).SelectFilter(new[] { strikes, strikes.Take(4).ToList() }).ToList();
            Assert.Equal(new[] { 4, 4 }, both.Select(s => s.Count()));
        }
    }
}
