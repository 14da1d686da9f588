/*
 * Contract for submitting receipt text under an attempt Guid, reporting one of three submission
 * outcomes.
 */
namespace Jallavan.M2;

internal interface ITesterReceiptPrinter
{
    Task<ReceiptSubmission> Submit(Guid attempt, string text);
}

internal enum ReceiptSubmission { Submitted, Unavailable, Unknown }
