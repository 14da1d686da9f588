/*
 * Input records describing a supplier's address and contacts.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// Every part defaults to null, so callers may supply any subset.
/// </summary>
public sealed record SupplierAddressInput(
    string? Country = null,
    string? PostalCode = null,
    string? City = null,
    string? AddressLine = null,
    string? AddressLine2 = null);

/// <summary>
/// Role and Name are required; Email and Phone may be omitted.
/// </summary>
public sealed record SupplierContactInput(
    SupplierContactRole Role,
    string Name,
    string? Email = null,
    string? Phone = null);
