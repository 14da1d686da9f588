/*
 * Declares the application's ports: a clock, object storage keyed by string, a document
 * recognition provider, and services for identity provisioning, store presentation, product
 * search, operator authentication, the purchasing workspace, operator administration, and tester
 * catalogue and commerce provisioning. Every asynchronous member here has a cancellation token
 * that defaults to default.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public interface IClock
{
    /// <summary>
    /// Exposes the current time as a DateTimeOffset property, so an implementation supplies the
    /// time rather than callers reading the system clock.
    /// </summary>
    DateTimeOffset UtcNow { get; }
}

public interface IObjectStorage
{
    Task PutAsync(string key, Stream content, string mimeType, CancellationToken cancellationToken = default);
    Task<Stream> OpenReadAsync(string key, CancellationToken cancellationToken = default);
    /// <summary>
    /// HeadAsync returns a nullable StoredObjectInfo, so callers must handle a null result.
    /// </summary>
    Task<StoredObjectInfo?> HeadAsync(string key, CancellationToken cancellationToken = default);
    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
}

public interface IDocumentRecognitionProvider
{
    /// <summary>
    /// Provider id and version strings sit next to the recognition call, which returns a canonical
    /// result.
    /// </summary>
    string ProviderId { get; }
    string ProviderVersion { get; }
    Task<CanonicalRecognitionResult> RecognizeAsync(RecognitionRequest request, CancellationToken cancellationToken = default);
}

public interface IPlatformIdentityProvisioningService
{
    Task<PlatformIdentityProvisioningResult> ProvisionAsync(PlatformIdentityProvisioningCommand command, CancellationToken cancellationToken = default);
}

public interface IStorePresentationService
{
    /// <summary>
    /// Reading the presentation takes a management actor, while saving takes a command that carries
    /// the expected revision.
    /// </summary>
    Task<StorePresentationSnapshot> GetAsync(Guid tenantId, Guid storeId, ManagementActor actor, CancellationToken cancellationToken = default);
    Task<StorePresentationSnapshot> SaveAsync(SaveStorePresentationCommand command, CancellationToken cancellationToken = default);
}

public interface IProductSearchService
{
    Task<IReadOnlyList<ProductSearchItem>> SearchAsync(ProductSearchRequest request, CancellationToken cancellationToken = default);
}

public interface IOperatorAuthentication
{
    /// <summary>
    /// LoginAsync takes a device scope and a request. The other three calls take the device scope
    /// plus a token string, and RequireAsync also names a capability.
    /// </summary>
    Task<OperatorLoginResult> LoginAsync(DeviceScope device, OperatorLoginRequest request, CancellationToken ct = default);
    Task<AuthenticatedOperator> RequireAsync(DeviceScope device, string token, string capability, CancellationToken ct = default);
    Task<AuthenticatedOperator> CurrentAsync(DeviceScope device, string token, CancellationToken ct = default);
    Task LogoutAsync(DeviceScope device, string token, CancellationToken ct = default);
}

public interface IPurchasingWorkspaceOperations
{
    /// <summary>
    /// Opening, scanning, committing and cancelling each take an operation id. Scan, commit and
    /// cancel also take a draft of the type that OpenDirectReceivingAsync returns.
    /// </summary>
    Task<PurchasingReceivingDraft> OpenDirectReceivingAsync(PurchasingSessionContext context, Guid supplierId, Guid operationId, CancellationToken cancellationToken = default);
    Task<PurchasingScanResult> ScanAsync(PurchasingSessionContext context, PurchasingReceivingDraft draft, string barcode, Guid operationId, CancellationToken cancellationToken = default);
    Task<PurchasingFinalizationAvailability> GetFinalizationAvailabilityAsync(PurchasingSessionContext context, CancellationToken cancellationToken = default);
    Task<PurchasingCommitResult> CommitAsync(PurchasingSessionContext context, PurchasingReceivingDraft draft, Guid operationId, CancellationToken cancellationToken = default);
    Task CancelAsync(PurchasingSessionContext context, PurchasingReceivingDraft draft, Guid operationId, CancellationToken cancellationToken = default);
}

public interface IOperatorAdministration
{
    /// <summary>
    /// Provisioning a tester returns its Guid, and disabling a tester returns no value.
    /// </summary>
    Task<Guid> ProvisionTesterAsync(OperatorProvisionCommand command, CancellationToken ct = default);
    Task DisableTesterAsync(OperatorDisableCommand command, CancellationToken ct = default);
}

public interface ITesterCatalogProvisioningService
{
    Task<TesterCatalogProvisioningResult> ProvisionAsync(ProvisionTesterCatalogCommand command, CancellationToken ct = default);
}

public interface ITesterCommerceProvisioningService
{
    Task<TesterCommerceProvisioningResult> ProvisionAsync(ProvisionTesterCommerceCommand command, CancellationToken ct = default);
}
