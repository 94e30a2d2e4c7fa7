/*
 * Tests OxManager against the static Platform. Each test rebuilds the platform through Start,
 * creates a manager, then changes platform state and checks that the manager's data set rows,
 * lists and events follow. Tickets go through InitOrder, ValidateUserSettings and SendOrder in
 * that order, and the order sent is read back as the platform's last order. The tests cover
 * start-up loading, building and refusing orders, cancelling and replacing booked orders, order
 * and position rows, and the reset and alias-setting notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AnalyzerInterface;
using OptionsCache;
using OXDoc;
using TradeStation.Domain.OX;
using TradeStation.Domain.OX.Managed;
using Xunit;
using static Tests.OrderTicketTests;

namespace Tests
{
    /// <summary>
    /// The platform stand-in's state is shared by the process, so these tests run one at a time in
    /// this class, each on a platform it fills.
    /// </summary>
    public class OxManagerTests
    {
        /// <summary>
        /// Expiration given to every spread leg and expected on option position rows.
        /// </summary>
        private static readonly DateTime Jan = new DateTime(2027, 1, 15);

        /// <summary>
        /// Accounts ACC1 (alias Main) and ACC2, a route and Day duration per asset type, a long
        /// position of 100 XYZ in ACC1 and a queued order W1 of 5 ABC.
        /// </summary>
        private static OxManager Start(InstrumentsDataSet instruments = null)
        {
            // Clearing first matters because the platform is static. The manager's rows are
            // already filled right after it is constructed, so the platform must be complete
            // before the return line.
            Platform.Clear();
            Platform.AddAccount("ACC1", "Main");
            Platform.AddAccount("ACC2", null);
            // Every route and duration name ends in its asset type, which lets J15 tell which type
            // each manager list comes from.
            foreach (AssetType type in Enum.GetValues(typeof(AssetType)))
            {
                Platform.Routes[type].Value.Add(new SimpleClassProperty<string>("Route", "Smart " + type));
                Platform.Durations[type].Value.Add(new SimpleClassProperty<string>("Duration", "Day " + type));
            }
            Platform.AddPosition("ACC1", "XYZ", 100).PercentChange.Value = 2.5;
            Platform.LastMessage.Value = "Connected";
            // W1 has duration GTC, unlike the Day orders booked in later tests, and J17 relies on
            // this difference.
            Book("W1", "ABC", 2, "GTC");
            return new OxManager(instruments ?? new InstrumentsDataSet());
        }

        /// <summary>
        /// Books an order of 5 in ACC1 straight on the platform, without OxManager. The category
        /// decides whether the manager adds a row for it, as J18 shows.
        /// </summary>
        private static Order Book(string id, string symbol, int category, string duration)
        {
            var order = new Order();
            order.OrderID.Value = id;
            order.BrokerID.Value = "ACC1";
            order.Symbol.Value = symbol;
            order.Quantity.Value = 5;
            order.QuantityLeft.Value = 5;
            order.Duration.Value = duration;
            order.OrderStatus.Value = "Queued";
            order.MarketData.Category.Value = category;
            Platform.Orders.Add(id, order);
            return order;
        }

        private static OrderInfo Stock(string account, Side side, int quantity)
        {
            return new OrderInfo { Account = account, Symbol = "XYZ", BaseSymbol = "XYZ", Side = side, Quantity = quantity,
                                   Instrument = InstrumentType.Stock, Type = "Limit", LimitPrice = 10, Duration = "Day" };
        }

        private static OrderInfo Spread(params OrderInfo.OrderLeg[] legs)
        {
            // Smart MultiLeg matches the route Start adds for the MultiLeg asset type.
            var spread = new OrderInfo { Account = "ACC1", BaseSymbol = "XYZ", Type = "Limit", LimitPrice = -0.5, Duration = "Day", Route = "Smart MultiLeg" };
            foreach (var leg in legs)
            {
                leg.ExpirationDate = Jan;
                spread.Legs.Add(leg);
            }
            return spread;
        }

        private static Order Send(OxManager manager, OrderInfo ticket)
        {
            // Runs the three steps and fails the test with the returned error text if validation
            // or sending fails.
            string error;
            manager.InitOrder(ticket);
            Assert.True(manager.ValidateUserSettings(out error), error);
            Assert.True(manager.SendOrder(out error), error);
            return Platform.Orders.Value.Values.Last();
        }

        private static OXDataSet.OrdersRow Row(OxManager manager, string orderId)
        {
            // Single throws when the id has no row or more than one, so each lookup also checks
            // for duplicates.
            return manager.DataSet.Orders.Single(r => r.OrderID == orderId);
        }

        [Fact]
        public void J15_StartUpLoadsThePlatformState()
        {
            var manager = Start();
            // ACC2 has a null alias, which the concatenation turns into an empty string.
            Assert.Equal(new[] { "ACC1:Main", "ACC2:" }, manager.Accounts.Select(a => a.Account + ":" + a.Alias));
            Assert.Equal(new[] { "Day MultiLeg" }, manager.SpreadDurations);
            Assert.Equal(new[] { "Day Equity" }, manager.EquityDurations);
            Assert.Equal(new[] { "Day Option" }, manager.OptionDurations);
            Assert.Equal(new[] { "Smart MultiLeg" }, manager.SpreadRoutes);
            Assert.Equal(new[] { "Smart Option" }, manager.OptionRoutes);
            // Kept so the later route addition can be checked through this same list.
            var equityRoutes = manager.EquityRoutes;
            Assert.Equal(new[] { "Smart Equity" }, equityRoutes);
            Assert.Same(Platform.Preferences[AssetType.Equity], manager.EquityPreferences);
            Assert.Same(Platform.Preferences[AssetType.Option], manager.OptionPreferences);
            Assert.Equal("Connected", manager.LastMessage.Value);
            Assert.Equal(new[] { "Main", null }, manager.DataSet.Accounts.Select(a => a.AC_Alias));
            Assert.Equal("XYZ", manager.DataSet.RealPositions.Single().RP_Symbol);
            Assert.Equal("ABC", Row(manager, "W1").Symbol);

            Platform.LastMessage.Value = "Order filled";
            Assert.Equal("Order filled", manager.LastMessage.Value);
            // After Reset the manager shows an empty message.
            Platform.LastMessage.Reset();
            Assert.Equal("", manager.LastMessage.Value);
            Platform.Routes[AssetType.Equity].Value.Add(new SimpleClassProperty<string>("Route", "ARCA"));
            // The list fetched before the change shows the new route, so EquityRoutes follows the
            // platform's route list.
            Assert.Equal(new[] { "Smart Equity", "ARCA" }, equityRoutes);

            // An account entry without a value is skipped.
            Platform.Accounts.Value.Add(new SimpleClassProperty<AccountInfo>());
            // A new manager still counts only ACC1 and ACC2.
            Assert.Equal(2, new OxManager(new InstrumentsDataSet()).DataSet.Accounts.Rows.Count);
        }

        [Fact]
        public void J16_BuildAndSendOrders()
        {
            var manager = Start();
            var sent = Send(manager, Stock("ACC1", Side.Sell, 50));
            // Selling 50 of the 100 XYZ held in ACC1 is a Close. With no position in ACC2, a Buy
            // is an Open and a Sell is a SellOpen.
            Assert.Equal(OrderAction.Close, sent.OrderAction.Value);
            var row = Row(manager, sent.OrderID);
            Assert.Equal(new object[] { "XYZ", "Sell", 50, 10.0, "Received", "Main", (int)InstrumentType.Stock },
                         new object[] { row.Symbol, row.Side, row.Quantity, row.LimitPrice, row.Status, row.AccountAlias, row.Category });
            Assert.Equal(OrderAction.Open, Send(manager, Stock("ACC2", Side.Buy, 5)).OrderAction.Value);
            Assert.Equal(OrderAction.SellOpen, Send(manager, Stock("ACC2", Side.Sell, 5)).OrderAction.Value);
            var noLegs = Stock("ACC2", Side.Buy, 3);
            noLegs.Legs = null;
            // With Legs set to null, the quantity still comes from the ticket.
            Assert.Equal(3, Send(manager, noLegs).Quantity.Value);
            // Selling 150 when only 100 are held is refused while the order is built.
            Assert.ThrowsAny<Exception>(() => manager.InitOrder(Stock("ACC1", Side.Sell, 150)));

            string error;
            // An unknown account passes InitOrder but fails validation, and SendOrder fails with
            // an error naming it.
            manager.InitOrder(Stock("ACC9", Side.Buy, 1));
            Assert.False(manager.ValidateUserSettings(out error));
            Assert.False(manager.SendOrder(out error));
            Assert.Contains("ACC9", error);

            // This spread becomes the working order, and the SendOrder call below sends it.
            var ticket = Spread(Leg("XYZ C100", Side.Buy, 1), Leg("XYZ C110", Side.Sell, 2));
            ticket.ShortDescription = "BOT 1 XYZ spread";
            manager.InitOrder(ticket);

            // Refused tickets leave the order built last untouched.
            Assert.Throws<ArgumentException>(() => manager.InitOrder(Stock("", Side.Buy, 1)));
            var five = Spread(Enumerable.Range(0, 5).Select(i => Leg("XYZ C" + i, Side.Buy, 1)).ToArray());
            // Five legs are refused, while two legs are accepted.
            Assert.Throws<ArgumentException>(() => manager.InitOrder(five));
            Assert.True(manager.SendOrder(out error), error);
            var spread = Platform.Orders.Value.Values.Last();
            // The first leg becomes the order's own symbol and quantity, and the second becomes
            // its only entry in Legs.
            Assert.Equal(new[] { "XYZ C100", "XYZ C110" }, new[] { spread.Symbol.Value }.Concat(spread.Legs.Select(l => l.Symbol.Value)));
            Assert.Equal(new[] { 1, 2 }, new[] { spread.Quantity.Value, spread.Legs.Single().Quantity.Value });
            // The sold C110 leg is sent with action Close.
            Assert.Equal(OrderAction.Close, spread.Legs.Single().OrderAction.Value);
            Assert.Equal(-0.5, spread.LimitPrice.Value.Value);
            // The short description becomes the multi-leg order name.
            Assert.Equal(new[] { "Smart MultiLeg", "BOT 1 XYZ spread" }, new[] { spread.Route.Value, spread.MultiLegOrderName.Value });

            // Each order is built on a clean working order, not on the one sent before.
            var single = Send(manager, Stock("ACC2", Side.Buy, 1));
            Assert.False(single.Route.HasValue || single.MultiLegOrderName.HasValue || single.ExpirationDate.HasValue || single.Legs.Any());
            Assert.True(Row(manager, single.OrderID).IsSpreadNameNull());
            Assert.True(Row(manager, single.OrderID).IsExpirationDateNull());
            // A stock-plus-call spread gets no expiration date on the order, and the stock leg's
            // row has none either.
            var covered = Send(manager, Spread(Leg("XYZ", Side.Buy, 100, InstrumentType.Stock), Leg("XYZ C110", Side.Sell, 1)));
            Assert.False(covered.ExpirationDate.HasValue);
            Assert.True(manager.DataSet.Order_Legs.First(l => l.OrderID == covered.OrderID.Value && l.Symbol == "XYZ").IsExpirationDateNull());

            Platform.MarketOpen = false;
            // With the market closed, an order is taken as one for the next session.
            Assert.True(manager.IsOrderForNextSesson());
        }

        [Fact]
        public void J17_WorkWithSentOrders()
        {
            var manager = Start();
            Book("W2", "ABC", 2, "Day");
            Book("W3", "ABC", 2, "Day");
            // W1 is queued with 5 left, so it can be cancelled.
            Assert.True(OxManager.CanCancel(Row(manager, "W1")));

            manager.CancelOrder("W2");
            Assert.Equal("Cancelled", Row(manager, "W2").Status);
            // Cancelling sets the row's status and zeroes its quantity left, after which CanCancel
            // is false.
            Assert.Equal(0, Row(manager, "W2").QuantityLeft);
            Assert.False(OxManager.CanCancel(Row(manager, "W2")));
            Assert.Throws<KeyNotFoundException>(() => manager.CancelOrder("unknown"));

            // With true, only the Day order W3 is cancelled and the GTC order W1 stays queued.
            // With false, as below, W1 is cancelled too.
            manager.CancelAllOrderForSymbol("ABC", true);
            Assert.Equal(new[] { "Queued", "Cancelled", "Cancelled" }, new[] { "W1", "W2", "W3" }.Select(id => Row(manager, id).Status));
            Assert.True(manager.CanReplaceOrder("W1"));
            // A cancelled order cannot be replaced.
            Assert.False(manager.CanReplaceOrder("W3"));
            manager.CancelAllOrderForSymbol("ABC", false);
            Assert.Equal("Cancelled", Row(manager, "W1").Status);

            var w4 = Book("W4", "XYZ", 2, "Day");
            w4.LimitPrice.Value.Value = 10;
            w4.FilledQty.Value = 2;
            // Null arguments keep the current values, so the duration stays Day. A quantity of 20
            // with 2 filled leaves 18.
            manager.ReplaceOrder("W4", null, 20, 11.5, null);
            Assert.Equal(20, Row(manager, "W4").Quantity);
            Assert.Equal(18, Row(manager, "W4").QuantityLeft);
            Assert.Equal(11.5, Row(manager, "W4").LimitPrice);
            Assert.Equal("Day", Row(manager, "W4").Duration);
            Assert.Contains("20 XYZ", manager.GetOrderString("W4"));

            // GetOrderSymbolInfo returns MinMove, BaseCode and Last for the order's symbol. W1's
            // ABC has no entry and the unknown id has no order, so both return false.
            Platform.Symbols["XYZ"] = new SymbolInfo { MinMove = 0.01, BaseCode = 2, Last = 10.25 };
            double minMove = 0, last = 0;
            short baseCode = 0;
            Assert.True(manager.GetOrderSymbolInfo("W4", ref minMove, ref baseCode, ref last));
            Assert.Equal(new[] { 0.01, 2, 10.25 }, new[] { minMove, baseCode, last });
            Assert.False(manager.GetOrderSymbolInfo("W1", ref minMove, ref baseCode, ref last));
            Assert.False(manager.GetOrderSymbolInfo("unknown", ref minMove, ref baseCode, ref last));
            // IsMarketOpen follows Platform.MarketOpen.
            Assert.False(manager.IsMarketOpen("XYZ"));
            Platform.MarketOpen = true;
            Assert.True(manager.IsMarketOpen("XYZ"));
        }

        [Fact]
        public void J18_OrderRowsFollowOrders()
        {
            var manager = Start();
            var spread = Send(manager, Spread(Leg("XYZ C100", Side.Buy, 1), Leg("XYZ C110", Side.Sell, 2)));
            var row = Row(manager, spread.OrderID);
            // A spread's row shows the base symbol with -Spread, an empty side and the order
            // quantity of 1.
            Assert.Equal(new object[] { "XYZ-Spread", "", 1, (int)InstrumentType.Option },
                         new object[] { row.Symbol, row.Side, row.Quantity, row.Category });
            var legs = manager.DataSet.Order_Legs.Where(l => l.OrderID == spread.OrderID.Value).OrderBy(l => l.LegID).ToList();
            // Read in LegID order, the leg rows hold both legs, including the first leg, which the
            // order itself carries.
            Assert.Equal(new[] { "XYZ C100:Buy:1", "XYZ C110:Sell:2" }, legs.Select(l => l.Symbol + ":" + l.Type + ":" + l.Quantity));

            // Legs[0] on the platform order is the C110 leg, so its leg row gets 2. The order's
            // own fill of 1 goes to the C100 leg row and to the order row.
            spread.Legs[0].FilledQuantity.Value = 2;
            spread.FilledQty.Value = 1;
            Assert.Single(manager.DataSet.Orders, r => r.OrderID == spread.OrderID.Value);
            Assert.Equal(new[] { 1, 2 }, legs.Select(l => l.QuantityFilled));
            // Fills update rows in place: there is still one order row and two leg rows, and the
            // symbol keeps its spread form.
            Assert.Equal(2, manager.DataSet.Order_Legs.Rows.Count);
            Assert.Equal(1, row.FillQuantity);
            Assert.Equal("XYZ-Spread", row.Symbol);

            Book("FX", "EUR", 12, "Day");
            Book("NS", "ABC", 0, "Day");
            Book("NC", "ABC", 1, "Day");
            // Orders with categories 12 and 1 get no row, and category 0 is stored as 4.
            Assert.DoesNotContain(manager.DataSet.Orders, r => r.OrderID == "FX" || r.OrderID == "NC");
            Assert.Equal(4, Row(manager, "NS").Category);
        }

        [Fact]
        public void J19_PositionRowsFollowPositions()
        {
            var instruments = new InstrumentsDataSet();
            var manager = Start(instruments);
            var row = manager.DataSet.RealPositions.Single();
            // PercentChange 2.5 is stored as 0.025, and the alias comes from the account.
            Assert.Equal(new object[] { Side.Long, 0.025, "Main", 100 }, new object[] { row.RP_SIDE, row.RP_PercentChange, row.RP_AccountAlias, row.RP_Quantity });

            var position = Platform.Positions.Value.Values.Single();
            position.Quantity.Value = -30;
            // The same row object follows the position: a negative quantity is Short and zero is
            // Flat.
            Assert.Equal(Side.Short, row.RP_SIDE);
            position.Quantity.Value = 0;
            Assert.Equal(Side.Flat, row.RP_SIDE);

            Platform.AddPosition("ACC1", "XYZ C100", 2);
            var optionRow = manager.DataSet.RealPositions.Single(r => r.RP_Symbol == "XYZ C100");
            // Option fields stay null until the instrument is in the data set and
            // MaintainRealPositionsInstrumentsData is called.
            Assert.True(optionRow.IsNull(manager.DataSet.RealPositions.RP_STRIKEColumn));
            instruments.Instruments.Add(OptionsCacheTests.Option("XYZ C100", OptionType.Call, Jan, 100));
            manager.MaintainRealPositionsInstrumentsData();
            Assert.Equal(new object[] { 100.0, Jan, OptionType.Call, "XYZ", (int)InstrumentType.Option },
                         new object[] { optionRow.RP_STRIKE, optionRow.RP_EXPIRATION, optionRow.RP_OTYPE, optionRow.RP_USYMBOL, optionRow.RP_InstrumentType });

            // A closed position's row goes; the others stay as they were.
            Platform.Positions.Remove("ACC1|XYZ C100");
            // Positions are keyed as account|symbol, and the remaining row is the same object as
            // before.
            Assert.Same(row, manager.DataSet.RealPositions.Single());
        }

        [Fact]
        public void J20_PlatformResetAndAliasSetting()
        {
            var manager = Start();
            // The sent spread adds an order row with two leg rows, next to W1's row.
            Send(manager, Spread(Leg("XYZ C100", Side.Buy, 1), Leg("XYZ C110", Side.Sell, 2)));
            var resets = 0;
            manager.OnResetServer += (s, e) => resets++;
            Platform.AddAccount("ACC3", "New");
            // ACC3 is added before the reset, so the reload picks it up. The counts show the
            // reload rebuilds the rows without duplicating orders, legs or the position.
            Platform.RaiseReset();
            Assert.Equal(1, resets);
            Assert.Equal(3, manager.DataSet.Accounts.Rows.Count);
            Assert.Single(manager.DataSet.RealPositions);
            Assert.Equal(2, manager.DataSet.Orders.Rows.Count);
            Assert.Equal(2, manager.DataSet.Order_Legs.Rows.Count);

            var accounts = manager.Accounts;
            var aliasChanges = 0;
            manager.OnAliasSettingChanged += (s, e) => aliasChanges++;
            // One alias change sets ShowAlias on every account row. It also sets it on the account
            // objects, both in the list fetched before and in a new one.
            Platform.RaiseAliasChanged(true);
            Assert.Equal(1, aliasChanges);
            Assert.All(manager.DataSet.Accounts, a => Assert.True(a.AC_ShowAlias));
            Assert.All(accounts, a => Assert.True(a.ShowAlias));
            Assert.All(manager.Accounts, a => Assert.True(a.ShowAlias));
            // Position rows still hold the alias text.
            Assert.Equal("Main", manager.DataSet.RealPositions.Single().RP_AccountAlias);
        }
    }
}
