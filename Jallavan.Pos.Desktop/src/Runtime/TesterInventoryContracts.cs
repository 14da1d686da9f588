/*
 * Sends inventory adjustments and goods receipts from a tester-release POS to a central server as
 * JSON POST requests. Each request first checks that the release is a tester build with a base
 * address and passes the central-endpoint guard. It then fetches a bearer token and adds a sync
 * protocol header of "1". The response is read back into a result record, and a null body becomes
 * an exception. The HTTP client, token provider and release identity are set once in the
 * constructor and shared by both calls.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed record PosInventoryAdjustmentResult(Guid AdjustmentId,Guid ProductId,decimal Before,decimal After,long BalanceVersion,bool Replayed);
public sealed record PosReceiving(Guid ProductId,decimal Quantity,decimal PurchaseCostBrutto,string? SupplierName,string? SupplierReference,string? SupplierItemCode,string? DocumentReference,Guid OperationId);
public sealed record PosReceivingResult(Guid ReceivingId,string Reference,Guid ProductId,decimal Before,decimal After,bool Replayed);

public sealed class TesterCentralInventoryGateway:IPosInventoryGateway
{
    private readonly HttpClient Http;
    private readonly ITesterDeviceTokenProvider Tokens;
    private readonly PosReleaseIdentity Release;
    /// <summary>
    /// Web defaults use camelCase names, and case-insensitive matching lets differently cased
    /// server fields still bind.
    /// </summary>
    private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){PropertyNameCaseInsensitive=true};
    public TesterCentralInventoryGateway(HttpClient client,ITesterDeviceTokenProvider tokens,PosReleaseIdentity release){Http=client;Tokens=tokens;Release=release;}
    public async Task<PosInventoryAdjustmentResult> AdjustAsync(PosInventoryAdjustment body,CancellationToken ct=default)
    {
        // This check runs before any network work, because a null BaseAddress would leave the
        // relative request path unresolvable.
        if(!Release.IsTester||Http.BaseAddress is null)throw new InvalidOperationException("TESTER_INVENTORY_CLIENT_REQUIRES_TESTER_RELEASE");
        PosChannelGuards.RequireCentralEndpoint(Release,Http.BaseAddress!);
        // The token is requested on every call rather than cached in this class.
        var token=await Tokens.GetAccessTokenAsync(ct);
        using var request=new HttpRequestMessage(HttpMethod.Post,"api/v1/pos/inventory/adjustments"){Content=JsonContent.Create(body,options:Json)};
        request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
        request.Headers.Add("X-Jallavan-Sync-Protocol","1");
        using var response=await Http.SendAsync(request,ct);
        // The shared error helper handles non-success statuses before the body is read.
        await TesterCentralApiError.EnsureSuccessAsync(response,ct);
        // A JSON "null" body deserializes to null and is turned into an exception instead of being
        // returned.
        return await response.Content.ReadFromJsonAsync<PosInventoryAdjustmentResult>(Json,ct)??throw new InvalidOperationException("EMPTY_TESTER_CENTRAL_RESPONSE");
    }
    public Task<PosReceivingResult> ReceiveAsync(PosReceiving body,CancellationToken ct=default) =>
        Send<PosReceivingResult>("api/v1/pos/receivings",body,ct);

    private async Task<T> Send<T>(string path,object body,CancellationToken ct)
    {
        if(!Release.IsTester||Http.BaseAddress is null)throw new InvalidOperationException("TESTER_INVENTORY_CLIENT_REQUIRES_TESTER_RELEASE");
        PosChannelGuards.RequireCentralEndpoint(Release,Http.BaseAddress!);
        var token=await Tokens.GetAccessTokenAsync(ct);
        using var request=new HttpRequestMessage(HttpMethod.Post,path){Content=JsonContent.Create(body,options:Json)};
        request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
        request.Headers.Add("X-Jallavan-Sync-Protocol","1");
        // Unlike AdjustAsync, a non-success status here throws HttpRequestException from
        // EnsureSuccessStatusCode.
        using var response=await Http.SendAsync(request,ct);response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(Json,ct)??throw new InvalidOperationException("EMPTY_TESTER_CENTRAL_RESPONSE");
    }
}
