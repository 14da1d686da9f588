/*
 * Immutable result that pairs a print job with a Replayed flag.
 */
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// Record equality compares both Job and Replayed.
/// </summary>
public sealed record PrintFinishResult(PrintJob Job, bool Replayed);
