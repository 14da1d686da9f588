/*
 * Declares central sync conflict resolution and the device-facing sync service. Pull and
 * acknowledge use a cursor string, bootstrap uses a page token, and both paged calls accept a
 * nullable page size. Push sends a command, and diagnostics reports the state for a device scope.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public interface ICentralSyncConflictService
{
    Task<CentralSyncConflict> ResolveAsync(ResolveCentralConflictCommand command, CancellationToken cancellationToken = default);
}

public interface ICentralSyncService
{
    Task<SyncPullPage> PullAsync(DeviceScope scope, string cursor, int? pageSize, CancellationToken ct = default);
    Task<BootstrapPage> BootstrapAsync(DeviceScope scope, string pageToken, int? pageSize, CancellationToken ct = default);
    Task<SyncPushResult> PushAsync(DeviceScope scope, SyncPushCommand command, CancellationToken ct = default);
    Task AcknowledgeAsync(DeviceScope scope, string cursor, CancellationToken ct = default);
    Task<SyncDiagnostics> DiagnosticsAsync(DeviceScope scope, CancellationToken ct = default);
}
