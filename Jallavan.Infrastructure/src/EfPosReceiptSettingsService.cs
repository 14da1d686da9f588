/*
 * Reads and saves a store's receipt header and footer settings for POS devices, returning both as
 * the PosReceiptSettings projection. A save fingerprints the store and the submitted settings,
 * then checks for an earlier mutation with the same operation id. If there is none, it locks the
 * configuration row, compares versions and applies the update. It then writes a mutation record
 * and a RECEIPT_SETTINGS change entry before commit.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfPosReceiptSettingsService(FoundationDbContext db)
{
    /// <summary>
    /// When FooterText is null, the projection substitutes a fixed default footer, so callers never
    /// get a null footer.
    /// </summary>
    public static PosReceiptSettings Project(ReceiptStoreConfiguration value) => new(value.Version, value.StoreDisplayName, value.LegalBusinessName, value.Address, value.TaxNumber, value.Contact, value.FooterText ?? "Nyitvatartás\nH-P 07:00-19:00\nSzo 07:00-16:00  Vas 09:00-15:00");
    public async Task<PosReceiptSettings> ReadAsync(Guid tenant, Guid store, CancellationToken ct) => Project(await db.ReceiptStoreConfigurations.AsNoTracking().SingleAsync(x => x.TenantId == tenant && x.StoreId == store, ct));
    public async Task<PosReceiptSettings> SaveAsync(DeviceScope scope, PosReceiptSettingsSave request, DateTimeOffset at, CancellationToken ct)
    {
        if (request.OperationId == Guid.Empty) throw new ArgumentException("RECEIPT_SETTINGS_INVALID");
        var value = request.Settings;
        // The fingerprint is the lowercase hex SHA-256 of the JSON holding the store id and the
        // submitted settings. A resend with identical settings hashes the same, while any changed
        // field gives a different hash.
        var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { store = scope.StoreId, value }))).ToLowerInvariant();
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var existing = await db.CentralSyncMutations.SingleOrDefaultAsync(x => x.TenantId == scope.TenantId && x.DeviceId == scope.DeviceId && x.OperationId == request.OperationId, ct);
        // A replay returns the settings as stored now, which can differ from the original result
        // if later saves happened.
        if (existing is not null) { if (existing.MutationKind != "POS_RECEIPT_SETTINGS" || existing.RequestFingerprint != fingerprint) throw new InvalidOperationException("OPERATION_ID_REUSED"); return await ReadAsync(scope.TenantId, scope.StoreId, ct); }
        var config = await db.ReceiptStoreConfigurations.FromSqlInterpolated($"SELECT * FROM jallavan.receipt_store_configurations WHERE tenant_id={scope.TenantId} AND store_id={scope.StoreId} FOR UPDATE").SingleAsync(ct);
        if (config.Version != value.Version) throw new DbUpdateConcurrencyException("Receipt settings version conflict.");
        // StoreCode, Locale and CompanyRegistration are copied from the existing row, so this
        // request cannot change them. The submitted text fields are trimmed before storing.
        config.Update(config.StoreCode, value.LegalName.Trim(), value.StoreName.Trim(), value.Address.Trim(), value.TaxNumber.Trim(), config.Locale, config.CompanyRegistration, value.Contact);
        config.SetFooter(value.Footer);
        await db.SaveChangesAsync(ct);
        db.Add(new CentralSyncMutation(scope.TenantId, scope.DeviceId, request.OperationId, "POS_RECEIPT_SETTINGS", fingerprint, SyncMutationOutcome.APPLIED, null, null, at, scope.StoreId, scope.TerminalId));
        // The change payload holds only the store id, not the settings values.
        db.Add(new CentralSyncChange(scope.TenantId, "RECEIPT_SETTINGS", config.Id, config.Version, System.Text.Json.JsonSerializer.Serialize(new { storeId = scope.StoreId }), at, request.OperationId, scope.StoreId, scope.TerminalId, scope.DeviceId));
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return Project(config);
    }
}
