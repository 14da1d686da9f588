using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// The receipt with its raw lookup token; IsReplay is set when an earlier call already created it.
/// </summary>
public sealed record ReceiptCreationResult(Receipt Receipt, string LookupToken, bool IsReplay);
