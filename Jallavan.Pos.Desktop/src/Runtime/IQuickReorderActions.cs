/*
 * Reorder actions that mark a product handled with its recommended quantity or exclude it, each
 * reporting success as a bool, plus the quick drawer kinds.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using Jallavan.Application;
using Jallavan.Pos.Desktop;

namespace Jallavan.Pos.Desktop.Runtime;

public interface IQuickReorderActions
{
    Task<bool> MarkHandledAsync(Guid productId, decimal recommendedQuantity, CancellationToken cancellationToken = default);
    Task<bool> ExcludeAsync(Guid productId, CancellationToken cancellationToken = default);
}

public enum QuickDrawerKind { None, Webshop, Reorder, SalesHistory }
