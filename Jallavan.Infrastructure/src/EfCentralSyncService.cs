/*
 * Serves per-tenant central synchronisation for offline devices. Devices pull pages of the change
 * log by sequence cursor, download a paged catalogue snapshot, push mutations, acknowledge cursors
 * and read a caught-up status. Every public entry point opens a tenant context through the factory
 * and checks the device scope before it reads or writes. A push runs through a retry loop into one
 * serializable attempt, which deduplicates by device and operation id using a SHA-256 fingerprint,
 * then ingests either a stocktake count or an offline cash sale. An ingested push writes a
 * published change, a mutation record and a checkpoint update, and returns a cursor at the new
 * change's sequence; a conflict is stored as a mutation so that a replay answers the same way.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Jallavan.Infrastructure;


public sealed partial class EfCentralSyncService(
    ITenantDbContextFactory factory,
    IClock clock,
    IReceiptLookupTokenProtector? receiptTokenProtector = null,
    IReceiptLookupTokenGenerator? receiptTokenGenerator = null,
    IOfflineCentralIngestionFailureInjector? failures = null,
    Microsoft.Extensions.Configuration.IConfiguration? invoiceConfiguration = null) : ICentralSyncService
    {
        private readonly ITenantDbContextFactory factory = factory;
        private readonly IClock clock = clock;
        /// <summary>
        /// May be null; the cash-sale ingestion then builds a protector from the environment on
        /// each call.
        /// </summary>
        private readonly IReceiptLookupTokenProtector? receiptTokenProtector = receiptTokenProtector;
        /// <summary>
        /// Falls back to the secure generator, so receipt tokens are always available even when
        /// none is injected.
        /// </summary>
        private readonly IReceiptLookupTokenGenerator receiptTokenGenerator =
            receiptTokenGenerator ?? new SecureReceiptLookupTokenGenerator();
        /// <summary>
        /// Optional hook, hit only once per push, after all ingestion saves and before the
        /// transaction commits.
        /// </summary>
        private readonly IOfflineCentralIngestionFailureInjector? failures = failures;
        /// <summary>
        /// When null, any sale that needs a live invoice fails in ValidateTransferIngestion,
        /// because a null lookup never equals "LIVE".
        /// </summary>
        private readonly Microsoft.Extensions.Configuration.IConfiguration? invoiceConfiguration =
            invoiceConfiguration;

        /// <summary>
        /// Returns changes strictly after the cursor, in ascending sequence order. One extra row is
        /// fetched so that "has more" is known without a count query. For example, with size 100
        /// and 101 rows found, the 101st is dropped, has is true, and the next cursor is the 100th
        /// row's sequence.
        /// </summary>
        public async Task<SyncPullPage> PullAsync(DeviceScope scope, string? cursor, int? pageSize, CancellationToken ct = default)
        {
            // The cursor is decoded before the scope check, so a malformed cursor fails before any
            // database access.
            var after = DecodeCursor(cursor); var size = Jallavan.Application.CentralSyncProtocol.PageSize(pageSize); await using var db = factory.Create(scope.TenantId);
            await ValidateScope(db, scope, ct);
            var retention = await db.CentralSyncRetentionStates.AsNoTracking()
                .SingleOrDefaultAsync(ct);
            // Only a supplied cursor is checked against retention. A device behind the earliest
            // retained sequence must resync: with an earliest sequence of 500 and a cursor at 120,
            // the exception carries a cursor for 500.
            if (cursor is not null && retention is not null &&
                after < retention.EarliestAvailableSequence)
            {
                throw new SyncResyncRequiredException(
                    EncodeCursor(retention.EarliestAvailableSequence));
            }
            var rows = await db.CentralSyncChanges.AsNoTracking().Where(x => x.Sequence > after).OrderBy(x => x.Sequence).Take(size + 1).ToListAsync(ct);
            // Removing index size drops exactly the probe row, leaving at most size rows.
            var has = rows.Count > size; if (has) rows.RemoveAt(size);
            // An empty page re-encodes the incoming position, so the device keeps the same cursor
            // instead of jumping ahead.
            var next = rows.Count == 0 ? EncodeCursor(after) : EncodeCursor(rows[^1].Sequence);
            // Dependency ids are parsed leniently, so a malformed stored list yields an empty list
            // rather than failing the whole page.
            return new SyncPullPage(rows.Select(x => new SyncChangeEnvelope(x.Sequence, x.RecordKind, x.EntityId, x.EntityVersion, x.OperationId, x.PayloadJson, x.ServerCommittedAt, x.OriginStoreId, x.OriginTerminalId, x.OriginDeviceId, x.BusinessOccurredAtUtc, ParseDependencies(x.DependencyOperationIdsJson), x.ContractVersion)).ToList(), next, has, clock.UtcNow,
                false,
                retention is null ? null : EncodeCursor(retention.EarliestAvailableSequence));
        }
        /// <summary>
        /// Rebuilds the whole snapshot in memory on every call, then sorts it and slices out one
        /// page by offset. Pages therefore stay consistent only while the underlying data is
        /// unchanged between calls. For example, with 250 items, size 100 and an offset of 200,
        /// Take returns 50 items, hasMore is false, the page token is null and the completion flag
        /// is true.
        /// </summary>
        public async Task<BootstrapPage> BootstrapAsync(DeviceScope scope, string? pageToken, int? pageSize, CancellationToken ct = default)
        {
            var size = Jallavan.Application.CentralSyncProtocol.BootstrapPageSize(pageSize);
            // A blank token starts at offset 0; a bad one throws INVALID_PAGE_TOKEN.
            var offset = DecodePage(pageToken); await using var db = factory.Create(scope.TenantId);
            await ValidateScope(db, scope, ct);
            // The cursor is captured before the catalogue is read, so a change committed in
            // between may be both in the snapshot and returned again by the first pull; pulls must
            // therefore be applied idempotently.
            var cursor = await db.CentralSyncChanges.MaxAsync(x => (long?)x.Sequence, ct) ?? 0;
            var items = new List<BootstrapItem>();
            foreach (var x in await db.Stores.AsNoTracking().OrderBy(x => x.Id).ToListAsync(ct))
            {
                // Stores carry no version here, so each one is emitted at version 1.
                items.Add(new("STORE", x.Id, 1, JsonSerializer.Serialize(new { x.Id, x.Name, x.Timezone, x.Address, Status = x.Status.ToString() })));
            }
            // Maps a DRS configuration id to its fee; a product that references a configuration
            // not found here gets a fee of 0.
            var drs = await db.DrsConfigurations.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.FeeAmount, ct);
            // Stock is limited to the device's own store; a product with no balance row reports an
            // AvailableQuantity of 0.
            var stock = await db.InventoryBalances.AsNoTracking()
                .Where(x => x.StoreId == scope.StoreId).ToDictionaryAsync(x => x.ProductId, x => x.Quantity, ct);
            // Keyed by product, so each product may have at most one active primary assignment; a
            // second one makes the dictionary build throw.
            var primary = await db.ProductCategoryAssignments.AsNoTracking()
                .Where(x => x.IsPrimary && x.Status == RecordStatus.ACTIVE)
                .ToDictionaryAsync(x => x.ProductId, x => x.CategoryId, ct);
            var categoryNames = await db.Categories.AsNoTracking()
                .ToDictionaryAsync(x => x.Id, x => x.Name, ct);
            // The primary image sorts first, then the newest. GroupBy keeps that order within each
            // product, so First picks the newest primary image, or the newest image when none is
            // primary.
            var firstImages = await db.ProductImages.AsNoTracking()
                .Where(x => x.Status == RecordStatus.ACTIVE)
                .OrderByDescending(x => x.IsPrimary).ThenByDescending(x => x.CreatedAt).ToArrayAsync(ct);
            var images = firstImages.GroupBy(x => x.ProductId)
                .ToDictionary(x => x.Key, x => x.First().AssetReference);
            foreach (var x in await db.Categories.AsNoTracking().OrderBy(x => x.Id).ToListAsync(ct))
            {
                items.Add(new("CATEGORY", x.Id, x.Version, JsonSerializer.Serialize(new { x.Id, x.ParentId, x.Name, x.SortOrder, x.WebshopEnabled, Status = x.Status.ToString() })));
            }
            // Reads PRODUCT_COMMERCE changes that originated in this store, in ascending sequence,
            // so a later payload for the same entity overwrites an earlier one and the last one
            // wins.
            var categoryPayloads = await db.CentralSyncChanges.AsNoTracking()
                .Where(x => x.RecordKind == "PRODUCT_COMMERCE" && x.OriginStoreId == scope.StoreId)
                .OrderBy(x => x.Sequence)
                .Select(x => new { x.EntityId, x.PayloadJson })
                .ToArrayAsync(ct);
            var categoryEnabled = new Dictionary<Guid, bool>();
            foreach (var x in categoryPayloads)
            {
                using var document = JsonDocument.Parse(x.PayloadJson);
                // GetProperty and GetBoolean throw when the payload lacks a boolean
                // webshopEnabled, which fails the whole bootstrap. Products without any entry
                // default to false.
                categoryEnabled[x.EntityId] = document.RootElement.GetProperty(
                    "webshopEnabled").GetBoolean();
            }
            foreach (var x in await db.Products.AsNoTracking().OrderBy(x => x.Id).ToListAsync(ct))
            {
                // A product without an active primary category gets Guid.Empty here, which is
                // turned into a null PrimaryCategoryId and a null category name in the payload.
                var categoryId = primary.GetValueOrDefault(x.Id);
                var catName = categoryId == Guid.Empty ? null : categoryNames.GetValueOrDefault(categoryId);
                // A product without a DRS configuration gets a fee of 0.
                var drsFee = x.DrsConfigurationId is Guid cfg ? drs.GetValueOrDefault(cfg) : 0m;
                items.Add(new("PRODUCT", x.Id, x.Version, JsonSerializer.Serialize(new
                {
                    x.Id, x.DisplayCode, x.Name, x.Amount, x.Unit, x.BaseSellingPriceBrutto,
                    x.CurrentPurchaseCostBrutto, x.TargetGrossMargin, x.TaxClassId,
                    DrsState = x.DrsState.ToString(), x.DrsConfigurationId,
                    x.DrsQuantityPerMerchandiseUnit, DrsFee = drsFee,
                    x.AgeRestricted, PrimaryCategoryId = categoryId == Guid.Empty ? (Guid?)null : categoryId,
                    PrimaryCategoryName = catName,
                    WebshopEnabled = categoryEnabled.GetValueOrDefault(x.Id),
                    ImageReference = images.GetValueOrDefault(x.Id),
                    AvailableQuantity = stock.GetValueOrDefault(x.Id),
                    x.Version, Status = x.Status.ToString()
                })));
            }
            // Barcodes, like stores, are emitted at version 1.
            foreach (var x in await db.Barcodes.AsNoTracking().OrderBy(x => x.Id).ToListAsync(ct))
            {
                items.Add(new("PRODUCT_BARCODE", x.Id, 1, JsonSerializer.Serialize(new { x.Id, x.ProductId, x.Value, Type = x.Type.ToString(), x.Multiplier, x.Provenance, Status = x.Status.ToString() })));
            }
            // An ordinal sort on the kind gives CATEGORY, PRODUCT, PRODUCT_BARCODE, STORE, then
            // entity id within each kind, so the order is the same on every call for the same
            // data.
            var page = items.OrderBy(x => x.RecordKind, StringComparer.Ordinal).ThenBy(x => x.EntityId).Skip(offset).Take(size + 1).ToList();
            var hasMore = page.Count > size; if (hasMore) page.RemoveAt(size);
            // The next token advances by size. The cursor captured earlier is where the device
            // starts pulling, and items.Count reports the snapshot's full size.
            return new(page, hasMore ? EncodePage(offset + size) : null, !hasMore, EncodeCursor(cursor), clock.UtcNow, items.Count);
        }
        /// <summary>
        /// Retries PushOnceAsync only on concurrency exceptions that carry entries; every other
        /// exception propagates at once. Each attempt creates a fresh context and transaction, so
        /// nothing tracked from a failed attempt carries over.
        /// </summary>
        public async Task<SyncPushResult> PushAsync(DeviceScope scope, SyncPushCommand command, CancellationToken ct = default)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return await PushOnceAsync(scope, command, ct);
                }
                catch (DbUpdateConcurrencyException exception)
                    when (exception.Entries.Count > 0)
                {
                    // Attempts 0, 1 and 2 give three tries in all; the third failure is wrapped as
                    // a contention error.
                    if (attempt >= 2)
                    {
                        throw new SyncWriteContentionException(exception);
                    }
                    // Linear back-off: 10 ms after the first failure, 20 ms after the second.
                    // Cancellation interrupts the wait.
                    await Task.Delay(TimeSpan.FromMilliseconds(10 * (attempt + 1)), ct);
                }
            }
        }
        /// <summary>
        /// SingleAsync throws when the device has no checkpoint, so acknowledgement needs a
        /// checkpoint row to exist already.
        /// </summary>
        public async Task AcknowledgeAsync(DeviceScope scope, string cursor, CancellationToken ct = default)
        {
            await using var db = factory.Create(scope.TenantId);
            await ValidateScope(db, scope, ct);
            var checkpoint = await db.CentralSyncCheckpoints.SingleAsync(x => x.DeviceId == scope.DeviceId, ct);
            checkpoint.Acknowledge(DecodeCursor(cursor), clock.UtcNow);
            await db.SaveChangesAsync(ct);
        }
        /// <summary>
        /// Compares the device's acknowledged sequence with the newest sequence in the whole log.
        /// For example, acknowledged 40 with latest 42 gives PENDING. With no changes and no
        /// checkpoint, both are 0, which gives CAUGHT_UP. The reachability, authentication and
        /// version fields are fixed strings.
        /// </summary>
        public async Task<SyncDiagnostics> DiagnosticsAsync(DeviceScope scope, CancellationToken ct = default)
        {
            await using var db = factory.Create(scope.TenantId);
            await ValidateScope(db, scope, ct);
            var checkpoint = await db.CentralSyncCheckpoints.AsNoTracking()
                .SingleOrDefaultAsync(x => x.DeviceId == scope.DeviceId, ct);
            var latest = await db.CentralSyncChanges.MaxAsync(x => (long?)x.Sequence, ct) ?? 0;
            var acknowledged = checkpoint?.LastAcknowledgedSequence ?? 0;
            return new SyncDiagnostics("REACHABLE", "AUTHENTICATED",
                acknowledged >= latest ? "CAUGHT_UP" : "PENDING", null,
                checkpoint?.LastHandshakeAt, acknowledged, "v1", "1");
        }
        /// <summary>
        /// Stores a conflict as data instead of throwing: it writes the conflict evidence and a
        /// CONFLICT mutation and updates the checkpoint in one save inside the caller's
        /// transaction. A later push with the same operation id and fingerprint then finds this
        /// mutation and answers CONFLICT with the same code.
        /// </summary>
        private async Task<SyncPushResult> Conflict(FoundationDbContext db, DeviceScope scope, SyncPushCommand command, string fingerprint, Domain.SyncConflictKind kind, string code, object evidence, CancellationToken ct)
        {
            // Dependencies are deduplicated and sorted, so the same set always serialises to the
            // same JSON.
            var dependencies = JsonSerializer.Serialize((command.DependencyOperationIds ?? Array.Empty<Guid>()).Distinct().OrderBy(x => x));
            db.Add(new Domain.CentralSyncConflict(scope.TenantId, scope.StoreId, scope.TerminalId, scope.DeviceId,
                command.OperationId, kind, code, JsonSerializer.Serialize(evidence), clock.UtcNow));
            db.Add(new Domain.CentralSyncMutation(scope.TenantId, scope.DeviceId, command.OperationId, command.MutationKind,
                fingerprint, Domain.SyncMutationOutcome.CONFLICT, code, null, clock.UtcNow, scope.StoreId,
                scope.TerminalId, dependencies, command.BusinessOccurredAtUtc, command.ContractVersion));
            var checkpoint = await db.CentralSyncCheckpoints.SingleAsync(x => x.DeviceId == scope.DeviceId, ct);
            checkpoint.Pushed(clock.UtcNow);
            await db.SaveChangesAsync(ct);
            // No change is published for a conflict, so the returned cursor stays at the device's
            // last acknowledged sequence.
            return new SyncPushResult(command.OperationId, "CONFLICT", code, EncodeCursor(checkpoint.LastAcknowledgedSequence), checkpoint.Version, clock.UtcNow);
        }
        /// <summary>
        /// Accepts an offline stocktake count only while it still matches the line snapshot the
        /// device counted against. Any drift becomes an INVENTORY_INVARIANT conflict, not an error.
        /// An accepted count is recorded, published as an OFFLINE_STOCKTAKE_COUNT_ACCEPTED change
        /// keyed by the attempt id, and marked APPLIED.
        /// </summary>
        private async Task<SyncPushResult> IngestOfflineStocktakeAttempt(FoundationDbContext db, DeviceScope scope, SyncPushCommand command, string fingerprint, CancellationToken ct)
        {
            OfflineStocktakeCountAttemptContract attempt;
            // Any deserialisation failure, including a literal null payload, is reported as
            // OFFLINE_PAYLOAD_INVALID.
            try { attempt = JsonSerializer.Deserialize<OfflineStocktakeCountAttemptContract>(command.PayloadJson) ?? throw new JsonException(); }
            catch { throw new InvalidOperationException("OFFLINE_PAYLOAD_INVALID"); }
            // The payload must name the authenticated tenant, store, terminal and device and the
            // pushed operation id, use contract version 1, carry a non-empty attempt id and have a
            // non-negative count.
            if (attempt.ContractVersion != 1 || attempt.TenantId != scope.TenantId || attempt.StoreId != scope.StoreId || attempt.TerminalId != scope.TerminalId || attempt.DeviceId != scope.DeviceId || attempt.OperationId != command.OperationId || attempt.AttemptId == Guid.Empty || attempt.CountedQuantity < 0)
                throw new UnauthorizedAccessException("OFFLINE_STOCKTAKE_SCOPE_INVALID");

            var line = await db.StocktakeLines.AsNoTracking().SingleOrDefaultAsync(
                x => x.Id == attempt.LineId && x.SessionId == attempt.SessionId &&
                     x.ProductId == attempt.ProductId, ct);
            // The session lookup is restricted to the device's store, so a session from another
            // store counts as missing and leads to a conflict.
            var session = await db.StocktakeSessions.AsNoTracking().SingleOrDefaultAsync(
                x => x.Id == attempt.SessionId && x.StoreId == scope.StoreId, ct);
            // The method name is only checked case-insensitively; the raw string is what gets
            // stored.
            var methodValid = Enum.TryParse<StocktakeCountMethod>(attempt.Method, true, out _);
            if (line is null ||
                session is not { Status: Domain.StocktakeStatus.OPEN or Domain.StocktakeStatus.COUNTING } ||
                !line.ActiveOwnership ||
                line.TrackingEpochId != attempt.TrackingEpochId ||
                line.OpeningBalanceVersion != attempt.BalanceVersion ||
                line.OpeningLedgerSequence != attempt.LedgerSequence ||
                line.ProductVersionSnapshot != attempt.ProductVersion ||
                line.OpeningExpectedQuantity != attempt.ExpectedQuantity ||
                !methodValid)
            {
                return await Conflict(db, scope, command, fingerprint,
                    Domain.SyncConflictKind.INVENTORY_INVARIANT,
                    "OFFLINE_STOCKTAKE_AUTHORITY_CONFLICT",
                    new {
                        attempt.SessionId, attempt.LineId, attempt.ProductId,
                        attempt.TrackingEpochId
                    }, ct);
            }

            // The acceptance keeps both the parsed fields and the raw payload with its
            // fingerprint.
            db.Add(new OfflineStocktakeAttemptAcceptance(
                scope.TenantId, scope.StoreId, scope.TerminalId, scope.DeviceId,
                attempt.SessionId, attempt.LineId, attempt.ProductId, attempt.AttemptId,
                attempt.OperationId, attempt.CountedQuantity, attempt.ExpectedQuantity,
                attempt.BalanceVersion, attempt.LedgerSequence, attempt.TrackingEpochId,
                attempt.ProductVersion, attempt.Method, attempt.Barcode, attempt.BarcodeMultiplier,
                attempt.Actor, attempt.CountedAtUtc, attempt.Note, fingerprint,
                command.PayloadJson, clock.UtcNow));
            var dependencies = JsonSerializer.Serialize(
                (command.DependencyOperationIds ?? Array.Empty<Guid>()).Distinct().OrderBy(x => x));
            // Published at entity version 1, with the business time taken from the count's own
            // timestamp.
            db.Add(new CentralSyncChange(
                scope.TenantId,
                "OFFLINE_STOCKTAKE_COUNT_ACCEPTED",
                attempt.AttemptId,
                1,
                command.PayloadJson,
                clock.UtcNow,
                command.OperationId,
                scope.StoreId,
                scope.TerminalId,
                scope.DeviceId,
                attempt.CountedAtUtc,
                dependencies,
                command.ContractVersion));
            db.Add(new CentralSyncMutation(
                scope.TenantId, scope.DeviceId, command.OperationId, command.MutationKind,
                fingerprint, Domain.SyncMutationOutcome.APPLIED, null, null,
                clock.UtcNow, scope.StoreId, scope.TerminalId, dependencies,
                attempt.CountedAtUtc, command.ContractVersion));
            var checkpoint = await db.CentralSyncCheckpoints.SingleAsync(x => x.DeviceId == scope.DeviceId, ct);
            checkpoint.Pushed(clock.UtcNow);
            await db.SaveChangesAsync(ct);
            // The sequence is read back after the save because the database assigns it; exactly
            // one change must carry this operation id.
            var sequence = await db.CentralSyncChanges.Where(x => x.OperationId == command.OperationId)
                .Select(x => x.Sequence).SingleAsync(ct);
            return new SyncPushResult(command.OperationId, "APPLIED", null,
                EncodeCursor(sequence), checkpoint.Version, clock.UtcNow);
        }
        /// <summary>
        /// Grants access only when the tenant id is non-empty, an ACTIVE credential matches the
        /// device, store and terminal and is not yet expired, and the device itself is ACTIVE on
        /// that terminal. A credential stops working at exactly ValidUntil. Every failure produces
        /// the same DEVICE_SCOPE_INVALID error.
        /// </summary>
        private async Task ValidateScope(FoundationDbContext db, DeviceScope s, CancellationToken ct)
        {
            if (s.TenantId == Guid.Empty || !await db.CentralDeviceCredentials.AsNoTracking().AnyAsync(
                    x => x.Id == s.CredentialId && x.DeviceId == s.DeviceId && x.StoreId == s.StoreId && x.TerminalId == s.TerminalId && x.Status == CentralDeviceCredentialStatus.ACTIVE && clock.UtcNow < x.ValidUntil, ct)
                || !await db.Devices.AsNoTracking().AnyAsync(x => x.Id == s.DeviceId && x.TerminalId == s.TerminalId && x.Status == DeviceStatus.ACTIVE, ct))
                throw new UnauthorizedAccessException("DEVICE_SCOPE_INVALID");
        }
        /// <summary>
        /// For example, 42 becomes the ASCII text "v1:42", which encodes to "djE6NDI=".
        /// </summary>
        public static string EncodeCursor(long value) => Convert.ToBase64String(Encoding.ASCII.GetBytes("v1:" + value.ToString()));
        public static long DecodeCursor(string? value) => Jallavan.Application.CentralSyncProtocol.DecodeCursor(value);
        /// <summary>
        /// For example, offset 100 becomes "b1:100", which encodes to "YjE6MTAw".
        /// </summary>
        private static string EncodePage(int value) => Convert.ToBase64String(Encoding.ASCII.GetBytes("b1:" + value.ToString()));
        private static int DecodePage(string? value)
        {
            // A missing or blank token means the first page.
            if (string.IsNullOrWhiteSpace(value)) return 0;
            try
            {
                var raw = Encoding.ASCII.GetString(Convert.FromBase64String(value));
                // Invalid base64, a wrong prefix, a non-integer or a negative offset all end up as
                // the same INVALID_PAGE_TOKEN argument error.
                if (!raw.StartsWith("b1:", StringComparison.Ordinal) || !int.TryParse(raw[3..], out var parsed) || parsed < 0) throw new FormatException();
                return parsed;
            }
            catch { throw new ArgumentException("INVALID_PAGE_TOKEN"); }
        }
        private static IReadOnlyList<Guid> ParseDependencies(string json)
        {
            // A stored JSON null deserialises to null and becomes an empty list; any parse failure
            // also yields an empty list.
            try { return JsonSerializer.Deserialize<Guid[]>(json) ?? []; }
            catch { return []; }
        }
        /// <summary>
        /// Derives a deterministic Guid from the first 16 bytes of a SHA-256 hash, so the same
        /// operation and suffix always give the same id.
        /// </summary>
        private static Guid GuidFromExchange(Guid operation, string suffix) =>
            new(SHA256.HashData(Encoding.UTF8.GetBytes($"{operation:N}/offline-exchange/{suffix}"))[..16]);
        /// <summary>
        /// Keeps the till's sale number when no sale, return or accepted offline sale in the same
        /// store already uses it. Otherwise it falls back to "O-" plus the operation id as 32 hex
        /// digits. If even that fallback is taken, the sale is refused.
        /// </summary>
        private static async Task<string> ResolveOfflineSaleReference(FoundationDbContext db, DeviceScope scope, string requested, Guid operationId, CancellationToken ct)
        {
            async Task<bool> IsTaken(string value) =>
                await db.Sales.AnyAsync(x => x.StoreId == scope.StoreId && x.Reference == value, ct) ||
                await db.ReturnTransactions.AnyAsync(x => x.StoreId == scope.StoreId && x.Reference == value, ct) ||
                await db.OfflineSaleAcceptances.AnyAsync(x => x.StoreId == scope.StoreId && x.SaleNumber == value, ct);

            if (!await IsTaken(requested)) return requested;
            var reference = $"O-{operationId:N}";
            if (await IsTaken(reference))
                throw new InvalidOperationException("OFFLINE_SALE_REFERENCE_CONFLICT");
            return reference;
        }
        private void ValidateTransferIngestion(DeviceScope scope, OfflineCashSaleContract sale)
        {
            // Sales with no invoice operation id, no invoice intent and a payment method other
            // than TRANSFER skip every live-invoice check.
            if (!sale.InvoiceOperationId.HasValue && sale.PaymentMethod != "TRANSFER" && sale.InvoiceIntent is null)
                return;
            // Once any of those three is present, an intent is mandatory.
            var intent = sale.InvoiceIntent ?? throw new InvalidOperationException("LIVE_INVOICE_INTENT_REQUIRED");
            var buyer = intent.BuyerSnapshot;
            // The intent must describe exactly this sale: the same operation and sale ids, a LIVE
            // PAYMENT scenario, matching payment method and due date, no buyer saving, no trial
            // source, and a buyer snapshot whose id and version match the intent.
            if (intent.OperationId != sale.InvoiceOperationId ||
                intent.SourceSaleId != sale.SaleId ||
                intent.Scenario != "PAYMENT" ||
                intent.IssuanceMode != "LIVE" ||
                intent.Payment != sale.PaymentMethod ||
                intent.DueOn != sale.TransferDueOn ||
                intent.SaveBuyer ||
                intent.TrialSource is not null ||
                intent.CustomerVersion < 0 ||
                buyer is null ||
                buyer.Id != intent.CustomerId ||
                buyer.Version != intent.CustomerVersion)
                throw new InvalidOperationException("LIVE_INVOICE_INTENT_INVALID");
            buyer.Validate();
            InvoiceDelivery.Validate(intent, buyer);
            PaymentInvoiceSource.FromAcceptedPackage(sale, scope, intent);
            OfflineSalePreconditions.ValidatePackage(sale);
            // Configuration keys are scoped per tenant by the tenant id in N format under this
            // prefix.
            var prefix = $"Szamlazz:Tenants:{scope.TenantId:N}:";
            // The && binds tighter than the ||, so LiveTransferEnabled is required only for
            // TRANSFER payments, while live mode and LiveInvoiceEnabled are required for every
            // sale that reaches this point.
            if (invoiceConfiguration?[prefix + "InvoiceMode"] != "LIVE" ||
                !string.Equals(invoiceConfiguration[prefix + "LiveInvoiceEnabled"], "true", StringComparison.OrdinalIgnoreCase) ||
                sale.PaymentMethod == "TRANSFER" &&
                !string.Equals(invoiceConfiguration[prefix + "LiveTransferEnabled"], "true", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("LIVE_TRANSFER_NOT_ENABLED");
        }
        /// <summary>
        /// One push attempt in its own context and serializable transaction. A repeated operation id
        /// with the same fingerprint is answered REPLAYED from the stored mutation; with another
        /// fingerprint it is refused. Stocktake attempts and offline cash sales are ingested; any other
        /// mutation kind is refused.
        /// </summary>
        private async Task<SyncPushResult> PushOnceAsync(DeviceScope scope, SyncPushCommand command, CancellationToken ct)
        {
            // Size and identity checks happen before any database access; the payload limit is
            // measured in UTF-8 bytes, not in characters.
            if (command.OperationId == Guid.Empty || string.IsNullOrEmpty(command.PayloadJson) ||
                Encoding.UTF8.GetByteCount(command.PayloadJson) > OfflineSyncProtocol.MaximumPayloadBytes)
                throw new InvalidOperationException("OFFLINE_PAYLOAD_INVALID");
            await using var db = factory.Create(scope.TenantId);
            await ValidateScope(db, scope, ct);
            // The newline separates the kind from the payload, so the same payload under a
            // different mutation kind gets a different fingerprint.
            var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(command.MutationKind + "\n" + command.PayloadJson)));
            // The lookup of a previous mutation and all later writes share one serializable
            // transaction, so concurrent pushes of the same operation must be ordered by the
            // database as if they ran one after the other.
            await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
            var previous = await db.CentralSyncMutations.AsNoTracking()
                .SingleOrDefaultAsync(x => x.DeviceId == scope.DeviceId && x.OperationId == command.OperationId, ct);
            if (previous is not null)
            {
                // The same operation id with a different kind or payload is refused outright and
                // never overwrites the stored result.
                if (previous.RequestFingerprint != fingerprint) throw new InvalidOperationException("OPERATION_ID_REUSED");
                var known = await db.CentralSyncCheckpoints.AsNoTracking().SingleAsync(x => x.DeviceId == scope.DeviceId, ct);
                // A conflict published no change, so the replay cursor falls back to the last
                // acknowledged sequence; an applied push returns its own change's sequence. The
                // original commit time is returned, not the current time.
                var applied = await db.CentralSyncChanges.AsNoTracking().Where(x => x.OperationId == command.OperationId)
                    .Select(x => (long?)x.Sequence).SingleOrDefaultAsync(ct);
                await tx.CommitAsync(ct);
                return new SyncPushResult(command.OperationId, previous.Outcome == SyncMutationOutcome.CONFLICT ? "CONFLICT" : "REPLAYED",
                    previous.ErrorCode, EncodeCursor(applied ?? known.LastAcknowledgedSequence), known.Version, previous.ServerCommittedAt);
            }
            // Any kind other than the two supported versions throws, so nothing is recorded for
            // it.
            var result = command.MutationKind switch
            {
                OfflineSyncProtocol.StocktakeCountAttemptV1 => await IngestOfflineStocktakeAttempt(db, scope, command, fingerprint, ct),
                OfflineSyncProtocol.OfflineCashSaleV1 => await IngestOfflineCashSale(db, scope, command, fingerprint, ct),
                _ => throw new InvalidOperationException("OFFLINE_MUTATION_NOT_SUPPORTED")
            };
            // Because the failure point sits after every ingestion save but before the commit, an
            // injected failure rolls back the whole push.
            if (failures is not null) await failures.HitAsync(OfflineCentralIngestionFailurePoint.BEFORE_ATOMIC_COMMIT, ct);
            await tx.CommitAsync(ct);
            return result;
        }

        /// <summary>
        /// Rebuilds the till's sale from its package exactly as the till committed it: cart, lines and
        /// pricing portions, the immutable sale, its payment and receipt, the cash effect in the
        /// session it was taken in, and the stock movements of tracked products (stock may go negative,
        /// with a shortage recorded). The accepted sale is published as a change for the other devices.
        /// </summary>
        private async Task<SyncPushResult> IngestOfflineCashSale(FoundationDbContext db, DeviceScope scope, SyncPushCommand command, string fingerprint, CancellationToken ct)
        {
            OfflineCashSaleContract sale;
            // Only parse errors of these three types become OFFLINE_PAYLOAD_INVALID; other
            // exceptions propagate as they are.
            try { sale = OfflineCashSaleContract.Parse(command.PayloadJson); }
            catch (Exception e) when (e is JsonException or InvalidOperationException or NotSupportedException) { throw new InvalidOperationException("OFFLINE_PAYLOAD_INVALID"); }
            // The package must name the authenticated tenant, store, terminal and device and the
            // pushed operation id.
            if (sale.TenantId != scope.TenantId || sale.StoreId != scope.StoreId || sale.TerminalId != scope.TerminalId ||
                sale.DeviceId != scope.DeviceId || sale.OperationId != command.OperationId || sale.IsExchange)
                throw new UnauthorizedAccessException("OFFLINE_SALE_SCOPE_INVALID");
            OfflineSalePreconditions.ValidatePackage(sale);
            OfflineSalePreconditions.Validate(sale);
            ValidateTransferIngestion(scope, sale);
            // The parse is case-sensitive, so the method name must match a PaymentMethod member
            // exactly.
            if (!Enum.TryParse<PaymentMethod>(sale.PaymentMethod, false, out var method)) throw new InvalidOperationException("OFFLINE_PAYMENT_METHOD_INVALID");
            // A sale already seen, by operation id or sale id in the acceptances or by sale id in
            // the sales, becomes an IMMUTABLE_EVIDENCE conflict instead of a duplicate.
            if (await db.OfflineSaleAcceptances.AnyAsync(x => x.OperationId == sale.OperationId || x.SaleId == sale.SaleId, ct) ||
                await db.Sales.AnyAsync(x => x.Id == sale.SaleId, ct))
                return await Conflict(db, scope, command, fingerprint, SyncConflictKind.IMMUTABLE_EVIDENCE, "OFFLINE_SALE_ALREADY_RECORDED", new { sale.SaleId }, ct);
            // The session must belong to this store and terminal and use the sale's currency. The
            // sale time must fall between opening and closing, both inclusive, and an open session
            // has no upper bound. For example, a sale at 18:05 in a session closed at 18:00 is a
            // conflict.
            var session = await db.CashSessions.SingleOrDefaultAsync(x => x.Id == sale.CashSessionId && x.StoreId == scope.StoreId && x.TerminalId == scope.TerminalId, ct);
            if (session is null || session.Currency != sale.Currency || sale.OccurredAtUtc < session.OpenedAtUtc ||
                session.ClosedAtUtc.HasValue && sale.OccurredAtUtc > session.ClosedAtUtc.Value)
                return await Conflict(db, scope, command, fingerprint, SyncConflictKind.CASH_SESSION_INVALID, "OFFLINE_CASH_SESSION_INVALID", new { sale.CashSessionId }, ct);
            // Open items have no catalogue product, so only catalogue lines must resolve to known
            // products.
            var productIds = sale.Lines.Where(x => !x.IsOpenItem).Select(x => x.ProductId).Distinct().ToArray();
            var products = await db.Products.Where(x => productIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, ct);
            var missing = productIds.Where(x => !products.ContainsKey(x)).ToArray();
            if (missing.Length > 0)
                return await Conflict(db, scope, command, fingerprint, SyncConflictKind.PRODUCT_AUTHORITY, "OFFLINE_PRODUCT_UNKNOWN", new { ProductIds = missing }, ct);

            var reference = await ResolveOfflineSaleReference(db, scope, sale.SaleNumber, sale.OperationId, ct);
            // Line discounts, promotion discounts and cart discounts are summed from the lines;
            // merchandise plus DRS gives the total before rounding.
            var totals = new CartTotals(sale.Currency, sale.BaseMerchandiseTotal, sale.Lines.Sum(x => x.LineDiscountTotal), sale.Lines.Sum(x => x.PromotionDiscountTotal),
                sale.Lines.Sum(x => x.CartDiscountTotal), sale.MerchandisePayableTotal, sale.DrsTotal, sale.MerchandisePayableTotal + sale.DrsTotal,
                sale.RoundingAdjustment, sale.FinalPayableTotal);
            // CartId.Value throws if the package has no cart id.
            var cart = Cart.RestoreOffline(sale.CartId!.Value, scope.TenantId, scope.StoreId, scope.TerminalId, sale.Currency, sale.Actor, totals);
            db.Add(cart);
            // Each package line is kept with its restored cart objects, so the sale lines below
            // are built in package order against the matching cart line and portion.
            var restored = new List<(OfflineSaleLineContract Line, CartLine? CartLine, CartPricingPortion? Portion, GenericCartLine? Generic)>();
            foreach (var line in sale.Lines)
            {
                // An open item becomes a generic line without a pricing portion and, further down,
                // without any stock movement.
                if (line.IsOpenItem)
                {
                    var generic = GenericCartLine.RestoreOffline(line.CartLineId!.Value, cart, line.GenericPolicyId!.Value, line.GenericCategoryId!.Value,
                        line.DisplayName, line.Quantity, line.BaseUnitPriceBrutto, line.TaxClassId!.Value, line.TaxRate!.Value, line.AgeRestricted, line.GenericPolicyVersion!.Value);
                    db.Add(generic); restored.Add((line, null, null, generic));
                    continue;
                }
                // An unknown barcode type is stored as null instead of failing the sale.
                BarcodeType? barcodeType = Enum.TryParse<BarcodeType>(line.BarcodeType, false, out var parsedType) ? parsedType : null;
                // The DRS quantity per unit is DrsQuantity divided by Quantity; for example, 6
                // over 2 gives 3. A zero quantity gives 0, which avoids a division by zero.
                var cartLine = CartLine.RestoreOffline(line.CartLineId!.Value, cart, line.ProductId, line.DisplayName, line.Barcode, barcodeType, line.BarcodeMultiplier,
                    line.Quantity, line.BaseUnitPriceBrutto, line.AppliedUnitPriceBrutto, line.TaxClassId, line.DrsConfigurationId, line.DrsFee,
                    line.Quantity == 0m ? 0m : line.DrsQuantity / line.Quantity, sale.Currency);
                // The discount source must name a CartDiscountSource member exactly.
                var source = Enum.Parse<CartDiscountSource>(line.DiscountSource);
                var portion = CartPricingPortion.RestoreOffline(line.CartPricingPortionId!.Value, cartLine, line.Quantity, line.AppliedUnitPriceBrutto, source,
                    line.DiscountPercent, line.PromotionId, line.PromotionReservationId, line.PromotionVersionSnapshot);
                db.AddRange(cartLine, portion); restored.Add((line, cartLine, portion, null));
            }
            cart.Convert();
            var restoredSale = Sale.RestoreOffline(sale.SaleId, cart, reference, sale.OperationId, sale.OccurredAtUtc, "JALLAVAN_CART_PRICING_V1");
            db.Add(restoredSale);
            var saleLines = new List<SaleLine>();
            foreach (var (line, cartLine, portion, generic) in restored)
            {
                // Generic sale lines are not added to saleLines, so open items never reach the
                // stock demand.
                if (generic is not null) { db.Add(GenericSaleLine.RestoreOffline(line.LineId, restoredSale, generic, line.CartDiscountTotal, line.MerchandiseTotal)); continue; }
                // For example, a unit price of 250 and a quantity of 3 give a base total of 750.
                var baseTotal = line.BaseUnitPriceBrutto * line.Quantity;
                // Name, amount and unit default to the product's own when the package leaves them out.
                var product = products[line.ProductId];
                var saleLine = SaleLine.RestoreOffline(line.LineId, restoredSale, cartLine!, line.BaseName ?? product.Name, line.Amount ?? product.Amount, line.Unit ?? product.Unit, line.TaxRate,
                    baseTotal, line.LineDiscountTotal, line.PromotionDiscountTotal, line.CartDiscountTotal, line.MerchandiseTotal);
                db.AddRange(saleLine, SalePricingPortion.RestoreOffline(line.SalePricingPortionId!.Value, saleLine, portion!, line.LineDiscountTotal,
                    line.PromotionDiscountTotal, line.CartDiscountTotal, line.MerchandiseTotal));
                saleLines.Add(saleLine);
            }
            var payment = Payment.RestoreOffline(sale.PaymentId, restoredSale, sale.OccurredAtUtc, method);
            db.Add(payment);
            // Only cash sales affect the cash session they were taken in; other methods record the
            // payment alone.
            if (method == PaymentMethod.CASH) db.Add(CashSessionSettlementEffect.RestoreOfflineHistorical(session, payment, sale.Actor));
            // The receipt keeps the till's number and snapshot; the central issues its own lookup
            // token, stored protected with its hash.
            var snapshot = sale.ReceiptSnapshot!;
            var token = receiptTokenGenerator.Generate();
            ReceiptLookupPayload.Create(token);
            // Without an injected protector, a new one is built from the environment for each
            // sale.
            var protector = receiptTokenProtector ?? AesReceiptLookupTokenProtector.FromEnvironment();
            db.Add(Receipt.RestoreOffline(sale.ReceiptId, restoredSale, payment, sale.ReceiptNumber, protector.Protect(token), EfReceiptService.Hash(token), sale.OperationId,
                clock.UtcNow, snapshot.StoreTimeZoneId, snapshot.LocalOccurrence, snapshot.StoreCode, snapshot.LegalBusinessName, snapshot.StoreDisplayName, snapshot.Address,
                snapshot.TerminalCode, snapshot.TerminalName, snapshot.TaxNumber, snapshot.Locale, snapshot.CompanyRegistration, snapshot.Contact, snapshot.OpeningHours));
            // This first save writes the sale graph before any stock rows are added.
            await db.SaveChangesAsync(ct);

            // Stock leaves tracked products as it did at the till, even below zero: the sale already
            // happened, so a shortage is recorded instead of refusing it.
            var demand = saleLines.GroupBy(x => x.ProductId).ToDictionary(x => x.Key, x => x.Sum(y => y.Quantity));
            var modes = await new EfInventoryPolicyResolver(db).ResolveAsync(scope.TenantId, scope.StoreId, demand.Keys, ct);
            // Products whose mode is NOT_TRACKED are left out of locking and get no movements.
            var tracked = demand.Keys.Where(x => modes[x].Mode != InventoryTrackingMode.NOT_TRACKED).ToArray();
            if (tracked.Length > 0)
            {
                var locks = await InventoryCoordinator.LockAsync(db, scope.StoreId, tracked, ct);
                // Lines are processed in product order and then line-id order, one movement per
                // sale line.
                foreach (var l in saleLines.Where(x => locks.ContainsKey(x.ProductId)).OrderBy(x => x.ProductId).ThenBy(x => x.Id))
                {
                    // The opening balance is captured before the movement so the shortage can be
                    // measured against it.
                    var balance = locks[l.ProductId]; var opening = balance.Quantity;
                    db.Add(InventoryCoordinator.ApplyPhysicalPosSale(balance, InventoryMovementType.SALE_OUT, l.Quantity, InventoryOrigin.OFFLINE_POS, InventorySourceType.SALE_LINE,
                        l.Id, restoredSale.Id, sale.OperationId, reference, sale.Actor, sale.OccurredAtUtc, l.ProductId, scope.TerminalId, $"CartLine:{l.CartLineId}"));
                    // The shortage is the part of the line not covered by a positive opening
                    // balance. For example, opening 2 with quantity 5 gives 3; opening -1 with
                    // quantity 5 gives 5; opening 10 gives 0.
                    var shortage = l.Quantity - Math.Min(l.Quantity, Math.Max(opening, 0m));
                    if (shortage > 0)
                        db.Add(new InventoryShortage(balance, InventorySourceType.SALE_LINE, l.Id, restoredSale.Id, sale.OperationId, l.Quantity, l.Quantity, shortage,
                            reference, sale.Actor, sale.OccurredAtUtc, opening, balance.Quantity));
                }
                await InventoryCoordinator.AuthorizeWrite(db, ct);
            }

            var dependencies = JsonSerializer.Serialize((command.DependencyOperationIds ?? Array.Empty<Guid>()).Distinct().OrderBy(x => x));
            // Saving here makes the new shortage rows visible to the AnyAsync query that feeds the
            // sale change.
            await db.SaveChangesAsync(ct);
            // This acceptance row is what the earlier duplicate check finds if the same sale id or
            // operation id arrives again; it stores the reference that was actually used.
            db.Add(new OfflineSaleAcceptance(scope.TenantId, scope.StoreId, scope.TerminalId, scope.DeviceId, sale.CashSessionId, sale.SaleId, sale.PaymentId,
                sale.ReceiptId, sale.OperationId, reference, sale.ReceiptNumber, sale.FinalPayableTotal, sale.Currency, sale.Actor, sale.OccurredAtUtc,
                fingerprint, command.PayloadJson, clock.UtcNow));
            // The accepted sale is published under the sale id as the SALE change (with the package and
            // the stock after it), so other devices receive it through PullAsync.
            db.Add(await EfCheckoutService.SaleChangeAsync(db, restoredSale, sale.PaymentId, sale.ReceiptId,
                await db.InventoryShortages.AnyAsync(x => x.SourceTransactionId == restoredSale.Id, ct), command.PayloadJson, clock.UtcNow,
                scope.DeviceId, dependencies, command.ContractVersion, ct));
            // The APPLIED mutation uses the sale's occurrence time as its business time.
            db.Add(new CentralSyncMutation(scope.TenantId, scope.DeviceId, command.OperationId, command.MutationKind, fingerprint, SyncMutationOutcome.APPLIED,
                null, null, clock.UtcNow, scope.StoreId, scope.TerminalId, dependencies, sale.OccurredAtUtc, command.ContractVersion));
            await LiveInvoiceIssuanceOutbox.EnqueueAsync(db, scope, sale, clock.UtcNow, ct); // a LIVE invoice intent is queued with the sale
            var checkpoint = await db.CentralSyncCheckpoints.SingleAsync(x => x.DeviceId == scope.DeviceId, ct);
            checkpoint.Pushed(clock.UtcNow);
            await db.SaveChangesAsync(ct);
            // Exactly one change row must carry this operation id, and its database-assigned
            // sequence becomes the returned cursor.
            var sequence = await db.CentralSyncChanges.Where(x => x.OperationId == command.OperationId).Select(x => x.Sequence).SingleAsync(ct);
            return new SyncPushResult(command.OperationId, "APPLIED", null, EncodeCursor(sequence), checkpoint.Version, clock.UtcNow);
        }
    }
