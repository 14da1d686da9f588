/*
 * Picks the single winning observation for one product field from a set of candidates, after
 * dropping compatibility sentinels.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jallavan.Application
{
    public static class GlobalConsensusResolver
    {
        public static Jallavan.Domain.GlobalProductObservation Resolve(
            IEnumerable<Jallavan.Domain.GlobalProductObservation> observations)
        {
            Jallavan.Domain.GlobalProductObservation[] values = observations
                .Where(x => !x.IsCompatibilitySentinel)
                .ToArray();

            // Throws when the input is empty or holds only sentinels.
            if (values.Length == 0) throw new ArgumentException("No observations.");

            var field = values[0].Field;
            if (values.Any(x => x.Field != field))
                throw new ArgumentException("Consensus is field-specific.");

            // Highest support count wins, then verification, then confidence; remaining ties fall
            // to the ordinal-smallest value, then the smallest id, so input order does not sway
            // the pick.
            return values
                .OrderByDescending(x => x.SupportCount)
                .ThenByDescending(x => x.Verification)
                .ThenByDescending(x => x.Confidence)
                .ThenBy(x => x.Value, StringComparer.Ordinal)
                .ThenBy(x => x.Id)
                .First();
        }
    }
}
