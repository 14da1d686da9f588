/*
 * Declares two immutable positional records: one pairs a sale with its remediation operation and
 * result text, the other reports a consistency flag with two counts.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record SaleAbandonmentResult(Guid SaleId, Guid RemediationOperationId, string Result);
public sealed record SaleRemediationReadiness(bool Consistent, int Incomplete, int Abandoned);
