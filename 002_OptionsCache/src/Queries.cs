using System;
using System.Collections.Generic;
using System.Linq;
using AnalyzerInterface;

namespace OptionsCache
{
    /// <summary>
    /// Provides some canned Linq queries that execute across an 
    /// InstrumentsCache object, as well as query interface for basic 
    /// Instrument filtering.
    /// </summary>
    public class Queries
    {
        /// <summary>
        /// Executes the query like this:
        /// 
        /// let kvps = 
        /// from kvp 
        /// in cache.Values 
        /// where isoption(kvp.Value) && kvp.Value.UnderlyingSymbol.Value = usymbol 
        /// orderby kvp.Value.Strike.Value orderby kvp.Value.Expiration.Value
        /// select kvp.Value.Symbol.Value
        /// </summary>
        /// <param name="cache">The options cache to search</param>
        /// <param name="usymbol">The symbol of the underlying to filter by</param>
        public static IEnumerable<string> OptionSymbolsForUnderlying(InstrumentsCache cache, string usymbol)
        {
            // The second orderby overrides the first rather than acting as a tie-breaker, so the
            // result is sorted by expiration only; strike order within an expiration is not
            // guaranteed by the query. Iterating the cache is deferred until the caller enumerates
            // the result.
            return from kvp in cache 
                   where isoption(kvp.Value) && kvp.Value.UnderlyingSymbol.Value == usymbol 
                   orderby kvp.Value.Strike.Value
                   orderby kvp.Value.Expiration.Value
                   select kvp.Value.Symbol.Value;
        }

        /// <summary>
        /// Executes the query like this:
        /// 
        /// let kvps = 
        /// from kvp 
        /// in cache.Values 
        /// where isoption(kvp.Value) && kvp.Value.UnderlyingSymbol.Value = usymbol 
        /// select Value
        /// </summary>
        /// <param name="cache">The options cache to search</param>
        /// <param name="usymbol">The symbol of the underlying to filter by</param>
        public static IEnumerable<Instrument> OptionsForUnderlying(InstrumentsCache cache, string usymbol)
        {
            // Deferred: the cache is read when the result is enumerated, not when this method
            // returns, so later changes to the cache show up in the result.
            return from kvp in cache 
                   where isoption(kvp.Value) && kvp.Value.UnderlyingSymbol.Value == usymbol 
                   select kvp.Value;
        }

        /// <summary>
        /// Executes the query like this:
        /// 
        /// let kvps = 
        /// from kvp 
        /// in cache 
        /// where isoption(kvp.Value) && kvp.Value.UnderlyingSymbol.Value = usymbol 
        /// select Value
        /// </summary>
        /// <param name="cache">The options cache to search</param>
        /// <param name="usymbol">The symbol of the underlying to filter by</param>
        public static IEnumerable<Instrument> OptionsForUnderlying(IEnumerable<Instrument> cache, string usymbol)
        {
            // Same filter as the cache overload, for an already materialised or pre-filtered
            // sequence of instruments.
            return from instrument
                   in cache
                   where isoption(instrument) && instrument.UnderlyingSymbol.Value == usymbol
                   select instrument;
        }
        

        /// <summary>
        /// Executes the query like this:
        /// 
        /// let kvps = 
        /// from kvp 
        /// in cache.Values 
        /// where isoption(kvp.Value) && kvp.Value.UnderlyingSymbol.Value = usymbol && kvp.Value.Strike.Value = strike
        /// select Value
        /// </summary>
        /// <param name="cache">The options cache to search</param>
        /// <param name="usymbol">The symbol of the underlying to filter by</param>
        /// <param name="strike">The strike price to filter by</param>
        public static IEnumerable<Instrument> ByStrike(InstrumentsCache cache, string usymbol, double strike)
        {
            // Strike is compared with exact double equality, so a strike computed by arithmetic
            // (e.g. 47.5 from 95 / 2 works, but 0.1 + 0.2 does not equal 0.3) may match nothing.
            return from kvp in cache
                   where isoption(kvp.Value) && kvp.Value.UnderlyingSymbol.Value == usymbol && kvp.Value.Strike.Value == strike
                   select kvp.Value;
        }

        /// <summary>
        /// Sequence overload of ByStrike with the same exact-equality rule on strike.
        /// </summary>
        public static IEnumerable<Instrument> ByStrike(IEnumerable<Instrument> cache, string usymbol, double strike)
        {
            return from instrument
                   in cache
                   where isoption(instrument) && instrument.UnderlyingSymbol.Value == usymbol && instrument.Strike.Value == strike
                   select instrument;
        }
        

        /// <summary>
        /// Executes the query like this:
        /// 
        /// let kvps = 
        /// from kvp 
        /// in cache.Values 
        /// where isoption(kvp.Value) && 
        /// kvp.Value.UnderlyingSymbol.Value 
        /// = usymbol && kvp.Value.OptType.Value = otype && kvp.Value.Expiration.Value = expiration && kvp.Value.Strike.Value = strike
        /// select Value
        /// </summary>
        /// <param name="cache">The options cache to search</param>
        /// <param name="usymbol">The symbol of the underlying to filter by</param>
        /// <param name="otype">The option type of the option to find eg put or call</param>
        /// <param name="strike">The strike price of the option to find</param>
        /// <param name="expiration">The expiration date of the option to find</param>
        /// <param name="bStandard">If true returns the standard option, else the non standard one</param>
        public static Instrument FindOption(InstrumentsCache cache, string usymbol, OptionType otype, DateTime expiration, double strike, bool bStandard = true)
        {
            // The query runs fully here, unlike the IEnumerable-returning helpers; every match is
            // materialised even though only one is used.
            Instrument[] d = (from kvp
                              in cache
                              where isoption(kvp.Value) && kvp.Value.UnderlyingSymbol.Value == usymbol && kvp.Value.OptType.Value == otype && kvp.Value.Expiration.Value == expiration && kvp.Value.Strike.Value == strike
                                    && String.IsNullOrEmpty(kvp.Value.Deliverable.Value) == bStandard
                              select kvp.Value).ToArray();

            // When several contracts share underlying, type, expiration, strike and standardness
            // (an empty Deliverable), the first in cache order wins.
            if (d.Length > 0)
            {
                return d[0];
            }

            // No match returns null rather than throwing, so callers must check.
            return null;
        }


        /// <summary>
        /// Executes the query like this:
        /// 
        /// let kvps = 
        /// from kvp 
        /// in cache.Values 
        /// where isoption(kvp.Value) && kvp.Value.UnderlyingSymbol.Value = usymbol  
        /// && kvp.Value.OptType.Value = otype && kvp.Value.Expiration.Value = expiration order by kvp.Value.Strike.Value 
        /// select Value
        /// </summary>
        /// <param name="cache">The options cache to search</param>
        /// <param name="usymbol">The symbol of the underlying to filter by</param>
        /// <param name="otype">The option type of the option to find eg put or call</param>
        /// <param name="expiration">The expiration date of the option to find</param>
        public static List<Object> GetStrikes(InstrumentsCache cache, string usymbol, OptionType otype, DateTime expiration)
        {
            // Strikes are boxed to object; duplicates are kept, so two contracts at the same
            // strike give that strike twice.
            IEnumerable<object> kvps = from kvp
                                       in cache
                                       where isoption(kvp.Value) && kvp.Value.UnderlyingSymbol.Value == usymbol && kvp.Value.OptType.Value == otype && kvp.Value.Expiration.Value == expiration
                                       orderby kvp.Value.Strike.Value
                                       select (object)kvp.Value.Strike.Value;
            return kvps.ToList();
        }

        
        /// <summary>
        /// Executes the query like this:
        /// 
        /// let kvps = 
        /// from kvp 
        /// in cache.Values 
        /// where isoption(kvp.Value) 
        /// && kvp.Value.UnderlyingSymbol.Value = usymbol 
        /// && kvp.Value.OptType.Value = otype 
        /// orderby kvp.Value.Expiration.Value 
        /// select Value
        ///
        /// </summary>
        /// <param name="cache">The options cache to search</param>
        /// <param name="usymbol">The symbol of the underlying to filter by</param>
        /// <param name="otype">The option type of the option to find eg put or call</param>
        public static List<object> GetExpirations(InstrumentsCache cache, string usymbol, OptionType otype)
        {
            // Sorted by expiration before boxing so Distinct keeps that order.
            IEnumerable<object> kvps = from kvp
                                       in cache
                                       where isoption(kvp.Value) && kvp.Value.UnderlyingSymbol.Value == usymbol && kvp.Value.OptType.Value == otype
                                       orderby kvp.Value.Expiration.Value
                                       select (object)kvp.Value.Expiration.Value;
            // Distinct on boxed DateTimes compares by value through Equals, so each expiration
            // appears once, in ascending order.
            return kvps.Distinct().ToList();
        }


        /// <summary>
        /// Executes the query like this:
        /// 
        /// let kvps = 
        /// from kvp 
        /// in cache.Values 
        /// where kvp.Value.UnderlyingSymbol.Value = underlier 
        /// && isoption(kvp.Value) 
        /// && iif.Match(kvp.Value) 
        /// orderby kvp.Value.OptType.Value descending orderby kvp.Value.Strike.Value orderby kvp.Value.Expiration.Value 
        /// group kvp.Value by new {kvp.Value.Expiration.Value,  kvp.Value.ContractSize.Value,  kvp.Value.Deliverable.Value,
        ///                         kvp.Value.ExpirStyle.Value,  kvp.Value.ExpirType.Value } into InstrGroup 
        /// select (IEnumerable<Instrument>) InstrGroup
        /// </summary>
        /// <param name="cache">The options cache to search</param>
        /// <param name="underlier">The symbol of the underlying to filter by</param>
        /// <param name="iif">Additional Instrument filters to apply</param>
        public static IEnumerable<IEnumerable<Instrument>> QueryOptionsInExpirationsGroups(InstrumentsCache cache, string underlier, IInstrumentFilter iif)
        {
            // With chained orderby clauses only the last (expiration) defines the final order; the
            // earlier sorts do not act as tie-breakers. Groups come out in first-seen order of
            // their keys, and contracts that share an expiration but differ in size, deliverable
            // or style form separate groups.
            return from kvp
                    in (
                            from kvp in cache
                            where kvp.Value.UnderlyingSymbol.Value == underlier && isoption(kvp.Value) && iif.Match(kvp.Value)
                            orderby kvp.Value.OptType.Value descending
                            orderby kvp.Value.Strike.Value
                            orderby kvp.Value.Expiration.Value
                            select kvp
                       )
                    group kvp.Value by new { Expiration = kvp.Value.Expiration.Value, ContractSize = kvp.Value.ContractSize.Value, Deliverable = kvp.Value.Deliverable.Value, ExpStyle = kvp.Value.ExpirStyle.Value, ExpType = kvp.Value.ExpirType.Value } into InstrGroup
                    select InstrGroup;
        }

   
        /// <summary>
        /// A Linq query that doesn't appear to work in .NET C# but works in Microsoft LINQPad:
        /// 
        /// from kvp
        /// in (
        ///     from kvp 
        ///     in cache.Values 
        ///     where kvp.Value.UnderlyingSymbol.Value = underlier && isoption(kvp.Value) && iif.Match(kvp.Value) 
        ///      orderby kvp.Value.OptType.Value descending 
        ///     select kvp.Value       
        ///    ) group kvp by new {kvp.Value.Expiration.Value, kvp.Value.Strike.Value, kvp.Value.ContractSize.Value, kvp.Value.Deliverable.Value,    
        ///                        kvp.Value.ExpirStyle.Value, kvp.Value.ExpirType.Value} into SubGrp
        /// where SubGrp.Count() == 2 && SubGrp.Select(i => i.OptType.Value).Distinct().Count() == 2 
        /// group SubGrp by new { SubGrp.Key.Value, SubGrp.Key.Value, SubGrp.Key.Value , SubGrp.Key.Value , SubGrp.Key.Value } into PGrp
        /// orderby PGrp.Key.Value 
        /// select PGrp
        /// </summary>
        /// <param name="cache">The options cache to search</param>
        /// <param name="underlier">The symbol of the underlying to filter by</param>
        /// <param name="iif">Additional Instrument filters to apply</param>
        public static IEnumerable<IEnumerable<IEnumerable<Instrument>>> QueryOptionsInExpirationsPutCallGroups(InstrumentsCache cache, string underlier, IInstrumentFilter iif)
        {
            // Each subgroup is one strike within one series; the where keeps only strikes that
            // have exactly two contracts of two different option types, i.e. one put and one call.
            // A strike with three contracts, or two of the same type, is dropped.
            var subgroups = (from kvp
                             in
                                 (from kvp
                                  in cache
                                  where kvp.Value.UnderlyingSymbol.Value == underlier && isoption(kvp.Value) && iif.Match(kvp.Value)
                                  orderby kvp.Value.OptType.Value descending
                                  select kvp
                                 )
                             group kvp.Value by new { Expiration = kvp.Value.Expiration.Value, Strike = kvp.Value.Strike.Value, ContractSize = kvp.Value.ContractSize.Value, Deliverable = kvp.Value.Deliverable.Value, ExpStyle = kvp.Value.ExpirStyle.Value, ExpType = kvp.Value.ExpirType.Value } into SubGrp
                             where SubGrp.Count() == 2 && SubGrp.Select(i => i.OptType.Value).Distinct().Count() == 2
                             orderby SubGrp.Key.Strike
                             select SubGrp);
            // Second grouping collects the put/call strike pairs of one series, keyed without
            // strike, so each outer group is an expiration series of pairs ordered by strike.
            var preGrps = from grp in subgroups
                          group grp by new
                          {
                              // The anonymous type compares all five members, so these must match
                              // the subgroup key names exactly for the regrouping to compile.
                              grp.Key.Expiration,
                              grp.Key.ContractSize,
                              grp.Key.Deliverable,
                              grp.Key.ExpStyle,
                              grp.Key.ExpType,
                          } into pg
                          orderby pg.Key.Expiration
                          select pg;
            
            // Returned deferred; every enumeration re-runs both groupings over the cache.
            return preGrps;
        }

        /// <summary>
        /// Execute the Linq query:
        /// 
        /// from hr in records where hr.HR_Symbol.Value == underlying orderby hr.HR_Barindex.Value select hr
        /// </summary>
        /// <param name="records">The history records to search</param>
        /// <param name="underlying">The symbol of the underlying to filter by</param>
        public static List<HistoryRecord> GetHistoryForUnderlying(IEnumerable<HistoryRecord> records, string underlying)
        {
            // Ordered by bar index so the list reads oldest bar first when indexes increase with
            // time.
            IEnumerable<HistoryRecord> hrs = from hr in records
                                               where hr.HR_Symbol.Value == underlying
                                               orderby hr.HR_Barindex.Value
                                               select hr;
            return hrs.ToList();
        }



        // support funcs etc

        private static bool isoption(Instrument ins)
        {
            // Both Option and NON types count as options throughout these queries.
            return ins.Type.Value == InstrumentType.Option || ins.Type.Value == InstrumentType.NON;
        }

        /// <summary>
        /// Basic interface for Instrument filtering.  Used with Queries for more general Instrument Expiration and Put/Call groupings.
        /// </summary>
        public interface IInstrumentFilter
        {
            /// <summary>
            /// Return true to keep an instrument in the grouping queries.
            /// </summary>
            bool Match(Instrument instr);
        }
    }
}
