using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// One store's non-fiscal receipt identity.
/// </summary>
public sealed record PosReceiptSettings(
	long Version, string StoreName, string LegalName, string Address,
	string TaxNumber, string Contact, string Footer);

/// <summary>A whole-identity receipt save tagged with its operation id.</summary>
public sealed record PosReceiptSettingsSave(PosReceiptSettings Settings, Guid OperationId);
