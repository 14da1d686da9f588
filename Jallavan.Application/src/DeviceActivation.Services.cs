/*
 * Declares two asynchronous contracts. The first issues device activation codes from a command.
 * The second gives separate preview, begin and complete steps for activation, and reads binding
 * history and the bootstrap identity for a device scope.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public interface IDeviceActivationAdministration
{
    Task<IssuedDeviceActivationCode> IssueAsync(IssueDeviceActivationCodeCommand command, CancellationToken cancellationToken = default);
}

public interface IDeviceActivationService
{
    Task<DeviceActivationPreviewResult> PreviewAsync(PreviewDeviceActivationCommand command, CancellationToken cancellationToken = default);
    /// <summary>
    /// BeginAsync returns a challenge result, which is a different type from the final result that
    /// CompleteAsync returns.
    /// </summary>
    Task<DeviceActivationChallengeResult> BeginAsync(BeginDeviceActivationCommand command, CancellationToken cancellationToken = default);
    Task<DeviceActivationResult> CompleteAsync(CompleteDeviceActivationCommand command, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DeviceBindingHistoryItem>> HistoryAsync(DeviceScope scope, CancellationToken cancellationToken = default);
    Task<DeviceBootstrapIdentity> IdentityAsync(DeviceScope scope, CancellationToken cancellationToken = default);
}
