/*
 * Pairs a looked-up receipt with the sale it belongs to.
 */
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed record ReceiptLookupResult(Receipt Receipt, Sale Sale);
