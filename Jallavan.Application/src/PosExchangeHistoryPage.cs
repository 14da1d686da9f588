/*
 * One page of exchange receipts, plus a flag telling whether more pages follow.
 */
using System.Collections.Generic;
using Jallavan.Application;

namespace Jallavan.Application;

public sealed record PosExchangeHistoryPage(bool More, IReadOnlyList<PosExchangeReceipt> Receipts);
