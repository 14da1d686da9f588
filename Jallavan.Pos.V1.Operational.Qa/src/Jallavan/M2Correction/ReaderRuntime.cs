/*
 * Records for a reader's tenant, store, terminal, device and operator identity, and for versioned
 * payload rows.
 */
using System.Security.Cryptography;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.M2Correction;

public sealed record ReaderScope(
    Guid TenantId,
    Guid StoreId,
    Guid TerminalId,
    Guid DeviceId,
    Guid OperatorId,
    string Environment = "TESTER");

public sealed record Row(string Kind, Guid Id, long Version, string Payload);
