/*
 * Carries one receipt's resolved commercial authority as an immutable record, and supplies an
 * IProjectionAuthority that refuses every resolution.
 */
using Jallavan.M1Qa;using Jallavan.M2Correction;
namespace Jallavan.M4;
public sealed record ProjectionAuthorityBundle(Guid TenantId,Guid StoreId,string ReceiptId,EvidenceSource Source,DateTimeOffset ObservedAt,DateTimeOffset ExpiresAt,string RawDigest,long Revision,string LegacySource,string LegacyInstance,Jallavan.M1Qa.Input[] Inputs);
/// <summary>
/// Resolve ignores its arguments and always throws MappingRefusal, so callers get a refusal instead
/// of a bundle.
/// </summary>
public sealed class MissingProjectionAuthority:IProjectionAuthority{public ProjectionAuthorityBundle Resolve(ReaderScope s,string d,DateTimeOffset n){throw new MappingRefusal("UNKNOWN","COMMERCIAL_AUTHORITY_NOT_CONFIGURED");}}
