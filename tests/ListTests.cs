/*
 * Tests for the instrument comparers and for a keyed binding list whose columns can change. The
 * XYZ options from the shared Chain fixture are run through each equality comparer with Distinct
 * and through each sort comparer. A shuffled set of calls checks that the strike-and-type comparer
 * returns exactly 1 or -1 and sorts correctly. A BindingTypedList is driven through column and
 * record changes while its ListChanged events are recorded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using AnalyzerInterface;
using DevExpress.UserSkins;
using OptionsCache;
using Xunit;
using static Tests.OptionsCacheTests;

namespace Tests
{
    public class ComparerAndListTests
    {
        [Fact]
        public void J9_ComparersWithDistinctAndSort()
        {
            // Seven XYZ options come back, with strikes 90, 90, 100, 100, 100, 110 and 110 as the
            // sort checks show. The Distinct counts below say they span two expirations, three
            // strikes, both option types, four expiration-strike pairs and six strike-type pairs.
            var options = Chain().Values.Where(i => i.Type.Value == InstrumentType.Option && i.UnderlyingSymbol.Value == "XYZ").ToList();
            Assert.Equal(2, options.Distinct(new ExpirationEqualityComparer()).Count());
            Assert.Equal(3, options.Distinct(new StrikeEqualityComparer()).Count());
            Assert.Equal(2, options.Distinct(new TypeEqualityComparer()).Count());
            Assert.Equal(4, options.Distinct(new ExpirationStrikeEqualityComparer()).Count());
            Assert.Equal(6, options.Distinct(new StrikeTypeEqualityComparer()).Count());
            Assert.True(new ExpirationStrikeTypeEqualityComparer().Equals(options[0], options[0]));
            Assert.False(new ExpirationStrikeTypeEqualityComparer().Equals(options[0], null));

            options.Sort(new StrikeComparer());
            Assert.Equal(new[] { 90.0, 90, 100, 100, 100, 110, 110 }, options.Select(i => i.Strike.Value));
            // Strikes stay ascending, and within strike 90 the call sorts before the put.
            options.Sort(new StrikeTypeComparer());
            Assert.Equal(new[] { 90.0, 90, 100, 100, 100, 110, 110 }, options.Select(i => i.Strike.Value));
            Assert.Equal(OptionType.Call, options[0].OptType.Value);
            Assert.Equal(OptionType.Put, options[1].OptType.Value);
        }

        [Fact]
        public void StrikeTypeComparer_IsConsistentForSort()
        {
            // 37 and 40 share no factor, so (i * 37) % 40 gives every strike from 0 to 39 once, in
            // scrambled order: calls[0] has strike 0 and calls[1] has strike 37.
            var calls = Enumerable.Range(0, 40).Select(i => Option("C" + i, OptionType.Call, Jan, (i * 37) % 40)).ToList();
            var comparer = new StrikeTypeComparer();
            // The comparer must return exactly 1 and -1 here, not just any positive or negative
            // number.
            Assert.Equal(1, comparer.Compare(calls[1], calls[0]));
            Assert.Equal(-1, comparer.Compare(calls[0], calls[1]));
            calls.Sort(comparer);
            Assert.Equal(Enumerable.Range(0, 40).Select(i => (double)i), calls.Select(i => i.Strike.Value));
        }

        /// <summary>
        /// Empty record type, so NewRecord&lt;Row&gt; has a concrete class to create.
        /// </summary>
        public class Row : BindingTypedList.BindingTypedRecord { }

        [Fact]
        public void J10_BindingTypedListWithDynamicColumns()
        {
            var list = new BindingTypedList();
            var changes = new List<ListChangedType>();
            list.ListChanged += (s, e) => changes.Add(e.ListChangedType);
            list.AddColumn("Bid");
            var first = list.NewRecord<Row>(1);
            first["Bid"].ValueAsObject = 1.5;
            list.Add(first);
            var second = list.NewRecord<Row>(2);
            list.Insert(0, second);
            // A second record with key 1 is refused, so keys must be unique in the list.
            Assert.Throws<ArgumentException>(() => list.Add(list.NewRecord<Row>(1)));

            list.AddColumn("Ask");
            // A column added later also gives the records already in the list the new field.
            Assert.True(first.HasField("Ask"));
            Assert.Equal(new[] { "Bid", "Ask" }, list.Columns);
            PropertyDescriptorCollection properties = ((ITypedList)list).GetItemProperties(new PropertyDescriptor[0]);
            Assert.Equal(1.5, properties["Bid"].GetValue(first));
            Assert.True(properties["Bid"].IsReadOnly);

            list.RemoveColumn("Bid");
            Assert.False(first.HasField("Bid"));
            Assert.False(list.ContainsColumn("Bid"));
            Assert.Contains(ListChangedType.PropertyDescriptorAdded, changes);
            Assert.Contains(ListChangedType.PropertyDescriptorDeleted, changes);

            // Find looks a record up by the key given to NewRecord, and Insert(0, ...) put the
            // second record first.
            Assert.Same(first, list.Find(1));
            Assert.Same(second, list[0]);
            list.Remove(1);
            // Removing by a key that is not present does not throw.
            list.Remove(99);
            Assert.Null(list.Find(1));
            Assert.True(list.Remove(second));
            Assert.Empty(list);
        }

        [Fact]
        public void J11_SkinNames()
        {
            Assert.Equal(new[] { "MySkin_Dark Side1", "myskin_dark side1." }, new SkinProject1().SkinInfo1);
        }
    }
}
