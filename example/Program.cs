/*
 * Builds an instruments cache of six XYZ options, a call and a put at strikes 95, 100 and 105 for
 * one expiration, and prints what several Queries calls return from it. It then registers account
 * SIM1 and makes an OxManager over the cache. It assembles a two-leg call order, initializes,
 * validates and sends it, and prints the manager's Orders and Order_Legs tables. The manager is
 * disposed last.
 */
using System;
using System.Data;
using System.Linq;
using AnalyzerInterface;
using DevExpress.UserSkins;
using OptionsCache;
using OXDoc;
using TradeStation.Domain.OX.Managed;

namespace Example
{
    /// <summary>
    /// Does a caller's part: fills an instruments cache with a small option chain and queries it,
    /// then sends a call spread through the order manager over the platform stand-in.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var expiration = new DateTime(2027, 1, 15);
            var cache = new InstrumentsCache();
            foreach (var strike in new[] { 95.0, 100.0, 105.0 })
            {
                foreach (var type in new[] { OptionType.Call, OptionType.Put })
                {
                    // The symbol joins the type letter and the strike as formatted by
                    // string.Format, so a call at 95.0 gives "XYZ C95" and a put at 100.0 gives
                    // "XYZ P100".
                    var option = new Instrument(string.Format("XYZ {0}{1}", type == OptionType.Call ? "C" : "P", strike));
                    option.Type.Value = InstrumentType.Option;
                    option.UnderlyingSymbol.Value = "XYZ";
                    option.OptType.Value = type;
                    option.Expiration.Value = expiration;
                    option.Strike.Value = strike;
                    option.ExpirType.Value = ExpiryType.Monthly;
                    cache.Add(option);
                }
            }

            Console.WriteLine("Options of XYZ: " + string.Join(", ", Queries.OptionSymbolsForUnderlying(cache, "XYZ")));
            Console.WriteLine("Call strikes: " + string.Join(", ", Queries.GetStrikes(cache, "XYZ", OptionType.Call, expiration)));
            var put = Queries.FindOption(cache, "XYZ", OptionType.Put, expiration, 100);
            Console.WriteLine("Put at 100: " + put.Symbol);
            foreach (var series in Queries.QueryOptionsInExpirationsPutCallGroups(cache, "XYZ", new OptionTypeFilter(false, false, false)))
                Console.WriteLine("Put/call pairs expiring {0:d}: {1}", series.First().First().Expiration.Value, series.Count());
            Console.WriteLine("Chart type: " + Enums.GetDescription(ChartTypeId.PnL));
            Console.WriteLine("Skins: " + string.Join(", ", new SkinProject1().SkinInfo1));

            Platform.AddAccount("SIM1", "Practice");
            var manager = new OxManager(new InstrumentsDataSet { Instruments = cache });
            var spread = new OrderInfo { Account = "SIM1", BaseSymbol = "XYZ", Type = "Limit", LimitPrice = 1.8, Duration = "Day", ShortDescription = "BTO XYZ call spread" };
            foreach (var strike in new[] { 95.0, 105.0 })
            {
                var call = Queries.FindOption(cache, "XYZ", OptionType.Call, expiration, strike);
                // Side depends on strike: the 95 call is bought and the 105 call sold, each with
                // quantity 1, making a two-leg call spread under one order.
                spread.Legs.Add(new OrderInfo.OrderLeg { Symbol = call.Symbol.Value, BaseSymbol = "XYZ", Instrument = InstrumentType.Option, Quantity = 1,
                                                         Side = strike < 100 ? Side.Buy : Side.Sell, ExpirationDate = expiration, StrikePrice = strike });
            }
            string error;
            manager.InitOrder(spread);
            // The || short-circuits: SendOrder runs only after ValidateUserSettings returns true,
            // and error holds the message of whichever call failed.
            if (!manager.ValidateUserSettings(out error) || !manager.SendOrder(out error))
                Console.WriteLine("Order refused: " + error);
            // The tables print whether or not the order was refused.
            Print(manager.DataSet.Orders);
            Print(manager.DataSet.Order_Legs);
            manager.Dispose();
        }

        private static void Print(DataTable table)
        {
            Console.WriteLine(table.TableName + ":");
            // Each row becomes one line listing only its non-DBNull columns as name=value, e.g. "
            // LegID=0, Symbol=XYZ C95" for a leg with only those set.
            foreach (DataRow row in table.Rows)
                Console.WriteLine("  " + string.Join(", ", table.Columns.Cast<DataColumn>().Where(c => !row.IsNull(c)).Select(c => c.ColumnName + "=" + row[c])));
        }
    }
}
