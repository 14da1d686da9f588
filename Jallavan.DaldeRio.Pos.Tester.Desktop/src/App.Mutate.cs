/*
 * Handles one catalogue change sent from 006: it reads a JSON mutation from the input file, checks
 * that the activated device's verified identity matches the mutation's scope, then sends the
 * change to Central by its Action. Product, image and category changes go through the product
 * gateway, stock corrections through the inventory gateway or the offline gateway, and receipt
 * settings through the session. Each case and each catch assigns a differently shaped anonymous
 * result. The reply is written to the output file after the try, so a failure also produces a
 * reply, with its Error field set.
 */
using System.Text.Json;
using System.Threading;
using Jallavan.Application;
using Jallavan.Pos.Desktop;
using Jallavan.Pos.Desktop.Runtime;

namespace DorleNix;

/// <summary>
/// <c>--qa-product-mutate</c>: one catalogue change from 006's product editor, category list,
/// stock correction or receipt settings, sent to Central for this device. The reply carries what
/// Central confirmed (product, stock, image, category or receipt settings) or the error.
/// </summary>
public partial class App
{
    /// <summary>
    /// Shared by CREATE and EDIT. CREATE turns a null Ean into an empty string, a null Webshop into
    /// false and a null Id into mutation.Id; EDIT passes Ean, Webshop and Version to the update as
    /// given.
    /// </summary>
    private sealed record QaProductBody(
        Guid? Id, string? Ean, string Name, decimal Amount, string Unit, decimal Price,
        string? PackCode, decimal? PackQuantity, Guid? PrimaryCategoryId, Guid? TaxClassId,
        decimal PurchaseCostBrutto, decimal TargetGrossMargin, bool AgeRestricted, bool Drs,
        Guid? DrsConfigurationId, decimal DrsQuantityPerMerchandiseUnit, bool? Webshop,
        decimal Stock, long Version, Guid OperationId, IReadOnlyList<ProductBarcodeBinding>? Barcodes);
    /// <summary>
    /// DELETE's body: ExpectedVersion and OperationId go to DeactivateAsync together with the fixed
    /// reason "DELETE".
    /// </summary>
    private sealed record QaDeleteBody(long ExpectedVersion, Guid OperationId);
    /// <summary>
    /// IMAGE needs ImagePath and refuses a null one; IMAGE_REMOVE reads only OperationId and
    /// Digest.
    /// </summary>
    private sealed record QaImageBody(string? ImagePath, Guid OperationId, string? Digest);
    private sealed record QaReceiptSettingsBody(PosReceiptSettings Profile, Guid OperationId);

    /// <summary>
    /// The output file is written only by the final line, after the try, and that write does not
    /// use the timeout token.
    /// </summary>
    private static async Task MutateQaCatalogueAsync(string input, string output)
    {
        object result;
        try
        {
            // The 60-second limit covers reading the input, verifying the identity and every
            // gateway call.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var ct = timeout.Token;
            var mutation = JsonSerializer.Deserialize<QaCatalogueMutation>(await File.ReadAllTextAsync(input, ct), QaJson)
                ?? throw new InvalidDataException("QA_CATALOGUE_MUTATION_REQUIRED");
            using var session = TesterCentralRuntimeSession.FromActivatedDevice();
            var identity = await session.GetVerifiedIdentityAsync(ct);
            // The change was made on the catalogue loaded for this device; another device's
            // catalogue on screen must be reloaded first.
            if (mutation.Scope != new QaScope(identity.TenantId, identity.StoreId, identity.TerminalId, identity.DeviceId))
                throw new InvalidDataException("Thiết bị Central đã thay đổi. Mở lại POS để tải đúng danh mục.");
            var gateway = session.CreateProductGateway();
            // The body is deserialized only when a case asks for it, as that case's type and with
            // the options that accept camelCase or PascalCase keys. A missing or null body raises
            // InvalidDataException, which the first catch turns into the reply's Error.
            T Body<T>() => mutation.Body.Deserialize<T>(QaJson) ?? throw new InvalidDataException("QA_CATALOGUE_MUTATION_BODY_REQUIRED");
            switch (mutation.Action)
            {
                case "CREATE":
                {
                    var body = Body<QaProductBody>();
                    var created = await gateway.CreateAsync(new PosProductCreate(body.Name, body.Ean ?? "", body.PackCode, body.PackQuantity,
                        body.Amount, body.Unit, body.Price, body.PurchaseCostBrutto, body.TargetGrossMargin, body.TaxClassId, body.AgeRestricted,
                        body.Drs, body.DrsConfigurationId, body.PrimaryCategoryId, body.Stock, body.Webshop ?? false, body.OperationId,
                        body.Barcodes, body.DrsQuantityPerMerchandiseUnit, body.Id ?? mutation.Id), ct);
                    // Stock is typed decimal? so the CREATE reply carries it beside the projected
                    // product.
                    result = new { Product = QaCommerceProjection(created.Product, created.WebshopEnabled), Stock = (decimal?)created.Stock };
                    break;
                }
                case "EDIT":
                {
                    var body = Body<QaProductBody>();
                    var saved = await gateway.SaveAsync(mutation.Id, new PosProductUpdate(body.Name, body.Amount, body.Unit, body.Price,
                        body.AgeRestricted, body.Drs, body.DrsConfigurationId, body.PrimaryCategoryId, body.Version, body.OperationId,
                        body.Webshop, body.Ean, body.PackCode, body.PackQuantity, body.TaxClassId, body.PurchaseCostBrutto,
                        body.TargetGrossMargin, body.DrsQuantityPerMerchandiseUnit, body.Barcodes), ct);
                    // The webshop flag is not part of the saved product, so it is read back with a
                    // second call after the save.
                    result = new { Product = QaCommerceProjection(saved, await gateway.GetWebshopEnabledAsync(mutation.Id, ct)) };
                    break;
                }
                case "DELETE":
                {
                    var body = Body<QaDeleteBody>();
                    await gateway.DeactivateAsync(mutation.Id, body.ExpectedVersion, "DELETE", body.OperationId, ct);
                    // DELETE returns nothing, so a null Error is the whole reply.
                    result = new { Error = (string?)null };
                    break;
                }
                case "STOCK":
                {
                    // The tester inventory client serves the Tester edition only; the live POS records the
                    // correction in its offline queue, which delivers it to Central (HttpOfflineSyncTransport).
                    if (!PosReleaseIdentity.Current.IsTester && await OpenQaOfflineGatewayAsync(session, mutation.Scope, ct) is { } offline)
                    {
                        // This branch runs only outside the Tester edition and only when an
                        // offline gateway opens for the mutation's scope. Otherwise the case falls
                        // through to Central's inventory gateway below, for example when the scope
                        // is not the cached one.
                        var local = await offline.AdjustLocalInventoryAsync(Body<PosInventoryAdjustment>(), ct);
                        result = new { Stock = (decimal?)local.Quantity, StockVersion = (long?)local.Version, Local = true };
                        break;
                    }
                    var movement = await session.CreateInventoryGateway().AdjustAsync(Body<PosInventoryAdjustment>(), ct);
                    // Central's movement supplies the balance after the adjustment and its
                    // version, which 006 keeps for the next correction.
                    result = new { Stock = (decimal?)movement.After, StockVersion = (long?)movement.BalanceVersion };
                    break;
                }
                case "IMAGE":
                {
                    var body = Body<QaImageBody>();
                    // A null ImagePath raises InvalidDataException before any upload, so the reply
                    // names the missing path.
                    var uploaded = await gateway.UploadImageAsync(mutation.Id, body.ImagePath ?? throw new InvalidDataException("QA_IMAGE_PATH_REQUIRED"), body.OperationId, ct);
                    result = new { ImageReference = uploaded.ImageReference };
                    break;
                }
                case "IMAGE_REMOVE":
                {
                    var body = Body<QaImageBody>();
                    var removed = await gateway.RemoveImageAsync(mutation.Id, body.OperationId, body.Digest!, ct);
                    result = new { ImageReference = removed.ImageReference };
                    break;
                }
                case "CATEGORY_CREATE":
                {
                    var body = Body<QaCategoryEdit>();
                    // Category replies carry what the gateway returned, so 006 can show Central's
                    // confirmed category.
                    result = new { Category = await gateway.CreateCategoryAsync(body.Name, body.ParentId, body.SortOrder, body.WebshopEnabled, body.OperationId, ct) };
                    break;
                }
                case "CATEGORY_RENAME":
                {
                    var body = Body<QaCategoryEdit>();
                    result = new { Category = await gateway.SaveCategoryAsync(mutation.Id, body.Name, body.ParentId, body.SortOrder, body.WebshopEnabled, body.ExpectedVersion, body.OperationId, ct) };
                    break;
                }
                case "CATEGORY_DELETE":
                {
                    var body = Body<QaCategoryEdit>();
                    result = new { Category = await gateway.DeactivateCategoryAsync(mutation.Id, body.ExpectedVersion, "DELETE", body.OperationId, ct) };
                    break;
                }
                // Reading the settings needs no body and changes nothing on Central.
                case "RECEIPT_SETTINGS_GET":
                    result = new { ReceiptSettings = await session.ReadQaReceiptSettingsAsync(ct) };
                    break;
                case "RECEIPT_SETTINGS_SAVE":
                {
                    var body = Body<QaReceiptSettingsBody>();
                    result = new { ReceiptSettings = await session.SaveQaReceiptSettingsAsync(new PosReceiptSettingsSave(body.Profile, body.OperationId), ct) };
                    break;
                }
                // An Action outside the cases above becomes an Error reply through the first
                // catch.
                default:
                    throw new InvalidDataException("QA_CATALOGUE_ACTION_INVALID");
            }
        }
        catch (InvalidDataException e)
        {
            // The message itself becomes the reply: the scope mismatch, a missing body or path,
            // and an unknown action all reach 006 this way.
            result = new { Error = e.Message };
        }
        catch (TesterCentralApiException e)
        {
            // Central's own error code is passed on to 006 without the message.
            result = new { Error = e.Code };
        }
        catch (Exception e)
        {
            // As with a single product save, an unexpected failure leaves it unknown whether
            // Central stored the change, so the caller is told to check before retrying.
            TesterStartupAudit.Write("qa-product-mutate", "FAILED", e.GetType().Name);
            // Only the exception's type name goes to the audit. The reply is a fixed message that
            // asks the user to check before retrying.
            result = new { Error = "Central chưa xác nhận lưu. Mở lại POS để kiểm tra trước khi thử lại." };
        }
        // Serializing the object variable writes the anonymous object's own properties, so each
        // case's shape reaches the file as built.
        await File.WriteAllTextAsync(output, JsonSerializer.Serialize(result));
    }
}
