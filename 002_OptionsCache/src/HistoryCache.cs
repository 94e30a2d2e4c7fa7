/*
 * Keeps price history records for many underlyings in one list, taking a lock on the instance for
 * each operation. Readers filter by symbol, and GetHistory also orders by bar index and returns
 * only closing prices. The whole list can be saved to and restored from an XML file.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;

namespace OptionsCache
{
    [Serializable()]
    public class HistoryCache : List<HistoryRecord>
    {
        public List<double> GetHistory(string underlying) {
            // Records stored with bar indexes 3, 1, 2 come back as closes in the order 1, 2, 3,
            // whatever order they were added in.
            lock (this) return this.Where(hr => hr.HR_Symbol.Value == underlying)
                                   .OrderBy(hr => hr.HR_Barindex.Value)
                                   .Select(hr => hr.HR_Close.Value)
                                   .ToList();
        }

        public List<HistoryRecord> GetHistoryRecords(string underlying) {
            lock (this) return this.Where(hr => hr.HR_Symbol.Value == underlying)
                                   .ToList();
        }

        /// <summary>
        /// Because this method is declared with new, the lock only applies when the method is
        /// called through a HistoryCache reference.
        /// </summary>
        public new void Add(HistoryRecord record)
        {
            lock (this) base.Add(record);
        }

        public new void Clear() {
            lock (this) base.Clear(); 
        }

        public new void Remove(HistoryRecord record)
        {
            lock (this) base.Remove(record);
        }

        public void RemoveHistory(string underlying) {
            lock (this) RemoveAll(hr => hr.HR_Symbol.Value == underlying);
        }

        public void SaveXml(string file)
        {            
            lock (this) XmlSerializationHelper.Save(this, file);
        }

        public void RestoreXml(string file)
        {
            HistoryCache cache = XmlSerializationHelper.Load<HistoryCache>(file);

            // The cache is refilled one record at a time, with each Add taking the lock on its
            // own.
            Clear();
            foreach (HistoryRecord r in cache)
                Add(r);
        }
    }
}
