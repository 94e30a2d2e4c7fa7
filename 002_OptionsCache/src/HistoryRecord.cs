/*
 * One history bar: symbol, close price and bar index, each held in a Synchronized field.
 */
using System;

namespace OptionsCache
{
    public class HistoryRecord
    {
        public Synchronized<string> HR_Symbol = new Synchronized<string>();
        public Synchronized<Double> HR_Close = new Synchronized<Double>();
        public Synchronized<Int32> HR_Barindex = new Synchronized<Int32>();
    }
}
