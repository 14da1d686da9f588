/*
 * Runs receipt printers, label printers and cash drawers for a terminal, and records each run as a
 * PeripheralOperation row so that a repeated request returns the stored outcome instead of acting
 * again. The public entry points check tenant scope and, where required, manager rights and
 * feature flags. They then load the data they need and pass a device action to the shared Run
 * method. Run reserves the operation under a PostgreSQL advisory lock, resolves the terminal's
 * enabled binding for the role, runs the action outside the reservation transaction, and saves
 * success or failure. Receipt printing also goes through the print-job lifecycle in
 * EfPrintService.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfPeripheralExecutionService(
    FoundationDbContext db,
    IClock clock,
    IReceiptPrinterTransport receipts,
    ILabelPrinterTransport labels,
    ICashDrawerTransport drawer,
    IEffectiveFeatureService? features = null) : IPeripheralExecutionService
{
    public async Task<PostCommitPeripheralResult> ExecuteAfterSaleAsync(PostCommitPeripheralCommand command, CancellationToken cancellationToken = default)
    {
        // The sale, the payment and the receipt are each loaded with SingleAsync, so a missing row
        // or a duplicate match throws before any device is touched.
        Scope(command.TenantId);
        var sale = await db.Sales.AsNoTracking().SingleAsync(x => x.Id == command.SaleId && x.StoreId == command.StoreId && x.TerminalId == command.TerminalId, cancellationToken);
        if (sale.Status != SaleStatus.COMMITTED) throw new InvalidOperationException("COMMITTED_SALE_REQUIRED");
        // There must be exactly one completed payment for the sale, and its method decides whether
        // the drawer opens.
        var payment = await db.Payments.AsNoTracking().SingleAsync(x => x.SaleId == sale.Id && x.Status == PaymentStatus.COMPLETED, cancellationToken);
        var receipt = await db.Receipts.AsNoTracking().SingleAsync(x => x.Id == command.ReceiptId && x.SaleId == sale.Id, cancellationToken);
        var results = new List<PeripheralActionResult>();
        // The drawer is opened only for cash payments, and it runs before the receipt print, so
        // results list the drawer first when it is present. Each action is recorded on its own, so
        // a drawer failure does not stop the receipt print.
        if (payment.Method == PaymentMethod.CASH) results.Add(await Run(command, PeripheralRole.CASH_DRAWER, PeripheralOperationKind.AUTO_CASH_DRAWER,
            async snapshot => await drawer.OpenAsync(snapshot, cancellationToken), cancellationToken));
        results.Add(await Run(command, PeripheralRole.RECEIPT_PRINTER, PeripheralOperationKind.AUTO_RECEIPT_PRINT,
            async snapshot => await PrintReceipt(snapshot, receipt.Id, PrintJobType.ORIGINAL_RECEIPT, command.OperationId, command.Actor, null, cancellationToken), cancellationToken));
        return new PostCommitPeripheralResult(results);
    }

    public async Task<PeripheralActionResult> ReprintAsync(ReprintReceiptCommand command, CancellationToken cancellationToken = default)
    {
        Scope(command.TenantId);
        DeviceAuthorization.RequireManager(command.Actor);
        // When no feature service is injected, the feature check is skipped and reprint is always
        // allowed past this point.
        if (features is not null)
            await features.RequireEnabledAsync(command.TenantId, command.StoreId, "RECEIPT_REPRINT", clock.UtcNow, cancellationToken);
        var receipt = await db.Receipts.AsNoTracking().SingleAsync(x => x.Id == command.ReceiptId && x.StoreId == command.StoreId, cancellationToken);
        return await Run(command.TenantId, command.StoreId, command.TerminalId, command.OperationId, command.Actor.Reference,
            PeripheralRole.RECEIPT_PRINTER, PeripheralOperationKind.RECEIPT_REPRINT, null, receipt.Id, null,
            snapshot => PrintReceipt(snapshot, receipt.Id, PrintJobType.REPRINT_RECEIPT, command.OperationId, command.Actor.Reference, command.Reason, cancellationToken), cancellationToken);
    }

    public async Task<PeripheralActionResult> PrintLabelAsync(PrintProductLabelCommand command, CancellationToken cancellationToken = default)
    {
        Scope(command.TenantId);
        DeviceAuthorization.RequireManager(command.Actor);
        // The allowed copy count is 1 to 100 inclusive.
        if (command.Copies is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(command.Copies));
        if (command.Profile != "80×40 mm") throw new InvalidOperationException("UNSUPPORTED_LABEL_PROFILE");
        if (features is not null)
            await features.RequireEnabledAsync(command.TenantId, command.StoreId, "LABEL_PRINT", clock.UtcNow, cancellationToken);

        var product = await db.Products.AsNoTracking().SingleAsync(x => x.Id == command.ProductId && x.Status == ProductStatus.ACTIVE, cancellationToken);
        var store = await db.Stores.AsNoTracking().SingleAsync(x => x.Id == command.StoreId, cancellationToken);
        // This expects exactly one tenant row to be visible through the context.
        var tenant = await db.Tenants.AsNoTracking().SingleAsync(cancellationToken);
        // The earliest created active unit barcode is used, with Id as the tie-breaker. If there
        // is none, the method throws.
        var barcode = await db.Barcodes.AsNoTracking()
            .Where(x => x.ProductId == product.Id && x.Status == RecordStatus.ACTIVE && x.Type == BarcodeType.UNIT)
            .OrderBy(x => x.CreatedAt).ThenBy(x => x.Id).Select(x => x.Value).FirstOrDefaultAsync(cancellationToken)
            ?? throw new InvalidOperationException("VALID_UNIT_EAN_REQUIRED");
        // Encoding is used only as a check that the value is a valid EAN-13, and the encoded
        // result is discarded. An ArgumentException becomes the same error code as a missing
        // barcode.
        try { Ean13Barcode.Encode(barcode); } catch (ArgumentException exception) { throw new InvalidOperationException("VALID_UNIT_EAN_REQUIRED", exception); }
        // The cast to decimal? makes "no active promotion now" come back as null rather than 0.
        // More than one matching promotion makes SingleOrDefaultAsync throw.
        var promo = await db.Promotions.AsNoTracking().Where(x => x.StoreId == command.StoreId && x.ProductId == product.Id && x.Status == PromotionStatus.ACTIVE && x.ValidFrom <= clock.UtcNow && clock.UtcNow < x.ValidUntil)
            .Select(x => (decimal?)x.PromoPriceBrutto).SingleOrDefaultAsync(cancellationToken);
        decimal fee = 0m;
        // The fee stays 0 for products whose DrsState is not ON. For ON products, the
        // configuration must be valid at the current time, and any fee other than 50 is rejected.
        if (product.DrsState == DrsState.ON)
        {
            var configuration = await db.DrsConfigurations.AsNoTracking().SingleAsync(x => x.Id == product.DrsConfigurationId && x.ValidFrom <= clock.UtcNow && (x.ValidUntil == null || clock.UtcNow < x.ValidUntil), cancellationToken);
            fee = configuration.FeeAmount;
            if (fee != 50m) throw new InvalidOperationException("DRS_LABEL_ASSET_FEE_MISMATCH");
        }
        var document = new ProductLabelDocument(product.Id, product.Name, product.Amount, product.Unit, barcode, product.BaseSellingPriceBrutto,
            tenant.Currency, product.DrsState == DrsState.ON, fee, promo, store.Name, command.Profile, clock.UtcNow);
        return await Run(command.TenantId, command.StoreId, command.TerminalId, command.OperationId, command.Actor.Reference,
            PeripheralRole.LABEL_PRINTER, PeripheralOperationKind.LABEL_PRINT, null, null, product.Id,
            snapshot => labels.PrintLabelsAsync(snapshot, document, command.Copies, cancellationToken), cancellationToken);
    }

    public async Task<PeripheralActionResult> TestAsync(TestPeripheralCommand command, CancellationToken cancellationToken = default)
    {
        Scope(command.TenantId);
        DeviceAuthorization.RequireManager(command.Actor);
        // Roles without a diagnostic test throw here, before Run, so no operation row is written
        // for them.
        var kind = command.Role switch
        {
            PeripheralRole.RECEIPT_PRINTER => PeripheralOperationKind.RECEIPT_TEST_PRINT,
            PeripheralRole.LABEL_PRINTER => PeripheralOperationKind.LABEL_TEST_PRINT,
            PeripheralRole.CASH_DRAWER => PeripheralOperationKind.CASH_DRAWER_TEST,
            _ => throw new InvalidOperationException("ROLE_HAS_NO_DIAGNOSTIC_TEST")
        };
        var diagnostic = new DiagnosticPrintDocument("JALLAVAN POS", ["Eszközteszt", "Terminál: POS", "*** TESZT — NEM BIZONYLAT ***"]);
        return await Run(command.TenantId, command.StoreId, command.TerminalId, command.OperationId, command.Actor.Reference, command.Role, kind, null, null, null,
            snapshot => command.Role switch
            {
                PeripheralRole.RECEIPT_PRINTER => receipts.PrintDiagnosticAsync(snapshot, diagnostic, cancellationToken),
                PeripheralRole.LABEL_PRINTER => labels.PrintDiagnosticAsync(snapshot, diagnostic, cancellationToken),
                PeripheralRole.CASH_DRAWER => drawer.OpenAsync(snapshot, cancellationToken),
                _ => Task.CompletedTask
            }, cancellationToken);
    }

    /// <summary>
    /// The post-sale overload derives the operation id from the command's OperationId and the kind.
    /// For example, one sale command yields different ids for AUTO_CASH_DRAWER and
    /// AUTO_RECEIPT_PRINT, and the same ids again on retry.
    /// </summary>
    private Task<PeripheralActionResult> Run(PostCommitPeripheralCommand command, PeripheralRole role, PeripheralOperationKind kind,
        Func<DeviceBindingSnapshot, Task> action, CancellationToken cancellationToken)
        => Run(command.TenantId, command.StoreId, command.TerminalId, Child(command.OperationId, kind), command.Actor,
            role, kind, command.SaleId, command.ReceiptId, null, action, cancellationToken);

    /// <summary>
    /// Returns the recorded outcome with the last flag true when this operation already exists.
    /// Otherwise it returns a new outcome with the flag false. Failures of the action are captured
    /// in the result rather than thrown.
    /// </summary>
    private async Task<PeripheralActionResult> Run(Guid tenantId, Guid storeId, Guid terminalId, Guid operationId, string actor,
        PeripheralRole role, PeripheralOperationKind kind, Guid? saleId, Guid? receiptId, Guid? productId,
        Func<DeviceBindingSnapshot, Task> action, CancellationToken cancellationToken)
    {
        // Automatic operations are deduplicated per sale and kind. Every other operation is
        // deduplicated by its operation id.
        var automatic = saleId is not null && (kind is PeripheralOperationKind.AUTO_RECEIPT_PRINT or PeripheralOperationKind.AUTO_CASH_DRAWER);
        await using var reserve = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, cancellationToken);
        // The lock key matches the lookup below it, so two concurrent calls for the same sale and
        // kind, or the same operation id, are serialized until the reservation transaction ends.
        var key = automatic ? $"{tenantId}:{saleId}:{kind}" : $"{tenantId}:{operationId}";
        await db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtextextended({key},0))", cancellationToken);
        var existing = automatic
            ? await db.PeripheralOperations.AsNoTracking().SingleOrDefaultAsync(x => x.SaleId == saleId && x.Kind == kind, cancellationToken)
            : await db.PeripheralOperations.AsNoTracking().SingleOrDefaultAsync(x => x.OperationId == operationId, cancellationToken);
        // A replay commits only to release the transaction-scoped advisory lock.
        if (existing is not null)
        {
            await reserve.CommitAsync(cancellationToken);
            return new PeripheralActionResult(kind, existing.Status, existing.Error, true);
        }
        // The binding may be missing here. The operation is still reserved, with a null BindingId,
        // so a later replay returns its failed status.
        var binding = await db.TerminalDeviceBindings.AsNoTracking()
            .SingleOrDefaultAsync(x => x.StoreId == storeId && x.TerminalId == terminalId && x.Role == role && x.Enabled, cancellationToken);
        var op = new PeripheralOperation(tenantId, storeId, terminalId, binding?.Id, kind, operationId, actor, clock.UtcNow,
            saleId, receiptId, productId, binding?.FriendlyName);
        db.Add(op);
        await db.SaveChangesAsync(cancellationToken);
        // Committing before the device action keeps the lock and transaction short. It also means
        // a crash during the action leaves a reserved row that later calls return as-is.
        await reserve.CommitAsync(cancellationToken);
        // Reloads the operation as a tracked entity by its operation id so that the Fail and
        // Succeed changes below are saved.
        op = await db.PeripheralOperations.SingleAsync(x => x.OperationId == operationId, cancellationToken);
        // The binding is re-read by id and must still be enabled. A binding that is absent, or
        // disabled since the reservation, ends in DEVICE_NOT_CONFIGURED.
        var currentBinding = op.BindingId is null ? null : await db.TerminalDeviceBindings.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == op.BindingId && x.Enabled, cancellationToken);
        if (currentBinding is null)
        {
            op.Fail("DEVICE_NOT_CONFIGURED", clock.UtcNow);
            await db.SaveChangesAsync(cancellationToken);
            return new PeripheralActionResult(kind, op.Status, op.Error, false);
        }
        var snapshot = Snap(currentBinding);
        try { await action(snapshot); op.Succeed(clock.UtcNow); }
        catch (Exception exception) { op.Fail(exception.Message.Length <= 2000 ? exception.Message : exception.GetType().Name, clock.UtcNow); }
        await db.SaveChangesAsync(cancellationToken);
        return new PeripheralActionResult(kind, op.Status, op.Error, false);
    }

    /// <summary>
    /// Creates a print job whose request id comes from the operation id and the job type. It then
    /// claims the job with a one-minute lease, prints, and marks the job complete or failed.
    /// </summary>
    private async Task PrintReceipt(DeviceBindingSnapshot binding, Guid receiptId, PrintJobType type, Guid operationId, string actor, string? reason, CancellationToken cancellationToken)
    {
        var print = new EfPrintService(db, clock);
        var request = await print.RequestAsync(new RequestPrintCommand(binding.TenantId, binding.StoreId, binding.TerminalId,
            receiptId, type, Child(operationId, type), actor, reason), cancellationToken);
        var claim = await print.ClaimAsync(new ClaimPrintCommand(binding.TenantId, binding.StoreId, request.Job.Id, "local-windows-adapter", Guid.NewGuid(), TimeSpan.FromMinutes(1)), cancellationToken);
        // A claim that is refused or carries no attempt throws, so Run records the operation as
        // failed.
        if (!claim.Claimed || claim.Attempt is null) throw new InvalidOperationException(claim.UnavailableReason ?? "PRINT_CLAIM_FAILED");
        try
        {
            // The reprint flag passed to the receipt builder is true only for REPRINT_RECEIPT
            // jobs.
            var document = await new EfReceiptService(db, clock).BuildDocumentAsync(binding.TenantId, receiptId, type == PrintJobType.REPRINT_RECEIPT, cancellationToken);
            await receipts.PrintReceiptAsync(binding, document, cancellationToken);
            await print.CompleteAsync(new FinishPrintCommand(binding.TenantId, binding.StoreId, request.Job.Id, claim.Attempt.Id, "local-windows-adapter", Guid.NewGuid(), null), cancellationToken);
        }
        catch (Exception exception)
        {
            // The print job is marked failed with the exception message. The exception is then
            // rethrown so that Run also records the failure on the operation.
            await print.FailAsync(new FinishPrintCommand(binding.TenantId, binding.StoreId, request.Job.Id, claim.Attempt.Id, "local-windows-adapter", Guid.NewGuid(), exception.Message), cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Copies the binding's fields into the snapshot that the transports receive.
    /// </summary>
    private static DeviceBindingSnapshot Snap(TerminalDeviceBinding x) => new(x.Id, x.TenantId, x.StoreId, x.TerminalId, x.Role, x.AdapterType,
        x.LocalIdentifier, x.FriendlyName, x.Profile, x.DependencyBindingId, x.Enabled, x.Version);
    /// <summary>
    /// Hashes "root:kind" with SHA-256 and uses the first 16 bytes as the Guid. The same root and
    /// kind always give the same id, and a different kind gives a different one.
    /// </summary>
    private static Guid Child(Guid root, object kind) => new(SHA256.HashData(Encoding.UTF8.GetBytes(root + ":" + kind))[..16]);
    /// <summary>
    /// Rejects an empty tenant id, and any tenant other than the one the DbContext is scoped to.
    /// </summary>
    private void Scope(Guid tenantId) { if (tenantId == Guid.Empty || tenantId != db.TenantId) throw new UnauthorizedAccessException("Tenant scope mismatch."); }
}
