/*
 * Provisions a new tenant with its first store, terminal and activated device, plus an evidence
 * row that makes the request idempotent by operation id, and then copies the global product
 * catalogue into that tenant. ProvisionAsync validates and fingerprints the command, then does all
 * identity work in one transaction under a database-wide advisory lock. A repeated operation id
 * returns the stored identifiers, but only if its fingerprint matches. The catalogue copy runs
 * only after that commit, in separate batch transactions, so a replay resumes an unfinished copy.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class EfPlatformIdentityProvisioningService(TenantDbContextFactory factory, IClock clock, IPlatformIdentityProvisioningFailureInjector? failureInjector = null) : IPlatformIdentityProvisioningService
{
    private TenantDbContextFactory _factory = factory;
    private IClock _clock = clock;
    private IPlatformIdentityProvisioningFailureInjector? _failureInjector = failureInjector;
    /// <summary>
    /// Global products copied per tenant transaction in ProvisionGlobalCatalogueAsync; 1200 globals
    /// take three batches of 500, 500 and 200.
    /// </summary>
    private const int CatalogueBatchSize = 500;
    /// <summary>
    /// Provenance stamped on every barcode created by the catalogue copy.
    /// </summary>
    private const string GlobalBootstrapProvenance = "GLOBAL_MASTER_BOOTSTRAP";
    public async Task<PlatformIdentityProvisioningResult> ProvisionAsync(PlatformIdentityProvisioningCommand command, CancellationToken cancellationToken = default)
    {
        Validate(command);
        string fingerprint = Fingerprint(command);
        await using FoundationDbContext db = _factory.CreatePlatformIdentityProvisioningContext();
        await using var transaction = await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, cancellationToken);
        // The lock is transaction-scoped, so it is released at commit or rollback. It serializes
        // every provisioning call, making the replay and uniqueness checks below race-free.
        await db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock(hashtextextended('jallavan-platform-identity-provisioning', 0))", cancellationToken);
        PlatformIdentityProvisioning? replay = await db.PlatformIdentityProvisionings.IgnoreQueryFilters().AsNoTracking().SingleOrDefaultAsync(x => x.OperationId == command.OperationId, cancellationToken);
        if (replay is not null)
        {
            // Compares the stored fingerprint with this request's. The same operation id with any
            // changed field is rejected rather than treated as a replay.
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(replay.RequestFingerprint), Encoding.ASCII.GetBytes(fingerprint)))
            {
                throw new PlatformIdentityProvisioningException("PROVISIONING_OPERATION_CONTEXT_MISMATCH");
            }
            string fingerprintValue = await db.Devices.IgnoreQueryFilters().AsNoTracking().Where(x => x.Id == replay.DeviceId && x.TenantId == replay.TenantId).Select(x => x.KeyFingerprint).SingleAsync(cancellationToken);
            // Committing releases the advisory lock before the long catalogue copy, which opens
            // its own contexts.
            await transaction.CommitAsync(cancellationToken);
            // The copy is rerun on replay because an earlier call may have committed identity and
            // then failed during the catalogue copy. Rows already mirrored are kept, so only
            // missing ones are added.
            var replayCatalogue = await ProvisionGlobalCatalogueAsync(replay.TenantId, cancellationToken);
            return Result(replay, fingerprintValue, true, replayCatalogue);
        }
        // Uses the same normalization as Fingerprint and the stored evidence, so " ab-1 " and
        // "AB-1" count as one reference.
        string normalizedReference = command.TenantReference.Trim().ToUpperInvariant();
        if (await db.PlatformIdentityProvisionings.IgnoreQueryFilters().AnyAsync(x => x.TenantReference == normalizedReference, cancellationToken))
        {
            throw new PlatformIdentityProvisioningException("TENANT_REFERENCE_ALREADY_PROVISIONED");
        }
        string legalName = command.TenantLegalName.Trim();
        string displayName = command.TenantDisplayName.Trim();
        // Compares names case-insensitively and matches on either name, so a new tenant sharing
        // only its display name with an existing one is still rejected.
        if (await db.Tenants.IgnoreQueryFilters().AnyAsync(x => x.LegalName.ToLower() == legalName.ToLower() || x.DisplayName.ToLower() == displayName.ToLower(), cancellationToken))
        {
            throw new PlatformIdentityProvisioningException("EQUIVALENT_TENANT_IDENTITY_EXISTS");
        }
        Tenant tenant = new(legalName, displayName, command.Country.Trim().ToUpperInvariant(), command.Currency.Trim().ToUpperInvariant());
        Store store = new(tenant, command.StoreName.Trim(), command.StoreTimezone.Trim(), command.StoreAddress.Trim());
        Terminal terminal = new(tenant, store, command.TerminalCode.Trim(), command.TerminalName.Trim());
        Device device = new(tenant, terminal);
        // Both the activation and the evidence read _clock.UtcNow separately, so the two
        // timestamps may differ slightly.
        device.Activate(command.DevicePublicKeySpki.Trim(), command.DeviceKeyAlgorithm.Trim(), _clock.UtcNow);
        PlatformIdentityProvisioning evidence = new(tenant, store, terminal, device, normalizedReference, command.OperationId, command.Actor.Type, command.Actor.Reference, command.Reason, fingerprint, _clock.UtcNow);
        db.AddRange(tenant, store, terminal, device, evidence);
        await db.SaveChangesAsync(cancellationToken);
        if (_failureInjector is not null)
        {
            // A failure raised here leaves the saved rows uncommitted, and disposing the
            // transaction rolls them back. Nothing is persisted and the operation id stays free
            // for a retry.
            await _failureInjector.HitAsync(PlatformIdentityProvisioningFailurePoint.AFTER_SAVE_BEFORE_COMMIT, cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
        CatalogueProvisioningResult catalogue = await ProvisionGlobalCatalogueAsync(tenant.Id, cancellationToken);
        return Result(evidence, device.KeyFingerprint, false, catalogue);
    }

    /// <summary>
    /// Prefixes each field with its UTF-8 byte count before hashing, so field boundaries cannot
    /// shift: "ab"+"c" gives "2:ab1:c" while "a"+"bc" gives "1:a2:bc". The operation id is not
    /// hashed. The result is 64 lowercase hex characters.
    /// </summary>
    public static string Fingerprint(PlatformIdentityProvisioningCommand command)
    {
        string normalized = string.Concat(new[] { command.TenantReference.Trim().ToUpperInvariant(), command.TenantLegalName.Trim(), command.TenantDisplayName.Trim(), command.Country.Trim().ToUpperInvariant(), command.Currency.Trim().ToUpperInvariant(), command.StoreName.Trim(), command.StoreTimezone.Trim(), command.StoreAddress.Trim(), command.TerminalCode.Trim(), command.TerminalName.Trim(), command.DevicePublicKeySpki.Trim(), command.DeviceKeyAlgorithm.Trim(), command.Actor.Reference.Trim(), command.Actor.Type.ToString(), command.Reason.Trim() }.Select(x => $"{Encoding.UTF8.GetByteCount(x)}:{x}"));
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }
    private static void Validate(PlatformIdentityProvisioningCommand command)
    {
        if (command.OperationId == Guid.Empty) throw new ArgumentException("Operation ID is required.");
        // Only PLATFORM_ADMIN actors pass. Any other type stops here before any database access.
        if (command.Actor.Type != PlatformAdministrativeActorType.PLATFORM_ADMIN) throw new UnauthorizedAccessException("PLATFORM_ADMIN_REQUIRED");
        Guard.Text(command.Actor.Reference, 256);
        Guard.Text(command.Reason, 1000);
        // The reference is checked after trimming and upper-casing, so lowercase input passes and
        // is stored upper-cased.
        if (Guard.Text(command.TenantReference, 32).Trim().ToUpperInvariant().Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_')) throw new ArgumentException("Tenant reference may contain only A-Z, 0-9, '-' and '_'.");
        Guard.Text(command.TenantLegalName, 200);
        Guard.Text(command.TenantDisplayName, 200);
        Guard.Text(command.StoreName, 200);
        Guard.Text(command.StoreTimezone, 100);
        // The address is only length-checked, not passed through Guard.Text.
        if (command.StoreAddress.Length > 500) throw new ArgumentException("Store address is too long.");
        Guard.Text(command.TerminalCode, 64);
        Guard.Text(command.TerminalName, 200);
        Guard.Text(command.DevicePublicKeySpki, 4096);
        // Exact ordinal match with no trimming, so surrounding whitespace makes the algorithm
        // unsupported.
        if (command.DeviceKeyAlgorithm != "ECDSA_P256_SHA256") throw new ArgumentException("Unsupported public key algorithm.");
    }
    /// <summary>
    /// Identifiers and reference come from the evidence row, for both fresh and replayed calls.
    /// Catalogue counts come from the copy run in this call.
    /// </summary>
    private static PlatformIdentityProvisioningResult Result(PlatformIdentityProvisioning x, string fingerprint, bool replayed, CatalogueProvisioningResult catalogue) => new(x.TenantId, x.StoreId, x.TerminalId, x.DeviceId, x.TenantReference, fingerprint, replayed, catalogue.GlobalProducts, catalogue.TenantProducts, catalogue.TenantBarcodes, catalogue.BarcodeConflicts);

    /// <summary>
    /// Copies the global master catalogue into the tenant, CatalogueBatchSize global products per
    /// transaction. A global product already mirrored is kept as it is; a new one is created
    /// deactivated with zero prices, so the copy never makes a product sellable on its own. A
    /// global barcode whose value an active local barcode of another product holds is counted as a
    /// conflict and not copied. A replay therefore converges on the same rows.
    /// </summary>
    private async Task<CatalogueProvisioningResult> ProvisionGlobalCatalogueAsync(Guid tenantId, CancellationToken cancellationToken)
    {
        int globals = 0, products = 0, barcodes = 0, conflicts = 0;
        while (true)
        {
            // Each batch gets a fresh tenant-scoped context and transaction, so a failure loses
            // only the current batch.
            await using var db = _factory.Create(tenantId);
            await using var transaction = await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, cancellationToken);
            // Pages by offset over globals ordered by Id. The offset counts only batches already
            // committed.
            var batch = await db.GlobalProducts.AsNoTracking().OrderBy(x => x.Id).Skip(globals).Take(CatalogueBatchSize).ToListAsync(cancellationToken);
            // An empty page ends the loop. With no global products at all, every count stays zero.
            if (batch.Count == 0) { await transaction.CommitAsync(cancellationToken); break; }
            // The tenant is reloaded per batch because each context is new.
            var tenant = await db.Tenants.SingleAsync(x => x.Id == tenantId, cancellationToken);
            var ids = batch.Select(x => x.Id).ToArray();
            // ToDictionaryAsync throws on duplicate keys, so this needs at most one local product
            // per global product id.
            var mirrored = await db.Products.Where(x => x.GlobalProductId != null && ids.Contains(x.GlobalProductId.Value)).ToDictionaryAsync(x => x.GlobalProductId!.Value, cancellationToken);
            var globalBarcodes = await db.GlobalBarcodes.AsNoTracking().Where(x => ids.Contains(x.GlobalProductId) && x.Status == RecordStatus.ACTIVE).OrderBy(x => x.Id).ToListAsync(cancellationToken);
            var values = globalBarcodes.Select(x => x.Value).Distinct().ToArray();
            // Keyed by value, so it likewise needs at most one active local barcode per value.
            var held = await db.Barcodes.Where(x => values.Contains(x.Value) && x.Status == RecordStatus.ACTIVE).ToDictionaryAsync(x => x.Value, cancellationToken);
            foreach (var global in batch)
            {
                // When a mirror already exists, its fields are left unchanged and only missing
                // barcodes are considered.
                if (!mirrored.TryGetValue(global.Id, out var local))
                {
                    local = new TenantProduct(tenant, global.CanonicalName, global.Amount, global.Unit, 0, 0, 0, null, null, global.Id, DrsState.OFF, null, false, global.Brand, global.Manufacturer);
                    local.Deactivate(); db.Add(local); db.Add(new TenantGlobalProductMetadata(tenantId, local.Id, global, _clock.UtcNow));
                    products++;
                }
                foreach (var code in globalBarcodes.Where(x => x.GlobalProductId == global.Id))
                {
                    // A value already held by this same product is skipped silently. Only a holder
                    // that is another product counts as a conflict.
                    if (held.TryGetValue(code.Value, out var existing)) { if (existing.ProductId != local.Id) conflicts++; continue; }
                    var barcode = new ProductBarcode(tenant, local, code.Value, code.Type, code.Multiplier, GlobalBootstrapProvenance);
                    // Recording the new barcode in held stops a second global barcode with the
                    // same value in this batch from creating a duplicate.
                    db.Add(barcode); held[code.Value] = barcode; barcodes++;
                }
            }
            await db.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            // Advanced only after commit, so the final count equals all global products processed.
            // products and barcodes count only rows newly created in this call.
            globals += batch.Count;
        }
        return new CatalogueProvisioningResult(globals, products, barcodes, conflicts);
    }
    private sealed record CatalogueProvisioningResult(int GlobalProducts, int TenantProducts, int TenantBarcodes, int BarcodeConflicts);
}
