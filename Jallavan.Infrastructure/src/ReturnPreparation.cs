/*
 * Holds, as one immutable value, everything prepared for a return or exchange: identifiers,
 * reason, actor, currency, prepared lines, credit and new-sale amounts, computed balance,
 * rounding, final due and approval flags.
 */
using Jallavan.Domain;
namespace Jallavan.Infrastructure;
/// <summary>
/// Record equality compares Lines by reference, not element by element, so two preparations with
/// equal but separate line lists are unequal.
/// </summary>
public sealed record ReturnPreparation(Guid TenantId,Guid StoreId,Guid TerminalId,Guid? OriginalSaleId,Guid? OriginalReceiptId,Guid? ExchangeCartId,ReturnTransactionType Type,ReturnReasonCode Reason,string Note,string Actor,PlatformRole ActorRole,string Currency,long? ExpectedCartVersion,IReadOnlyList<PreparedReturnLine> Lines,decimal ReturnMerchandiseCredit,decimal ReturnDrsCredit,decimal NewMerchandise,decimal NewDrs,decimal CalculatedBalance,decimal RoundingAdjustment,decimal FinalDue,PaymentMethod? PaymentMethod,decimal? ApprovedUnitValue,bool DrsApproved);
