using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// Zwrot z paragonu — polecenie przygotowania zwrotu na podstawie danych paragonu
/// i wybranych pozycji, z opcjonalnym koszykiem wymiany.
/// </summary>
public sealed record PrepareReceiptReturnCommand(
	Guid TenantId,
	Guid StoreId,
	Guid TerminalId,
	string ReceiptPayload,
	IReadOnlyList<ReturnSelection> Selections,
	Guid? ExchangeCartId,
	PaymentMethod? PaymentMethod,
	ReturnReasonCode Reason,
	string Actor,
	PlatformRole ActorRole,
	string? Note = null);

/// <summary>
/// Zwrot bez paragonu — produkt, zatwierdzone wartości jednostkowe
/// i zatwierdzający, opcjonalnie z kodem kreskowym.
/// </summary>
public sealed record PrepareNoReceiptReturnCommand(
	Guid TenantId,
	Guid StoreId,
	Guid TerminalId,
	Guid ProductId,
	decimal Quantity,
	decimal ApprovedReturnUnitValueBrutto,
	decimal ApprovedDrsUnitValue,
	Guid? ExchangeCartId,
	PaymentMethod? PaymentMethod,
	ReturnReasonCode Reason,
	RecognitionActor Approver,
	string? Barcode = null,
	string? Note = null);

/// <summary>Decyzja odbioru zwrotu do magazynu — ilość do ponownej sprzedaży i niesprzedawalna.</summary>
public sealed record ReturnDispositionDecision(
	Guid? SaleLineId,
	decimal ResellableQuantity,
	decimal NonSellableQuantity,
	string Actor,
	string? Evidence = null,
	Guid? ProductId = null);
