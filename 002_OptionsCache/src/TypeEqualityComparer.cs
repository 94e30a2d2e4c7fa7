using System;
using System.Collections.Generic;
using AnalyzerInterface;

namespace OptionsCache
{
    /// <summary>
    /// Puts and calls split into two classes; all instruments of one type are equal.
    /// </summary>
    public class TypeEqualityComparer : IEqualityComparer<Instrument>
    {
        public bool Equals(Instrument x, Instrument y)
        {
            // Check whether the compared objects reference the same data.
            if (Object.ReferenceEquals(x, y)) return true;
            
            // Check whether any of the compared objects is null.
            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                return false;
            
            //Check whether the option types' properties are equal.
            return x.OptType.Value == y.OptType.Value;
        }
        
        /// <summary>
        /// Hash of the option type value; null instrument hashes to 0.
        /// </summary>
        public int GetHashCode(Instrument r)
        {
            // Check whether the object is null.
            if (Object.ReferenceEquals(r, null)) return 0;

            // Get hash code for the OptType field.
            return r.OptType.Value.GetHashCode();
        }
    }
}
