using System;
using System.Collections.Generic;
using System.Linq;

namespace MarketDataEngine
{
    /// <summary>
    /// One published field of a spread tick.
    /// </summary>
    public class FieldValue
    {
        public string Field { get; set; }
        public object Value { get; set; }
        public bool Dirty { get; set; }
    }

    public class DataTickEventArgs : EventArgs
    {
        public DataTickEventArgs(object tag, IList<FieldValue> values)
        {
            Tag = tag;
            Values = values;
        }

        /// <summary>
        /// The tag the calculator was made with, e.g. the spread id of an order ticket.
        /// </summary>
        public object Tag { get; private set; }
        public IList<FieldValue> Values { get; private set; }
    }

    public delegate void SpreadTickHandler(DataTickEventArgs e);

    public static class Spread
    {
        /// <summary>
        /// The greatest common factor of two quantities, signs ignored.
        /// </summary>
        public static int GcfHelper(int a, int b)
        {
            a = Math.Abs(a);
            b = Math.Abs(b);
            while (b != 0)
            {
                int r = a % b;
                a = b;
                b = r;
            }
            return a;
        }
    }

    /// <summary>
    /// Prices one unit of a spread from its legs' quotes: each field is the sum over legs of the
    /// leg's signed quantity, divided by the greatest common factor of all quantities, times the
    /// leg's field; Mid is (Bid + Ask) / 2. A tick is published once every leg has a quote.
    /// </summary>
    public class MarketDataSpreadCalculator
    {
        private readonly object _tag;
        private readonly Dictionary<string, int> _units = new Dictionary<string, int>();
        private readonly Dictionary<string, double[]> _quotes = new Dictionary<string, double[]>();
        private readonly List<string> _fields = new List<string>();
        private readonly Dictionary<string, double> _published = new Dictionary<string, double>();
        private bool _stopped;

        public event SpreadTickHandler SpreadTick;

        /// <param name="tag">Given back as the Tag of every tick.</param>
        /// <param name="legs">Each leg's symbol and signed quantity: + buy, - sell.</param>
        public MarketDataSpreadCalculator(object tag, IDictionary<string, int> legs)
        {
            _tag = tag;
            int gcf = legs.Values.Aggregate(0, Spread.GcfHelper);
            foreach (var leg in legs)
                _units.Add(leg.Key, leg.Value / gcf);
        }

        /// <summary>
        /// Registers a field to publish: Bid, Ask, Mid or Last.
        /// </summary>
        public void AddField(string name)
        {
            lock (_fields)
            {
                if (!_fields.Contains(name)) _fields.Add(name);
            }
        }

        /// <summary>
        /// Takes one leg's quote from the feed and publishes the spread when every leg has one.
        /// </summary>
        public void UpdateQuote(string symbol, double bid, double ask, double last)
        {
            DataTickEventArgs args;
            lock (_fields)
            {
                if (_stopped || !_units.ContainsKey(symbol)) return;
                _quotes[symbol] = new[] { bid, ask, last };
                if (_quotes.Count < _units.Count) return;

                var spread = new Dictionary<string, double>();
                spread["Bid"] = _units.Sum(u => u.Value * _quotes[u.Key][0]);
                spread["Ask"] = _units.Sum(u => u.Value * _quotes[u.Key][1]);
                spread["Last"] = _units.Sum(u => u.Value * _quotes[u.Key][2]);
                spread["Mid"] = (spread["Bid"] + spread["Ask"]) / 2;

                var values = new List<FieldValue>();
                foreach (var field in _fields.Where(spread.ContainsKey))
                {
                    double old;
                    bool dirty = !_published.TryGetValue(field, out old) || old != spread[field];
                    _published[field] = spread[field];
                    values.Add(new FieldValue { Field = field, Value = spread[field], Dirty = dirty });
                }
                args = new DataTickEventArgs(_tag, values);
            }
            var handler = SpreadTick;
            if (handler != null) handler(args);
        }

        /// <summary>
        /// Ends publishing: no tick follows.
        /// </summary>
        public void Stop()
        {
            lock (_fields) _stopped = true;
        }
    }
}
