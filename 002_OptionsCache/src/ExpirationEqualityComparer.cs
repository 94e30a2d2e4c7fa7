using System;
using System.Collections.Generic;
using AnalyzerInterface;

namespace OptionsCache
{
    /// <summary>
    /// Instruments with the same expiration are equal regardless of strike or type, so Distinct
    /// keeps one per expiration.
    /// </summary>
    public class ExpirationEqualityComparer : IEqualityComparer<Instrument>
    {
        public bool Equals(Instrument x, Instrument y)
        {
            // Check whether the compared objects reference the same data.
            if (Object.ReferenceEquals(x, y)) return true;
            
            // Check whether any of the compared objects is null.
            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                return false;
            
            //Check whether the Expirations' properties are equal.
            return x.Expiration.Value == y.Expiration.Value;
        }
        
        /// <summary>
        /// Null hashes to 0, consistent with Equals treating two nulls as equal.
        /// </summary>
        public int GetHashCode(Instrument r)
        {
            // Check whether the object is null.
            if (Object.ReferenceEquals(r, null)) return 0;

            // Get hash code for the Expiration field.
            return r.Expiration.Value.GetHashCode();
        }
    }
}
