using System;
using System.Collections.Generic;
using AnalyzerInterface;

namespace OptionsCache
{
    /// <summary>
    /// Strikes compare with exact double equality, so values that differ only by rounding are
    /// distinct.
    /// </summary>
    public class StrikeEqualityComparer : IEqualityComparer<Instrument>
    {
        public bool Equals(Instrument x, Instrument y)
        {
            // Check whether the compared objects reference the same data.
            if (Object.ReferenceEquals(x, y)) return true;
            
            // Check whether any of the compared objects is null.
            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null)) return false;
            
            //Check whether the Strikes' properties are equal.
            return x.Strike.Value == y.Strike.Value;
        }
        
        /// <summary>
        /// Equal doubles give equal hashes, matching Equals.
        /// </summary>
        public int GetHashCode(Instrument r)
        {
            // Check whether the object is null.
            if (Object.ReferenceEquals(r, null)) return 0;

            // Get hash code for the Strike field.
            return r.Strike.Value.GetHashCode();
        }
    }
}
