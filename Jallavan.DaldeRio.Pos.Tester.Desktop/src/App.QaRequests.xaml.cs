/*
 * Declares the private request shapes for QA operations, mapped with System.Text.Json: sale
 * history, offline preparation, product and category edits, catalogue mutations and watch
 * requests. Most carry a QaScope of tenant, store, terminal and device identifiers. Some
 * properties take their JSON key from an attribute rather than their own name.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;

namespace DorleNix;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// KnownIds binds to the JSON key knownSaleIds, not knownIds.
    /// </summary>
    private sealed record QaHistoryRequest(QaScope Scope, [property: System.Text.Json.Serialization.JsonPropertyName("knownSaleIds")] Guid[] KnownIds);
    private sealed record QaOfflinePreparationRequest(QaScope Scope);
    private sealed record QaScope(Guid TenantId, Guid StoreId, Guid TerminalId, Guid DeviceId);
    private sealed record QaProductEdit(
        QaScope Scope,
        Guid ProductId,
        string Ean,
        long ExpectedVersion,
        Guid OperationId,
        string Name,
        decimal Price,
        decimal Amount,
        string Unit);
    /// <summary>
    /// Unlike QaProductEdit, this record carries no QaScope.
    /// </summary>
    private sealed record QaCategoryEdit(
        string Name,
        Guid? ParentId,
        int SortOrder,
        bool WebshopEnabled,
        long ExpectedVersion,
        Guid OperationId);
    /// <summary>
    /// Action selects the change; BaseProduct and BaseWebshopEnabled stay null unless a caller
    /// supplies a prior state (006 sends it as editBase and webshop).
    /// </summary>
    private sealed record QaCatalogueMutation(
        QaScope Scope,
        string Action,
        Guid Id,
        JsonElement Body,
        string Cursor,
        [property: System.Text.Json.Serialization.JsonPropertyName("editBase")] ProductEditorSnapshot? BaseProduct = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("webshop")] bool? BaseWebshopEnabled = null);
    /// <summary>
    /// ParentProcessId reads the ownerPid key and RequestRoot reads instance; RequestRoot stays
    /// null when the key is absent.
    /// </summary>
    private sealed record QaWatchRequest(QaScope Scope, string Cursor, [property: System.Text.Json.Serialization.JsonPropertyName("ownerPid")] int ParentProcessId, [property: System.Text.Json.Serialization.JsonPropertyName("instance")] string? RequestRoot = null);
}
