/*
 * Contract resolving a projection authority bundle from a reader scope and raw digest, with the
 * current time passed in by the caller.
 */
using Jallavan.M2Correction;

namespace Jallavan.M4;

public interface IProjectionAuthority
{
    ProjectionAuthorityBundle Resolve(ReaderScope scope, string rawDigest, DateTimeOffset now);
}
