/*
 * Treats two instruments as equal only when both expiration and strike match, reusing the
 * single-field comparers.
 */
using System;
using System.Collections.Generic;
using AnalyzerInterface;

namespace OptionsCache
{
    public class ExpirationStrikeEqualityComparer : IEqualityComparer<Instrument>
    {
        private ExpirationEqualityComparer ec = new ExpirationEqualityComparer();
        private StrikeEqualityComparer sc = new StrikeEqualityComparer();
        
        public bool Equals(Instrument x, Instrument y)
        {
            return ec.Equals(x, y) && sc.Equals(x, y);
               
        }
        
        public int GetHashCode(Instrument r)
        {
            // XORing both hashes keeps instruments that match on both fields hashing alike; a null
            // instrument yields 0.
            return ec.GetHashCode(r) ^ sc.GetHashCode(r) ;
        }
    }
}
