/*
 * Immutable records carry the inputs for creating or updating a supplier: shared master fields,
 * the acting party's reference and role, a reason and an operation identifier, with updates also
 * naming the supplier and an expected version.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// Only LegalName must be given; every other field defaults to null when omitted.
/// </summary>
public sealed record SupplierMasterInput(
    string LegalName,
    string? DisplayName = null,
    SupplierAddressInput? Address = null,
    string? TaxIdentifier = null,
    string? RegistrationIdentifier = null,
    string? Email = null,
    string? Phone = null,
    string? Website = null,
    string? AccountReference = null,
    string? Note = null,
    IReadOnlyList<SupplierContactInput>? Contacts = null);

public sealed record SupplierActor(
    string Reference,
    PlatformRole Role);

public sealed record CreateSupplierCommand(
    Guid TenantId,
    SupplierMasterInput Master,
    SupplierActor Actor,
    string Reason,
    Guid OperationId);

public sealed record UpdateSupplierCommand(
    Guid TenantId,
    Guid SupplierId,
    long ExpectedVersion,
    SupplierMasterInput Master,
    SupplierActor Actor,
    string Reason,
    Guid OperationId);
