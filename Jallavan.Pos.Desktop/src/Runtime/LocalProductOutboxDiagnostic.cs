/*
 * Immutable positional record bundling an operation's identifiers, state text, retry count and
 * timestamps, with value-based equality across all eight members.
 */
using System;

namespace Jallavan.Pos.Desktop.Runtime;


public sealed record LocalProductOutboxDiagnostic(
    Guid OperationId,
    string Kind,
    Guid ProductId,
    string State,
    int RetryCount,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? NextAttemptUtc,
    string LastSafeError);
