/*
 * Inventory contract for the point of sale: asynchronous stock adjustments and goods receiving,
 * each cancellable and each returning its own result type.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Pos.Desktop.Runtime;

public interface IPosInventoryGateway
{
    Task<PosInventoryAdjustmentResult> AdjustAsync(PosInventoryAdjustment request, CancellationToken ct = default);
    Task<PosReceivingResult> ReceiveAsync(PosReceiving request, CancellationToken ct = default);
}
