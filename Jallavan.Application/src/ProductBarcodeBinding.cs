using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// One caller-asserted owner for a product barcode.
/// </summary>
/// <param name="Searchable">Whether the barcode can be searched; true by default.</param>
public sealed record ProductBarcodeBinding(
	string Value, string Role, decimal Multiplier, bool Searchable = true);
