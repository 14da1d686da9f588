/*
 * Carries a catalogue import request: a content stream with its file name, the tenant and
 * representative store names, the operator's identity and PIN, and an operation id.
 */
using System.Text.Json;
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record ImportJalnoVexTesterCatalogCommand(Stream Content, string ContentFileName, Guid TenantId, string TenantName, string RepresentativeStoreName, Guid OperatorGlobalId, string OperatorLogin, string OperatorDisplayName, string OperatorPin, Guid OperationId);
