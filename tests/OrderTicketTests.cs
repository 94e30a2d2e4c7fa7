/*
 * Tests for the order ticket and its legs. They cover change notification routed through a
 * synchronizing object, the text and number forms of a leg's side and option type, and the
 * conversion of a ticket into its closing or opposite form. They also cover live bid, ask, mid and
 * last prices fed by a spread calculator. The quote tests push ticks through
 * MarketDataSpreadCalculator.UpdateQuote and read the prices back from the ticket. The ticket
 * follows these ticks only while its SpreadId matches the calculator's, and not after
 * StopDataUpdate or Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using AnalyzerInterface;
using MarketDataEngine;
using OXDoc;
using Xunit;

namespace Tests
{
    public class OrderTicketTests
    {
        /// <summary>A UI thread that always needs invoking and counts the calls marshalled to it.</summary>
        private class UiThread : ISynchronizeInvoke
        {
            /// <summary>
            /// Counts the calls routed through Invoke. The test compares it with the number of
            /// change events raised.
            /// </summary>
            public int Invoked;
            public bool InvokeRequired { get { return true; } }
            /// <summary>
            /// Runs the delegate at once on the calling thread, so every handler has finished
            /// before the setter returns.
            /// </summary>
            public object Invoke(Delegate method, object[] args) { Invoked++; return method.DynamicInvoke(args); }
            /// <summary>
            /// BeginInvoke and EndInvoke throw, so any asynchronous marshalling would fail the
            /// test.
            /// </summary>
            public IAsyncResult BeginInvoke(Delegate method, object[] args) { throw new NotSupportedException(); }
            public object EndInvoke(IAsyncResult result) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Builds a leg on base symbol XYZ. Legs are options unless another instrument type is
        /// passed.
        /// </summary>
        internal static OrderInfo.OrderLeg Leg(string symbol, Side side, int quantity, InstrumentType instrument = InstrumentType.Option)
        {
            return new OrderInfo.OrderLeg { Symbol = symbol, Side = side, Quantity = quantity, Instrument = instrument, BaseSymbol = "XYZ" };
        }

        [Fact]
        public void J12_TicketRaisesChangesAndDescribesItsLegs()
        {
            var ui = new UiThread();
            var order = new OrderInfo { Synchronize = ui };
            var changed = new List<string>();
            order.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            order.Bid = 1.5;
            // Setting the same bid again raises no second Bid change.
            order.Bid = 1.5;
            order.Name = "Buy 1 XYZ";
            // A name starting with Buy is stored with Open in its place. The name with a leading
            // space below is kept as given.
            Assert.Equal("Open 1 XYZ", order.Name);
            order.Name = " kept as is";
            Assert.Equal(" kept as is", order.Name);
            Assert.True(order.IsSingleLeg);
            order.Legs.Add(Leg("XYZ C100", Side.Buy, 1));
            order.Legs.Add(Leg("XYZ C110", Side.Sell, 2));
            Assert.False(order.IsSingleLeg);
            // Five events in all: one per real change, and one IsSingleLeg change for each added
            // leg. The Invoked count of 5 shows every event went through Invoke.
            Assert.Equal(new[] { "Bid", "Name", "Name", "IsSingleLeg", "IsSingleLeg" }, changed);
            Assert.Equal(5, ui.Invoked);

            var leg = Leg("XYZ P100", Side.Buy, 1);
            var legChanges = new List<string>();
            leg.PropertyChanged += (s, e) => legChanges.Add(e.PropertyName);
            Assert.Equal("Buy", leg.Action);
            // Action is the text form of Side: Short maps to Side.Short, and lower-case cover is
            // accepted and read back as Cover.
            leg.Action = "Short";
            Assert.Equal(Side.Short, leg.Side);
            leg.Action = "cover";
            Assert.Equal("Cover", leg.Action);
            // PutOrCall 1 gives a put and 0 gives a call.
            leg.PutOrCall = 1;
            Assert.Equal(OptionType.Put, leg.OptionType);
            leg.PutOrCall = 0;
            Assert.Equal(OptionType.Call, leg.OptionType);
            Assert.True(leg.IsOption);
            leg.Instrument = InstrumentType.Stock;
            Assert.False(leg.IsOption);
            // Changing Instrument is reported only as an IsOption change.
            Assert.Equal(new[] { "Action", "Action", "PutOrCall", "PutOrCall", "IsOption" }, legChanges);
        }

        [Fact]
        public void J13_SingleSellLegQuotesAreAbsoluteAndSeedTheLimitFromTheBidOnce()
        {
            // Spread 7 has a single leg with ratio -1.
            var calculator = new MarketDataSpreadCalculator(7, new Dictionary<string, int> { { "XYZ C100", -1 } });
            var order = new OrderInfo { DataCalculator = calculator, DelayInitLimitPrice = true };
            order.Legs.Add(Leg("XYZ C100", Side.Sell, 1));
            order.SpreadId = 7;
            // A tick for a symbol outside the spread is ignored.
            calculator.UpdateQuote("OTHER", 9, 9, 9);
            calculator.UpdateQuote("XYZ C100", 1.0, 1.2, 1.1);
            // With ratio -1 the weighted prices would be negative, but the single sell leg shows
            // them as positive values.
            Assert.Equal(new[] { 1.0, 1.2, 1.1, 1.1 }, new[] { order.Bid, order.Ask, order.Mid, order.Last });
            Assert.Equal(1.0, order.LimitPrice);
            calculator.UpdateQuote("XYZ C100", 0.8, 1.0, 0.9);
            Assert.Equal(0.8, order.Bid);
            // With DelayInitLimitPrice the limit is taken from the first bid only, so the later
            // bid of 0.8 leaves it at 1.0.
            Assert.Equal(1.0, order.LimitPrice);

            order.StopDataUpdate();
            calculator.UpdateQuote("XYZ C100", 2, 3, 2.5);
            // StopDataUpdate sets the four prices to zero and ignores later ticks.
            Assert.Equal(new[] { 0.0, 0, 0, 0 }, new[] { order.Bid, order.Ask, order.Mid, order.Last });

            // A ticket with no legs yet takes its limit from the ask.
            calculator = new MarketDataSpreadCalculator(7, new Dictionary<string, int> { { "XYZ C100", -1 } });
            var empty = new OrderInfo { DataCalculator = calculator, DelayInitLimitPrice = true };
            empty.SpreadId = 7;
            calculator.UpdateQuote("XYZ C100", 1.0, 1.2, 1.1);
            Assert.Equal(1.2, empty.LimitPrice);
        }

        [Fact]
        public void J13_SpreadQuotesKeepTheirSignAndTicksOfAnotherSpreadAreIgnored()
        {
            var legs = new Dictionary<string, int> { { "XYZ C100", 1 }, { "XYZ C110", -2 } };
            var calculator = new MarketDataSpreadCalculator(3, legs);
            var order = new OrderInfo { DataCalculator = calculator, DelayInitLimitPrice = true, UseMidPrice = true };
            order.Legs.Add(Leg("XYZ C100", Side.Buy, 1));
            order.Legs.Add(Leg("XYZ C110", Side.Sell, 2));
            // SpreadId 4 differs from the calculator's 3. These ticks therefore leave the ticket
            // at zero, though 1 × 5.0 − 2 × 2.0 would give a bid of 1.0.
            order.SpreadId = 4;
            calculator.UpdateQuote("XYZ C100", 5.0, 5.2, 5.1);
            calculator.UpdateQuote("XYZ C110", 2.0, 2.2, 2.1);
            Assert.Equal(0.0, order.Bid);

            order.SpreadId = 3;
            calculator.UpdateQuote("XYZ C110", 2.5, 2.7, 2.6);
            // Each price is the ratio-weighted sum of the same argument across legs. Bid is 5.0 −
            // 2 × 2.5 = 0.0, ask is 5.2 − 2 × 2.7 = −0.2, and mid and last are 5.1 − 2 × 2.6 =
            // −0.1. With UseMidPrice the limit is −0.1 as well.
            Assert.Equal(0.0, order.Bid);
            Assert.Equal(-0.2, order.Ask, 6);
            Assert.Equal(-0.1, order.Mid, 6);
            Assert.Equal(-0.1, order.Last, 6);
            Assert.Equal(-0.1, order.LimitPrice, 6);

            // Every quantity halves with the same factor: the unit spread is the same.
            var halves = new List<DataTickEventArgs>();
            var doubled = new MarketDataSpreadCalculator(3, new Dictionary<string, int> { { "XYZ C100", 2 }, { "XYZ C110", -4 } });
            doubled.AddField("Ask");
            // The ask is 2 × 5.2 − 4 × 2.7 = −0.4 before halving. The first event raised already
            // holds both legs' quotes, so none came from the lone C100 tick.
            doubled.SpreadTick += halves.Add;
            doubled.UpdateQuote("XYZ C100", 5.0, 5.2, 5.1);
            doubled.UpdateQuote("XYZ C110", 2.5, 2.7, 2.6);
            // Only the third value changes, so the Ask field in the second event is not marked
            // dirty.
            doubled.UpdateQuote("XYZ C110", 2.5, 2.7, 2.7);
            Assert.Equal(-0.2, (double)halves[0].Values[0].Value, 6);
            Assert.False(halves[1].Values[0].Dirty);

            order.Dispose();
            // After Dispose the ticket ignores ticks: 1 − 2 × 1 would give −1, yet the ask stays
            // −0.2.
            calculator.UpdateQuote("XYZ C110", 1, 1, 1);
            Assert.Equal(-0.2, order.Ask, 6);
        }

        [Fact]
        public void J14_ClosingAndOppositeTickets()
        {
            var spread = new OrderInfo { Name = "Open Spread XYZ", ShortDescription = "BTO 1 XYZ", LimitPrice = 1.25, StopPrice = -0.5 };
            spread.Legs.Add(Leg("XYZ C100", Side.Buy, 1));
            spread.Legs.Add(Leg("XYZ C110", Side.Short, 2));
            // MakeOpposite does not mark this two-leg ticket as closing.
            spread.MakeOpposite();
            Assert.False(spread.IsClosing);
            spread.MakeClosing();
            // MakeClosing turns Buy into Sell and Short into Cover, and negates both the limit and
            // stop prices. It also replaces Open with Close in the name and BTO with STC in the
            // short description.
            Assert.True(spread.IsClosing);
            Assert.Equal(new[] { Side.Sell, Side.Cover }, new[] { ((OrderInfo.OrderLeg)spread.Legs[0]).Side, ((OrderInfo.OrderLeg)spread.Legs[1]).Side });
            Assert.Equal(-1.25, spread.LimitPrice);
            Assert.Equal(0.5, spread.StopPrice);
            Assert.Equal("Close Spread XYZ", spread.Name);
            Assert.Equal("STC 1 XYZ", spread.ShortDescription);

            var stock = new OrderInfo { Name = "Open Buy XYZ", ShortDescription = "BTO 100 XYZ", LimitPrice = 10 };
            stock.Legs.Add(Leg("XYZ", Side.Buy, 100, InstrumentType.Stock));
            // On a single stock leg MakeOpposite turns Buy into Cover and BTO into BTC, and keeps
            // the limit price at 10.
            stock.MakeOpposite();
            Assert.Equal(Side.Cover, ((OrderInfo.OrderLeg)stock.Legs[0]).Side);
            Assert.Equal("Close Buy XYZ", stock.Name);
            Assert.Equal("BTC 100 XYZ", stock.ShortDescription);
            Assert.Equal(10, stock.LimitPrice);

            var option = new OrderInfo { Name = "Open Buy XYZ C100" };
            option.Legs.Add(Leg("XYZ C100", Side.Buy, 1));
            // A single option leg stays Buy and is not marked closing.
            option.MakeOpposite();
            Assert.False(option.IsClosing);
            Assert.Equal(Side.Buy, ((OrderInfo.OrderLeg)option.Legs[0]).Side);

            var unnamed = new OrderInfo();
            unnamed.Legs.Add(Leg("XYZ", Side.Buy, 100, InstrumentType.Stock));
            // A null name stays null, while the leg still becomes Sell.
            unnamed.MakeClosing();
            Assert.Null(unnamed.Name);
            Assert.Equal(Side.Sell, ((OrderInfo.OrderLeg)unnamed.Legs[0]).Side);
        }
    }
}
