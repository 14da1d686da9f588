/*
 * Connects an activated point-of-sale device to its central server over HTTP and builds everything
 * the tester runtime needs on top of that link. Every call first gets a bearer token from
 * GetAccessTokenAsync, which caches one device token and runs the credential handshake under a
 * semaphore plus a cross-process lock file. SendAsync adds that token and the protocol header,
 * retries transient GET failures and deserializes the JSON reply. The bootstrap, delta,
 * realtime-stream and QA-watch loops all move forward by server sequence cursors. Around them sit
 * the offline sale store setup, the gateway factories and local caches for customers, invoice
 * tests and receipt settings. The HttpClient, the cached token and the request counter are shared
 * by all of these paths.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Infrastructure;
namespace Jallavan.Pos.Desktop.Runtime;
/// <summary>
/// One instance owns one HttpClient and one device binding. Gateways made by the factory methods
/// get this same client and use the session as their token source. All calls therefore share the
/// cached token and the request counter, and Dispose tears down the client they depend on.
/// </summary>
public sealed class TesterCentralRuntimeSession : ITesterDeviceTokenProvider, ICentralAccessTokenSource, ICentralCheckpointSource, IDisposable {
  readonly HttpClient client;
  readonly LocalDeviceActivationBinding binding;
  readonly IDeviceCredentialStore credentials;
  readonly PosReleaseIdentity release;
  /// <summary>
  /// Allows one handshake at a time in this process, so concurrent callers with an expired token
  /// wait and then reuse the token the first caller fetched.
  /// </summary>
  readonly SemaphoreSlim tokenLock = new(1,1);
  /// <summary>
  /// Cached device token. It is reused only while its expiry is more than one minute away, and is
  /// replaced after each successful handshake.
  /// </summary>
  DeviceToken? token;
  /// <summary>
  /// Counts the requests sent through SendAsync, each handshake attempt and each event-stream
  /// opening. Other direct client calls in this class do not increment it, and reads go through
  /// Volatile.
  /// </summary>
  int requestCount;
  public int RequestCount=>Volatile.Read(ref requestCount);
  /// <summary>
  /// Web defaults give camelCase property names. Case-insensitive matching also accepts PascalCase
  /// replies.
  /// </summary>
  static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){PropertyNameCaseInsensitive=true};
  sealed record HandshakeRequest(string CredentialId,string Secret);
  /// <summary>
  /// Shape of a PRODUCT_INVENTORY payload, read by both the QA watch loop and the stock-commit
  /// search.
  /// </summary>
  sealed record QaStockChange(Guid StoreId,decimal Quantity);
  /// <summary>
  /// Stored with its own tenant and store ids so that a file read back can be checked against the
  /// scope that asked for it.
  /// </summary>
  sealed record CachedReceiptProfile(Guid TenantId,Guid StoreId,PosReceiptSettings Settings);
  /// <summary>
  /// Validates everything before assigning any field. A missing base address, an endpoint that
  /// RequireCentralEndpoint rejects, or a binding whose channel or authority host differs from the
  /// release (compared case-insensitively) throws, and no session is created.
  /// </summary>
  public TesterCentralRuntimeSession(HttpClient client,LocalDeviceActivationBinding binding,IDeviceCredentialStore credentials,PosReleaseIdentity release){if(client.BaseAddress is null)throw new InvalidOperationException("TESTER_CENTRAL_ENDPOINT_REQUIRED");
    PosChannelGuards.RequireCentralEndpoint(release,client.BaseAddress);
    if(!string.Equals(binding.Channel,release.Namespace,StringComparison.OrdinalIgnoreCase)||!string.Equals(binding.CentralAuthority,PosOperationalPaths.AuthorityHost(release),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("TESTER_BINDING_AUTHORITY_MISMATCH");this.client=client;this.binding=binding;this.credentials=credentials;this.release=release;}
  /// <summary>
  /// Builds a session from the binding file written at activation. Unreadable JSON throws from the
  /// deserializer, and a JSON null becomes ACTIVATION_BINDING_INVALID. The client gets a 90 second
  /// timeout and the release's central URI as its base address.
  /// </summary>
  public static TesterCentralRuntimeSession FromActivatedDevice(){
    PosReleaseIdentity release=PosReleaseIdentity.Current;LocalDeviceActivationBinding binding=JsonSerializer.Deserialize<LocalDeviceActivationBinding>(File.ReadAllText(DeviceFirstRunState.BindingPath),Json)??throw new InvalidOperationException("ACTIVATION_BINDING_INVALID");
    return new(new HttpClient{BaseAddress=PosOperationalPaths.CentralUri(release),Timeout=TimeSpan.FromSeconds(90)},binding,new WindowsDeviceCredentialStore(release),release);}
  public TesterCentralProductGateway CreateProductGateway()=>new(client,this,release);
  public TesterCentralInventoryGateway CreateInventoryGateway()=>new(client,this,release);
  public TesterCentralSaleGateway CreateSaleGateway()=>new(client,this,release);
  public TesterCentralCashGateway CreateCashGateway()=>new(client,this,release);
  /// <summary>
  /// Checks for updates for a fixed win-x64 architecture. The current version is escaped into the
  /// query string, and the call goes through SendAsync, so GET retries apply.
  /// </summary>
  public Task<PosUpdateCheck>CheckUpdateAsync(string current,int schema=1,CancellationToken ct=default)=>SendAsync<PosUpdateCheck>(HttpMethod.Get,$"api/v1/updates/check?currentVersion={Uri.EscapeDataString(current)}&architecture=win-x64&localSchema={schema}",null,ct);
  /// <summary>
  /// Sends the report directly instead of through SendAsync. It is not retried, its reply body is
  /// ignored, and only a non-success status throws.
  /// </summary>
  public async Task ReportUpdateAsync(PosUpdateReport report,CancellationToken ct=default){using var request=new HttpRequestMessage(HttpMethod.Post,"api/v1/updates/status"){Content=JsonContent.Create(report)};request.Headers.Authorization=new("Bearer",await GetAccessTokenAsync(ct));request.Headers.Add("X-Jallavan-Sync-Protocol","1");using var response=await client.SendAsync(request,ct);response.EnsureSuccessStatusCode();}
  /// <summary>
  /// Returns a separate client with redirects disabled and a 10 minute timeout. Its Authorization
  /// header holds the token that was current when it was created. The caller owns the client and
  /// must dispose it.
  /// </summary>
  public async Task<HttpClient>CreateUpdateDownloadClientAsync(CancellationToken ct=default){var download=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(10)};download.DefaultRequestHeaders.Authorization=new("Bearer",await GetAccessTokenAsync(ct));download.DefaultRequestHeaders.Add("X-Jallavan-Sync-Protocol","1");return download;}
  /// <summary>
  /// Full online load: the verified catalogue first, then the operational data with offline setup
  /// requested and the catalogue's resume cursor carried through.
  /// </summary>
  public async Task<TesterOperationalComposition>LoadAsync(CancellationToken ct=default){var catalogue=await LoadCatalogueAsync(ct);return await LoadOperationalAsync(catalogue.Identity,catalogue.Products,true,catalogue.ResumeCursor,ct);}
  /// <summary>
  /// Builds a composition without any network call. Transactions are empty, diagnostics are fixed
  /// placeholder values, there is no active cash session, offline sales are off, and the status
  /// marks the runtime as running from cache only.
  /// </summary>
  public TesterOperationalComposition CreateCachedComposition(DeviceBootstrapIdentity identity,IReadOnlyList<ProductCardModel>products,string?resumeCursor=null)=>new(identity,products,[],
    new("UNKNOWN","AUTHENTICATED","BACKGROUND_SYNC_PENDING",null,null,0,"v1","1"),new TesterCentralWebOrderGateway(client,this,release),new TesterCentralSaleGateway(client,this,release),new TesterCentralProductGateway(client,this,release),new TesterCentralInventoryGateway(client,this,release),
    new TesterCentralCashGateway(client,this,release),null,false,"TESTER_OFFLINE_CACHE_ONLY",resumeCursor,null);
  /// <summary>
  /// Loads the operational state in a fixed order: active cash session, optional offline sales,
  /// transactions, diagnostics. A failure in the cash session, transactions or diagnostics step is
  /// rethrown through LoadFailure with its stage name. A failure in offline setup only changes the
  /// status reference, and the online sale gateway is kept.
  /// </summary>
  public async Task<TesterOperationalComposition>LoadOperationalAsync(DeviceBootstrapIdentity identity,IReadOnlyList<ProductCardModel>products,bool initializeOffline=false,string?resumeCursor=null,CancellationToken ct=default){
    TesterCentralCashGateway cashGateway=new(client,this,release);
    PosCashSessionProjection? activeCashSession;
    try{activeCashSession=await cashGateway.ActiveAsync(ct);}catch(Exception exception){throw LoadFailure("CASH_SESSION",exception);}
    IPosSaleGateway sales=new TesterCentralSaleGateway(client,this,release);
    // Chooses the status shown when offline is not prepared. Without an open cash session it
    // reports that one is required; otherwise it reports not initialized.
    bool offlineSalesAvailable=false;string offlineStatusReference=activeCashSession is null?"TESTER_OFFLINE_REQUIRES_ACTIVE_CASH_SESSION":"TESTER_OFFLINE_NOT_INITIALIZED";
    // Offline setup runs only when the caller asks for it and a cash session is active. Otherwise
    // the composition keeps the online sale gateway.
    if(initializeOffline&&activeCashSession is not null)
      try{
      PosOfflineAuthorityProjection authority=await SendAsync<PosOfflineAuthorityProjection>(HttpMethod.Get,"api/v1/pos/offline-authority",null,ct);
      string secret=credentials.Read(binding.CredentialId)??throw new UnauthorizedAccessException("TESTER_DEVICE_CREDENTIAL_NOT_FOUND");
      // Derives the 32-byte store key from the device secret and the credential id joined with a
      // fixed label. The same secret and credential always give the same key, so an existing
      // offline database stays readable across runs.
      byte[] key=SHA256.HashData(Encoding.UTF8.GetBytes(secret+"|"+binding.CredentialId+"|JALLAVAN-OFFLINE-V1"));
      // One offline database per release namespace under local application data.
      string databasePath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"JALLAVAN","POS",release.Namespace,"offline.db");
      var store=new SqliteOfflineBusinessStore(databasePath,new AesGcmOfflinePayloadProtector(key),new SystemClock());
      await store.InitializeAsync(ct);await store.SaveAuthorityAsync(authority.Authority,authority.Products,ct);
      var offline=new OfflineCapableSaleGateway(sales,store,new OfflineQueueWorker(store,new HttpOfflineSyncTransport(client,this,this),new SystemClock()),authority);
      // Queued offline work is flushed before the offline gateway replaces the online one. If the
      // flush throws, the catch keeps the online gateway and records the failure in the status.
      await offline.FlushAsync(ct);
      sales=offline;CryptographicOperations.ZeroMemory(key);offlineSalesAvailable=true;offlineStatusReference="TESTER_OFFLINE_READY";
      }catch(Exception exception){offlineStatusReference=SafeStageReference("TESTER_OFFLINE_AUTHORITY_UNAVAILABLE",exception);}
    // Reads at most 5000 transactions in one page. No paging follows.
    PosTransactionRow[] transactions;try{transactions=await SendAsync<PosTransactionRow[]>(HttpMethod.Get,"api/v1/pos/transactions?pageSize=5000",null,ct);}catch(Exception exception){throw LoadFailure("TRANSACTIONS",exception);}
    SyncDiagnostics diagnostics;try{diagnostics=await SendAsync<SyncDiagnostics>(HttpMethod.Get,"api/v1/sync/diagnostics",null,ct);}catch(Exception exception){throw LoadFailure("DIAGNOSTICS",exception);}
    return new(identity,products,transactions,diagnostics,new TesterCentralWebOrderGateway(client,this,release),sales,new TesterCentralProductGateway(client,this,release),
      new TesterCentralInventoryGateway(client,this,release),cashGateway,activeCashSession,offlineSalesAvailable,offlineStatusReference,resumeCursor,null);
  }

  /// <summary>
  /// Turns on offline selling for an existing composition and never throws for setup failures.
  /// Every exception, cancellation included, is returned as a composition with offline disabled and
  /// an HTTP-aware status, together with the cached authority that was passed in.
  /// </summary>
  public async Task<TesterOfflinePreparation>EnableOfflineAsync(TesterOperationalComposition composition,PosOfflineAuthorityProjection?cachedAuthority=null,CancellationToken ct=default,TesterLocalOperationalStore? localProducts=null,bool startBackgroundFlush=true,bool connectedQaStore=false){
    // Requires either an active cash session or a cached authority that says the session is open.
    // Example: with no session and no cached authority, `null != true` is true, so the method
    // returns before any network call.
    if(composition.ActiveCashSession is null&&cachedAuthority?.Authority.CashSessionOpen!=true)
      return new(composition with{OfflineSalesAvailable=false,OfflineStatusReference="TESTER_OFFLINE_REQUIRES_ACTIVE_CASH_SESSION"},cachedAuthority);
    try{
      PosOfflineAuthorityProjection authority=cachedAuthority??await SendAsync<PosOfflineAuthorityProjection>(HttpMethod.Get,"api/v1/pos/offline-authority",null,ct);
      // A freshly fetched authority with no generic sale policies gets them from a second
      // endpoint. A cached authority is used exactly as given.
      if(cachedAuthority is null&&authority.GenericPolicies is not {Count:>0})authority=authority with{GenericPolicies=await SendAsync<OfflineGenericSalePolicyProjection[]>(HttpMethod.Get,"api/v1/pos/offline-generic-authority",null,ct)};
      // All four ids must match the composition's identity, so an authority issued for another
      // tenant, store, terminal or device is never saved.
      if(authority.Authority.TenantId!=composition.Identity.TenantId||authority.Authority.StoreId!=composition.Identity.StoreId||authority.Authority.TerminalId!=composition.Identity.TerminalId||authority.Authority.DeviceId!=composition.Identity.DeviceId)
        throw new InvalidOperationException("TESTER_OFFLINE_AUTHORITY_SCOPE_MISMATCH");
      string secret=credentials.Read(binding.CredentialId)??throw new UnauthorizedAccessException("TESTER_DEVICE_CREDENTIAL_NOT_FOUND");
      byte[] key=SHA256.HashData(Encoding.UTF8.GetBytes(secret+"|"+binding.CredentialId+"|JALLAVAN-OFFLINE-V1"));
      // The finally clears the key bytes once the store and gateway are built, whether or not
      // building succeeds.
      try{
      // The connected QA store uses its own database file, named by device id, so it does not
      // share state with the normal offline.db.
      var databaseName=connectedQaStore?$"qa-connected-offline-{binding.DeviceId:N}.db":"offline.db";
      string databasePath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"JALLAVAN","POS",release.Namespace,databaseName);
      var store=new SqliteOfflineBusinessStore(databasePath,new AesGcmOfflinePayloadProtector(key),new SystemClock());
      await store.InitializeAsync(ct);
      // Saves the authority in every case except one: a connected QA store with a freshly fetched
      // authority, where the store already holds a cash-sale authority for the same product count.
      if(!connectedQaStore||cachedAuthority is not null||!await store.HasCashSaleAuthorityAsync(authority.Authority,authority.Products.Count,ct))
        await store.SaveAuthorityAsync(authority.Authority,authority.Products,ct);
      // Seeds the QA store's inventory cursor from the composition's resume cursor, so inventory
      // changes are taken from that point on.
      if(connectedQaStore&&!string.IsNullOrWhiteSpace(composition.ResumeCursor))await store.InitializeInventoryCursorAsync(EfCentralSyncService.DecodeCursor(composition.ResumeCursor),ct);
      IOfflineSyncTransport transport=new HttpOfflineSyncTransport(client,this,this);
      // With a local product store, sync goes through a wrapper transport that can take product
      // dependencies from local data.
      if(localProducts is not null)transport=new OfflineProductDependencyTransport(transport,localProducts);
      var offline=new OfflineCapableSaleGateway(composition.Sales,store,new OfflineQueueWorker(store,transport,new SystemClock()),authority,localProducts);
      // The flush runs in the background and is not awaited, so this method returns as soon as the
      // gateway is ready.
      if(startBackgroundFlush)_=FlushOfflineSafelyAsync(offline);
      // The returned composition exposes the same store as its convergence store. The realtime
      // loop can then apply server sale changes to the database the offline gateway writes.
      return new(composition with{Sales=offline,OfflineSalesAvailable=true,OfflineStatusReference="TESTER_OFFLINE_READY",OfflineConvergence=store},authority);
      }finally{CryptographicOperations.ZeroMemory(key);}
    }catch(Exception exception){return new(composition with{OfflineSalesAvailable=false,OfflineStatusReference=SafeStageReference("TESTER_OFFLINE_AUTHORITY_UNAVAILABLE",exception)},cachedAuthority);}
  }
  /// <summary>
  /// Errors from a background flush are swallowed. Queued work stays in the store for a later
  /// flush.
  /// </summary>
  static async Task FlushOfflineSafelyAsync(OfflineCapableSaleGateway offline){try{await offline.FlushAsync(CancellationToken.None);}catch{}}
  public async Task<DeviceBootstrapIdentity> GetVerifiedIdentityAsync(CancellationToken ct=default){
    DeviceBootstrapIdentity identity;try{identity=await SendAsync<DeviceBootstrapIdentity>(HttpMethod.Get,"api/v1/device-activation/identity",null,ct);}catch(Exception exception){throw LoadFailure("IDENTITY",exception);}
    // The server's identity must match every id in the local binding. The channel value must be 1
    // for a tester release and 0 otherwise.
    if(identity.TenantId!=binding.TenantId||identity.StoreId!=binding.StoreId||identity.TerminalId!=binding.TerminalId||identity.DeviceId!=binding.DeviceId||(int)identity.Channel!=(release.IsTester?1:0))throw new InvalidOperationException("TESTER_RUNTIME_IDENTITY_MISMATCH");
    return identity;
  }
  /// <summary>
  /// Downloads the whole catalogue in pages of 1000 after verifying identity. With a resumable
  /// store, each page is staged and checkpointed, so an interrupted run resumes from the saved page
  /// token, and a finished run is read back without any download. It throws if the projection
  /// yields no products.
  /// </summary>
  public async Task<TesterCatalogueComposition> LoadCatalogueAsync(CancellationToken ct=default,Action<TesterBootstrapProgress>? pageLoaded=null,TesterLocalOperationalStore? resumableStore=null,bool replayDuringBootstrap=false){
    DeviceBootstrapIdentity identity=await GetVerifiedIdentityAsync(ct);
    List<BootstrapItem> items=[];
    // When replay is requested, a one-item bootstrap page is fetched first only to capture the
    // server's current resume cursor. That cursor is returned instead of the final page cursor, so
    // changes made while paging are replayed later.
    string? pageToken=null,cursor=null,replayCursor=replayDuringBootstrap?(await SendAsync<BootstrapPage>(HttpMethod.Get,"api/v1/sync/bootstrap?pageSize=1",null,ct)).ResumeCursor:null;
    int pageNumber=0,progressProducts=0,progressBarcodes=0,progressCategories=0,progressInventory=0,progressPromotions=0,progressOther=0;
    LocalBootstrapCheckpoint? checkpoint=null;
    if(resumableStore is not null)
    {
      // Resumes from the stored page token and cursor. If no bootstrap is in progress, the values
      // it returns decide where paging starts.
      checkpoint=await resumableStore.BeginOrResumeBootstrapAsync(identity,ct);
      pageToken=checkpoint.NextPageToken;cursor=checkpoint.ResumeCursor;
      // A checkpoint marked complete means every page is already staged. The items and cursor are
      // read back and the download loop is skipped.
      if(checkpoint.Complete)
      {var staged=await resumableStore.ReadStagedBootstrapAsync(ct);items.AddRange(staged.Items);cursor=staged.ResumeCursor;}
    }
    if(checkpoint?.Complete!=true)
    {
    do{
      string path="api/v1/sync/bootstrap?pageSize=1000"+(pageToken is null?"":"&pageToken="+Uri.EscapeDataString(pageToken));
      BootstrapPage page;
      try{page=await SendAsync<BootstrapPage>(HttpMethod.Get,path,null,ct);}catch(Exception exception){throw LoadFailure("BOOTSTRAP",exception);}
      // Without a store, items build up in memory. With one, each page is written through and the
      // returned checkpoint tracks the running totals.
      if(resumableStore is null)items.AddRange(page.Items);
      else checkpoint=await resumableStore.StageBootstrapPageAsync(identity,page,ct);
      pageNumber++;
      // Per-kind counts cover only the pages downloaded in this run. Kinds not listed are counted
      // as other.
      foreach(var item in page.Items)
        switch(item.RecordKind)
        {
          case "PRODUCT": progressProducts++;break;
          case "PRODUCT_BARCODE": progressBarcodes++;break;
          case "CATEGORY": progressCategories++;break;
          case "INVENTORY" or "INVENTORY_BALANCE": progressInventory++;break;
          case "PROMOTION" or "PROMOTION_RULE": progressPromotions++;break;
          default: progressOther++;break;
        }
      // The processed count comes from the checkpoint when staging, so a resumed run reports items
      // from earlier runs as well.
      int progressItems=resumableStore is null?items.Count:checkpoint.Processed;
      pageLoaded?.Invoke(new(pageNumber,progressItems,page.TotalItems,progressProducts,progressBarcodes,progressCategories,progressInventory,progressPromotions,progressOther));
      // A page that is not complete must carry a next token, or the load stops with an error. A
      // complete page ends the loop, and its resume cursor is kept.
      cursor=page.ResumeCursor;pageToken=page.Complete?null:page.NextPageToken??throw new InvalidOperationException("TESTER_BOOTSTRAP_PAGE_TOKEN_MISSING");
    }while(pageToken is not null);
    if(resumableStore is not null)
    {var staged=await resumableStore.ReadStagedBootstrapAsync(ct);items.AddRange(staged.Items);cursor=staged.ResumeCursor;
    // Final progress is recomputed from all staged items. Products are counted by distinct entity
    // id, and the total is set equal to the processed count so that progress ends at 100 percent.
    pageLoaded?.Invoke(new(pageNumber,items.Count,items.Count,items.Where(x=>x.RecordKind=="PRODUCT").Select(x=>x.EntityId).Distinct().Count(),items.Count(x=>x.RecordKind=="PRODUCT_BARCODE"),items.Count(x=>x.RecordKind=="CATEGORY"),items.Count(x=>x.RecordKind is "INVENTORY" or "INVENTORY_BALANCE"),items.Count(x=>x.RecordKind is "PROMOTION" or "PROMOTION_RULE"),items.Count(x=>x.RecordKind is not ("PRODUCT" or "PRODUCT_BARCODE" or "CATEGORY" or "INVENTORY" or "PROMOTION" or "INVENTORY_BALANCE" or "PROMOTION_RULE"))));}
    }
    var products=TesterCentralCatalogProjection.Project(items);
    if(products.Count==0)throw new InvalidOperationException("TESTER_CATALOG_EMPTY");
    return new(identity,products,replayCursor??cursor);
  }
  /// <summary>
  /// Checks how far the server is ahead of a cursor without applying anything. It pulls pages of
  /// 200 until no more remain. Example: pages of 200 and 50 items, one of them a CATEGORY, return
  /// the last cursor, refresh true and count 250. A resync reply returns at once with the earliest
  /// available cursor, refresh forced on, and the count so far.
  /// </summary>
  public async Task<TesterDeltaCheck> CheckDeltaAsync(string? cursor,CancellationToken ct=default){
    // A blank or missing cursor pulls from the server's start. A cursor in neither accepted format
    // throws ArgumentException from normalization.
    string current=NormalizeSyncCursor(cursor)??"";int count=0;bool refresh=false;const int size=200;
    while(true){
      string path="api/v1/sync/pull?pageSize="+size+(string.IsNullOrWhiteSpace(current)?"":"&cursor="+Uri.EscapeDataString(current));
      var page=await SendAsync<SyncPullPage>(HttpMethod.Get,path,null,ct);
      if(page.RequiresResync)return new(page.MinimumAvailableCursor??page.NextCursor,true,count);
      count+=page.Items.Count;refresh|=page.Items.Any(x=>x.RecordKind is "PRODUCT" or "PRODUCT_BARCODE" or "CATEGORY" or "JALNOVEX_CATALOG_IMPORT");current=page.NextCursor;
      if(!page.HasMore)return new(current,refresh,count);
    }
  }
  public Task<PosTransactionRow[]> QueryTransactionsAsync(CancellationToken ct=default)=>SendAsync<PosTransactionRow[]>(HttpMethod.Get,"api/v1/pos/transactions?pageSize=5000",null,ct);
  public Task<SyncDiagnostics> QuerySyncDiagnosticsAsync(CancellationToken ct=default)=>SendAsync<SyncDiagnostics>(HttpMethod.Get,"api/v1/sync/diagnostics",null,ct);
  /// <summary>
  /// Keeps the local store in step with the server until cancelled. Each pass catches up sales,
  /// then products through a pull, then opens the event stream from the stored cursor and applies
  /// events in sequence. Any error reports a reconnect and waits with a backoff of 1, 2, 4 and so
  /// on up to 30 seconds. A stream that ends normally reconnects at once.
  /// </summary>
  public async Task RunRealtimeProductSyncAsync(TesterLocalOperationalStore local,Action<ProductCardModel> applied,Action<bool,string>? connection=null,CancellationToken ct=default,IOfflineConvergenceStore? saleConvergence=null,Action<OfflineChangeApplyResult>? salesApplied=null){
    var remote=new TesterCentralProductGateway(client,this,release);TimeSpan retry=TimeSpan.FromSeconds(1);
    while(!ct.IsCancellationRequested){
      try{
        // Sales are caught up before products on each connection, so sale state is current before
        // the stream starts.
        if(saleConvergence is not null)await CatchUpSaleGapAsync(saleConvergence,salesApplied,ct);
        var snapshot=await local.LoadAsync(binding.TenantId,binding.StoreId,binding.TerminalId,binding.DeviceId,ct)??throw new InvalidOperationException("LOCAL_OPERATIONAL_DATA_REQUIRED");
        await CatchUpRealtimeGapAsync(local,remote,applied,snapshot.ResumeCursor,ct);
        // The snapshot is reloaded after the catch-up, because applying pulled changes moves the
        // stored cursor and last sequence.
        snapshot=await local.LoadAsync(binding.TenantId,binding.StoreId,binding.TerminalId,binding.DeviceId,ct)??throw new InvalidOperationException("LOCAL_OPERATIONAL_DATA_REQUIRED");
        string? normalizedCursor=NormalizeSyncCursor(snapshot.ResumeCursor);
        string token=await GetAccessTokenAsync(ct)??throw new UnauthorizedAccessException("TESTER_DEVICE_TOKEN_REQUIRED");
        string path="api/v1/sync/events"+(string.IsNullOrWhiteSpace(normalizedCursor)?"":"?cursor="+Uri.EscapeDataString(normalizedCursor));
        using var request=new HttpRequestMessage(HttpMethod.Get,path);request.Headers.Authorization=new("Bearer",token);request.Headers.Add("X-Jallavan-Sync-Protocol","1");
        // ResponseHeadersRead returns once headers arrive, so events can be read while the server
        // keeps the response open.
        using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);Interlocked.Increment(ref requestCount);response.EnsureSuccessStatusCode();
        // A successful connection resets the backoff to one second.
        connection?.Invoke(true,$"REALTIME_CONNECTED:server_sequence_{snapshot.LastAppliedServerSequence}:last_applied_{snapshot.LastAppliedServerSequence}");retry=TimeSpan.FromSeconds(1);
        long lastApplied=snapshot.LastAppliedServerSequence;
        await using var stream=await response.Content.ReadAsStreamAsync(ct);using var reader=new StreamReader(stream);
        while(!ct.IsCancellationRequested){string? line=await reader.ReadLineAsync(ct);if(line is null)break;if(!line.StartsWith("data: ",StringComparison.Ordinal))continue;
          var change=JsonSerializer.Deserialize<SyncChangeEnvelope>(line[6..],Json)??throw new InvalidOperationException("REALTIME_EVENT_INVALID");
          string cursor=EfCentralSyncService.EncodeCursor(change.Sequence);
          // Events at or below the last applied sequence are duplicates and are ignored.
          if(change.Sequence<=lastApplied)continue;
          // A skipped sequence triggers a pull from the snapshot cursor. Example: last applied 10,
          // event 13 arrives. If catch-up reaches 12 or more, event 13 is applied or skipped. If
          // the store still stops below 12, the gap error drops the connection and the loop
          // reconnects.
          if(change.Sequence>lastApplied+1){await CatchUpRealtimeGapAsync(local,remote,applied,snapshot.ResumeCursor,ct);
            if(saleConvergence is not null)await CatchUpSaleGapAsync(saleConvergence,salesApplied,ct);
            var caught=await local.LoadAsync(binding.TenantId,binding.StoreId,binding.TerminalId,binding.DeviceId,ct)??throw new InvalidOperationException("LOCAL_OPERATIONAL_DATA_REQUIRED");lastApplied=caught.LastAppliedServerSequence;snapshot=caught;
            connection?.Invoke(true,$"REALTIME_CAUGHT_UP:{lastApplied}");if(change.Sequence<=lastApplied)continue;
            if(change.Sequence>lastApplied+1)throw new InvalidOperationException("REALTIME_SEQUENCE_GAP_UNRESOLVED");}
          await ApplyRealtimeChangeAsync(local,remote,change,cursor,applied,ct);
          // Each streamed change is also passed to the sale convergence store as a one-item page
          // with that change's cursor. The sale callback fires only for SALE changes that applied
          // something.
          if(saleConvergence is not null){var saleResult=await saleConvergence.ApplyChangePageAsync(new([change],cursor,false,DateTimeOffset.UtcNow,false,null),ct);
            if(change.RecordKind=="SALE"&&saleResult.Applied>0)salesApplied?.Invoke(saleResult);}
          // The in-memory snapshot follows each applied event, so a later gap catch-up starts from
          // the newest cursor and not from the connection's start.
          lastApplied=change.Sequence;snapshot=snapshot with{ResumeCursor=cursor,LastAppliedServerSequence=lastApplied};
        }
      }catch(OperationCanceledException) when(ct.IsCancellationRequested){break;}
      catch(Exception exception){connection?.Invoke(false,"REALTIME_RECONNECT:"+SafeStageReference("STREAM",exception));await Task.Delay(retry,ct);retry=TimeSpan.FromSeconds(Math.Min(30,retry.TotalSeconds*2));}
    }
  }
  /// <summary>
  /// Pulls sale changes from the convergence store's own last applied sequence, using the
  /// protocol's maximum page size. A resync reply throws SyncResyncRequiredException with the
  /// earliest available cursor. The callback fires only for pages that contain a SALE and applied
  /// at least one change.
  /// </summary>
  async Task CatchUpSaleGapAsync(IOfflineConvergenceStore local,Action<OfflineChangeApplyResult>? applied,CancellationToken ct){
    string cursor=EfCentralSyncService.EncodeCursor(await local.LastAppliedSequenceAsync(ct));SyncPullPage page;
    do{string path="api/v1/sync/pull?pageSize="+CentralSyncProtocol.MaximumPageSize+"&cursor="+Uri.EscapeDataString(cursor);
    page=await SendAsync<SyncPullPage>(HttpMethod.Get,path,null,ct);
    if(page.RequiresResync)throw new SyncResyncRequiredException(page.MinimumAvailableCursor??page.NextCursor);
    var result=await local.ApplyChangePageAsync(page,ct);
    if(page.Items.Any(x=>x.RecordKind=="SALE")&&result.Applied>0)applied?.Invoke(result);
    cursor=page.NextCursor;}while(page.HasMore);}
  public Task CatchUpSalesAsync(IOfflineConvergenceStore local,CancellationToken ct=default)=>CatchUpSaleGapAsync(local,null,ct);
  /// <summary>
  /// Pulls changes from a cursor and applies them one at a time in sequence order within each page.
  /// On a resync reply it rebuilds the whole catalogue through LoadCatalogueAsync with this store
  /// as the resumable store, completes the bootstrap, reports every product to the callback, and
  /// stops.
  /// </summary>
  async Task CatchUpRealtimeGapAsync(TesterLocalOperationalStore local,TesterCentralProductGateway remote,Action<ProductCardModel>applied,string? cursor,CancellationToken ct){
    string? currentCursor=NormalizeSyncCursor(cursor);SyncPullPage page;
    do{string path="api/v1/sync/pull?pageSize="+CentralSyncProtocol.MaximumPageSize+(string.IsNullOrWhiteSpace(currentCursor)?"":"&cursor="+Uri.EscapeDataString(currentCursor));
    page=await SendAsync<SyncPullPage>(HttpMethod.Get,path,null,ct);
    if(page.RequiresResync){var snapshotLocal=local;var rebuilt=await LoadCatalogueAsync(ct,null,snapshotLocal);await local.BootstrapAsync(rebuilt,ct);await local.CompleteBootstrapAsync(ct);foreach(var product in rebuilt.Products)applied(product);return;}
    foreach(var change in page.Items.OrderBy(x=>x.Sequence))
    {string cursorValue=EfCentralSyncService.EncodeCursor(change.Sequence);
      await ApplyRealtimeChangeAsync(local,remote,change,cursorValue,applied,ct);
    }
    currentCursor=page.NextCursor;
    }while(page.HasMore);
  }
    /// <summary>
    /// Returns a blank cursor as null. A cursor that DecodeCursor accepts is returned unchanged.
    /// Otherwise the value must be Base64 of a plain non-negative decimal number, which is
    /// re-encoded in the current format. Example: the text "42" in Base64 becomes EncodeCursor(42).
    /// Signs, spaces and bad Base64 all throw ArgumentException.
    /// </summary>
    internal static string? NormalizeSyncCursor(string? cursor){
    if(string.IsNullOrWhiteSpace(cursor))return null;
    try{EfCentralSyncService.DecodeCursor(cursor);return cursor;}
    catch(ArgumentException){
      try{
        string raw=Encoding.UTF8.GetString(Convert.FromBase64String(cursor));
        if(!long.TryParse(raw,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out long value)||value<0)throw new ArgumentException("INVALID_CURSOR");
        return EfCentralSyncService.EncodeCursor(value);
      }catch(FormatException){throw new ArgumentException("INVALID_CURSOR");}
    }
  }
  /// <summary>
  /// Applies one sync change to the local store. Product changes fetch fresh detail, inventory
  /// changes set stock, and sale changes apply their inventory anchors. The checkpoint always moves
  /// to the change's sequence at the end, including for record kinds that are not handled, so those
  /// are not pulled again.
  /// </summary>
  static async Task ApplyRealtimeChangeAsync(TesterLocalOperationalStore local,TesterCentralProductGateway remote,SyncChangeEnvelope change,string cursor,Action<ProductCardModel>applied,CancellationToken ct){
    if(change.RecordKind is "PRODUCT" or "PRODUCT_BARCODE" or "PRODUCT_COMMERCE"){
      Guid productId=change.EntityId;
      // A barcode change's entity is the barcode, so the owning product id is read from the
      // payload in camelCase or PascalCase. If neither is present, the change fails.
      if(change.RecordKind=="PRODUCT_BARCODE"){
        using var payload=JsonDocument.Parse(change.PayloadJson);var root=payload.RootElement;
        if(root.TryGetProperty("productId",out var property))productId=property.GetGuid();
        else if(root.TryGetProperty("ProductId",out property))productId=property.GetGuid();
        else throw new InvalidOperationException("REALTIME_BARCODE_PRODUCT_ID_MISSING");
      }
      var card=await local.GetCardAsync(productId,ct);
      var detail=await remote.GetAsync(productId,ct);
      // Server fields come from the remote detail. Category, deposit fee, discounts, promotion
      // state and available quantity are kept from the local card, and default to empty or zero
      // when the product is new locally.
      ProductCardModel next=new(detail.ProductId,ProductDisplayNameFormatter.Format(detail.Name,detail.Amount,detail.Unit,detail.DrsApplicable),
        detail.SellingPriceBrutto,card?.Category??"",detail.Ean,detail.DrsApplicable,detail.AgeRestricted,detail.ImageReference,card?.DrsFee??0,card?.Discount??0,card?.ConfiguredAkcioPrice,card?.AutomaticPromotionRemaining??0,card?.AvailableQuantity??0,
        detail.Amount,detail.Unit,detail.Version,detail.PrimaryCategoryId,detail.DrsConfigurationId,detail.Name,detail.PackageEan,detail.PackageQuantity,detail.TaxClassId,detail.PurchaseCostBrutto,detail.TargetGrossMargin,detail.DrsQuantityPerMerchandiseUnit,detail.Barcodes);
      // The webshop flag needs a separate remote call.
      next=next with{WebshopEnabled=await remote.GetWebshopEnabledAsync(productId,ct)};
      // The store may return null, and then the callback is not run.
      var local_product=await local.ApplyRemoteAsync(next,cursor,change.Sequence,ct);
      if(local_product is not null)applied(local_product);
    }else if(change.RecordKind=="PRODUCT_INVENTORY"){
      using var payload=JsonDocument.Parse(change.PayloadJson);var root=payload.RootElement;
      Guid storeId=root.TryGetProperty("storeId",out var storeProperty)?storeProperty.GetGuid():root.GetProperty("StoreId").GetGuid();
      decimal quantity=root.TryGetProperty("quantity",out var quantityProperty)?quantityProperty.GetDecimal():root.GetProperty("Quantity").GetDecimal();
      // Dependencies are the change's declared operation ids plus its own operation id, with
      // duplicates removed.
      var dependencies=(change.DependencyOperationIds??[]).Concat(change.OperationId is null?[]:new[]{change.OperationId.Value}).Distinct().ToArray();
      var inventory=await local.ApplyStockAsync(change.EntityId,storeId,quantity,cursor,change.Sequence,dependencies,ct);
      if(inventory is not null)applied(inventory);
    }else if(change.RecordKind=="SALE"){
      using var payload=JsonDocument.Parse(change.PayloadJson);var root=payload.RootElement;
      // Sales change stock only through an inventoryAnchors array. A missing property or a
      // non-array value leaves stock as it is. Each anchor is applied to the origin store, or to
      // Guid.Empty when no origin store is given.
      if(root.TryGetProperty("inventoryAnchors",out var anchors)||root.TryGetProperty("InventoryAnchors",out anchors)){
        if(anchors.ValueKind==System.Text.Json.JsonValueKind.Array)
        {
          var dependencies=(change.DependencyOperationIds??[]).Concat(change.OperationId is null?[]:new[]{change.OperationId.Value}).Distinct().ToArray();
          foreach(var anchor in anchors.EnumerateArray()){
            Guid productId=anchor.TryGetProperty("productId",out var productProperty)?productProperty.GetGuid():anchor.GetProperty("ProductId").GetGuid();
            decimal quantity=anchor.TryGetProperty("quantity",out var quantityProperty)?quantityProperty.GetDecimal():anchor.GetProperty("Quantity").GetDecimal();
            var product=await local.ApplyStockAsync(productId,change.OriginStoreId??Guid.Empty,quantity,cursor,change.Sequence,dependencies,ct);
            if(product is not null)applied(product);
          }
        }
      }
    }
    await local.AdvanceCheckpointAsync(cursor,change.Sequence,ct);
  }
  /// <summary>
  /// Builds the stage failure message, searching the whole inner-exception chain. Timeout wins over
  /// deserialization, which wins over the first HTTP status. Example: a 503 at stage TRANSACTIONS
  /// gives TESTER_RUNTIME_LOAD_TRANSACTIONS_FAILED_HTTP_503. A JsonException wrapped by SendAsync
  /// still counts, because the chain includes it.
  /// </summary>
  static InvalidOperationException LoadFailure(string stage,Exception exception){
    HttpRequestException[] http=ExceptionChain(exception).OfType<HttpRequestException>().ToArray();
    string category=ExceptionChain(exception).Any(x=>x is TaskCanceledException or TimeoutException)?"_TIMEOUT":
      ExceptionChain(exception).Any(x=>x is JsonException)?"_DESERIALIZATION":
      http.FirstOrDefault(x=>x.StatusCode.HasValue) is {StatusCode:{} status}?$"_HTTP_{(int)status}":"";
    return new InvalidOperationException("TESTER_RUNTIME_LOAD_"+stage+"_FAILED"+category,exception);
  }
  /// <summary>
  /// Gives only the stage and, if any exception in the chain has one, the first HTTP status. No
  /// exception message is included.
  /// </summary>
  static string SafeStageReference(string stage,Exception exception)
  {
    var status=ExceptionChain(exception).OfType<HttpRequestException>().FirstOrDefault(x=>x.StatusCode.HasValue)?.StatusCode;
    return stage+(status is null?"":$"_HTTP_{(int)status}");
  }
  static IEnumerable<Exception> ExceptionChain(Exception exception){
    for(Exception? current=exception;current is not null;current=current.InnerException)
      yield return current;
  }
  /// <summary>
  /// Returns the cached token without locking while it has more than a minute left, then checks
  /// again inside the lock. The handshake posts the credential id and secret. Transient statuses
  /// and 409 are retried up to three times, so a fourth bad reply throws. Example: 503, 503, 200
  /// returns on the third attempt. Any other failure throws with the status code appended to the
  /// handshake prefix.
  /// </summary>
  public async ValueTask<string> GetAccessTokenAsync(CancellationToken ct=default){if(token is not null&&token.ExpiresAtUtc>DateTimeOffset.UtcNow.AddMinutes(1))return token.AccessToken;await tokenLock.WaitAsync(ct);try{if(token is not null&&token.ExpiresAtUtc>DateTimeOffset.UtcNow.AddMinutes(1))return token.AccessToken;
    // With the Windows credential store type, a lock file is held for the rest of the method. This
    // keeps handshakes for the same device from running in several processes at once, and
    // disposing it releases the lock.
    await using FileStream? handshakeLock=credentials is WindowsDeviceCredentialStore?await AcquireDeviceHandshakeAsync(ct):null;string secret=credentials.Read(binding.CredentialId)??throw new UnauthorizedAccessException("TESTER_DEVICE_CREDENTIAL_NOT_FOUND");
    for(int attempt=1;;attempt++){using HttpRequestMessage request=new(HttpMethod.Post,"api/v1/device/handshake"){Content=JsonContent.Create(new HandshakeRequest(binding.CredentialId,secret),options:Json)};request.Headers.Add("X-Jallavan-Sync-Protocol","1");using HttpResponseMessage response=await client.SendAsync(request,ct);
      Interlocked.Increment(ref requestCount);
      if(attempt<4&&(IsTransient(response.StatusCode)||response.StatusCode==System.Net.HttpStatusCode.Conflict)){await Task.Delay(RetryDelay(response,attempt),ct);continue;}
      if(!response.IsSuccessStatusCode)throw new UnauthorizedAccessException($"{HandshakeFailure}{(int)response.StatusCode}");
      token=await response.Content.ReadFromJsonAsync<DeviceToken>(Json,ct)??throw new InvalidOperationException("TESTER_DEVICE_HANDSHAKE_RESPONSE_INVALID");
      // A token with an unexpected protocol version is rejected.
      if(token.ProtocolVersion!="1")throw new InvalidOperationException("TESTER_PROTOCOL_VERSION_MISMATCH");return token.AccessToken;
    }}
    finally{tokenLock.Release();}}
  /// <summary>
  /// Explicit interface form for callers that need a Task instead of a ValueTask.
  /// </summary>
  Task<string> ICentralAccessTokenSource.GetAccessTokenAsync(CancellationToken ct)=>GetAccessTokenAsync(ct).AsTask();
  /// <summary>
  /// The checkpoint version comes with the device token, so it is read after making sure a token
  /// has been fetched.
  /// </summary>
  public async Task<long> GetCheckpointVersionAsync(CancellationToken ct=default){await GetAccessTokenAsync(ct);return(token??throw new InvalidOperationException("TESTER_CHECKPOINT_UNAVAILABLE")).CheckpointVersion;}
  /// <summary>
  /// Sends one authorized JSON request. Only GET is retried, for up to four attempts, on a
  /// transient status or on a client timeout while the caller's token is not cancelled. Timeouts
  /// wait 500 ms times the attempt number. Other failed statuses throw HttpRequestException. A null
  /// body throws, and a JsonException is wrapped in InvalidOperationException.
  /// </summary>
  async Task<T>SendAsync<T>(HttpMethod method,string path,object? body,CancellationToken ct){for(int attempt=1;;attempt++){try{string token=await GetAccessTokenAsync(ct)??throw new UnauthorizedAccessException("TESTER_DEVICE_TOKEN_REQUIRED");using HttpRequestMessage request=new(method,path);request.Headers.Authorization=new("Bearer",token);request.Headers.Add("X-Jallavan-Sync-Protocol","1");if(body is not null)request.Content=JsonContent.Create(body,options:Json);using HttpResponseMessage response=await client.SendAsync(request,ct);
      Interlocked.Increment(ref requestCount);
      if(method==HttpMethod.Get&&attempt<4&&IsTransient(response.StatusCode)){await Task.Delay(RetryDelay(response,attempt),ct);continue;}
      response.EnsureSuccessStatusCode();
      try{return await response.Content.ReadFromJsonAsync<T>(Json,ct)??throw new InvalidOperationException("EMPTY_TESTER_CENTRAL_RESPONSE");}catch(JsonException exception){throw new InvalidOperationException("TESTER_RESPONSE_DESERIALIZATION_FAILED",exception);}}
    catch(TaskCanceledException) when(method==HttpMethod.Get&&!ct.IsCancellationRequested&&attempt<4){await Task.Delay(TimeSpan.FromMilliseconds(500*attempt),ct);continue;}
    }}
  /// <summary>
  /// Statuses treated as temporary: 408, 429, 502, 503 and 504.
  /// </summary>
  static bool IsTransient(System.Net.HttpStatusCode status)=>status is System.Net.HttpStatusCode.RequestTimeout or System.Net.HttpStatusCode.TooManyRequests or System.Net.HttpStatusCode.BadGateway or System.Net.HttpStatusCode.ServiceUnavailable or System.Net.HttpStatusCode.GatewayTimeout;
  /// <summary>
  /// Uses the Retry-After delta or date when it is positive, capped at two minutes. Otherwise it
  /// waits 65 seconds for 429 and 500 ms times the attempt for the rest. Example: a 503 on attempt
  /// 2 with no header waits one second. Dispose also disposes the client given to the constructor.
  /// </summary>
  static TimeSpan RetryDelay(HttpResponseMessage response,int attempt){TimeSpan? delay=response.Headers.RetryAfter?.Delta??response.Headers.RetryAfter?.Date-DateTimeOffset.UtcNow;if(delay is {} value&&value>TimeSpan.Zero)return value>TimeSpan.FromMinutes(2)?TimeSpan.FromMinutes(2):value;return response.StatusCode==System.Net.HttpStatusCode.TooManyRequests?TimeSpan.FromSeconds(65):TimeSpan.FromMilliseconds(500*attempt);}public void Dispose(){client.Dispose();tokenLock.Dispose();}
  /// <summary>
  /// Available only in a release that is not a tester build. With no order id it lists test orders
  /// by GET. With an id it posts a transition, and both a non-empty id and a transition body are
  /// required.
  /// </summary>
  public async Task<JsonElement>WebshopTestAsync(Guid?orderId,object?transition,CancellationToken ct){if(release.IsTester)throw new InvalidOperationException("LIVE_POS_WITH_ISOLATED_WEB_TEST_REQUIRED");string path="api/v1/pos/webshop-test/orders";if(orderId is not null){if(orderId==Guid.Empty||transition is null)throw new ArgumentException();path+="/"+orderId.Value.ToString("D")+"/transitions";}
    var value=await SendAsync<JsonElement>(orderId is null?HttpMethod.Get:HttpMethod.Post,path,transition,ct);
    // The reply must declare TEST mode and show that neither live stock nor live revenue changed.
    // A missing flag property throws from GetProperty.
    if(!value.TryGetProperty("mode",out var mode)||mode.GetString()!="TEST"||value.GetProperty("liveStockChanged").GetBoolean()||value.GetProperty("liveRevenueChanged").GetBoolean())throw new InvalidOperationException("WEB_TEST_ISOLATION_REQUIRED");return value;}
  /// <summary>
  /// Opens customers only for this binding's tenant and device, in a database named by both ids.
  /// </summary>
  public PosCustomerStore OpenCustomers(Guid tenant,Guid device){if(tenant!=binding.TenantId||device!=binding.DeviceId)throw new InvalidOperationException("CUSTOMER_SCOPE_MISMATCH");return new PosCustomerStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"JALLAVAN","POS",release.Namespace,$"customers-{tenant:N}-{device:N}.db"));}
  public Task<PosProductSalesResult>ReadProductSalesAsync(string period,CancellationToken ct)=>SendAsync<PosProductSalesResult>(HttpMethod.Get,"api/v1/pos/product-sales?period="+Uri.EscapeDataString(period),null,ct);
  public Task<PosCustomer> ReadCustomerAsync(Guid id,CancellationToken ct) =>
    SendAsync<PosCustomer>(HttpMethod.Get, $"api/v1/pos/customers/{id}", null, ct);

  /// <summary>
  /// Pushes pending customer edits in order first. After one edit for a customer fails, later edits
  /// for that customer are skipped in this run, so they are never applied out of order. A 409 is
  /// recorded as a remote conflict and other failures as retryable. Cancellation still propagates.
  /// </summary>
  public async Task SyncCustomersAsync(PosCustomerStore store,CancellationToken ct){HashSet<Guid> blocked=[];foreach(var pending in store.Pending()){if(blocked.Contains(pending.Customer.Id))continue;try{var merged=await SendAsync<PosCustomer>(HttpMethod.Put,$"api/v1/pos/customers/{pending.Customer.Id}",pending,ct);store.Merge(merged,pending.OperationId);}catch(Exception error) when(error is not OperationCanceledException){blocked.Add(pending.Customer.Id);store.RecordError(pending.Customer.Id,error is HttpRequestException{StatusCode:System.Net.HttpStatusCode.Conflict}?"CUSTOMER_REMOTE_CONFLICT":"CUSTOMER_SYNC_RETRY");}}
    // Then pulls every customer page by keyset, passing the last page's next id as the after value
    // until the server returns none.
    Guid? after=null;do{var page=await SendAsync<PosCustomerPage>(HttpMethod.Get,"api/v1/pos/customers"+(after==null?"":"?after="+after.Value),null,ct);foreach(var customer in page.Items)store.Merge(customer,null);after=page.NextId;}while(after!=null);}
  /// <summary>
  /// On failure, reads a code property from the error body and uses it as the exception message, or
  /// a fixed unavailable code if there is none.
  /// </summary>
  public async Task<PosTaxpayerLookup> LookupCustomerTaxAsync(string tax,CancellationToken ct){using var request=new HttpRequestMessage(HttpMethod.Post,"api/v1/pos/customers/tax-lookup"){Content=JsonContent.Create(new{tax})};request.Headers.Authorization=new("Bearer",await GetAccessTokenAsync(ct));request.Headers.Add("X-Jallavan-Sync-Protocol","1");using var response=await client.SendAsync(request,ct);if(!response.IsSuccessStatusCode){using var document=JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));throw new InvalidOperationException((document.RootElement.TryGetProperty("code",out var code)?code.GetString():null)??"TAX_LOOKUP_UNAVAILABLE");}return await response.Content.ReadFromJsonAsync<PosTaxpayerLookup>(Json,ct)??throw new InvalidOperationException("TAX_LOOKUP_EMPTY");}
  /// <summary>
  /// The lock file path depends on tenant and device, so only handshakes for the same device wait
  /// on each other. FileShare.None makes the open exclusive.
  /// </summary>
  async Task<FileStream> AcquireDeviceHandshakeAsync(CancellationToken ct){string directory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"JALLAVAN","POS",release.Namespace,"device-handshake",binding.TenantId.ToString("N"));Directory.CreateDirectory(directory);string path=Path.Combine(directory,binding.DeviceId.ToString("N")+".lock");
    // Only the two sharing error codes tested here cause a retry every 100 ms. Any other IO error
    // propagates.
    while(true){ct.ThrowIfCancellationRequested();try{return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException exception) when((exception.HResult & 0xffff) is 32 or 33){await Task.Delay(100,ct);}}}
  /// <summary>
  /// Retries identity verification until it succeeds, it hits a non-retryable error, or the caller
  /// cancels. Each attempt has its own 30 second limit linked to the caller's token. The delay
  /// between attempts doubles from one second to a cap of 30, with RECONNECTING reported before
  /// each wait.
  /// </summary>
  public async Task<DeviceBootstrapIdentity> VerifyQaWatchIdentityAsync(Action<string> status,CancellationToken ct) {
    TimeSpan delay = TimeSpan.FromSeconds(1);
    while (true) {
      using CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
      attempt.CancelAfter(TimeSpan.FromSeconds(30));
      try {
        return await GetVerifiedIdentityAsync(attempt.Token);
      } catch (Exception error) when (!ct.IsCancellationRequested && IsRetryableWatchConnection(error)) {
        status("RECONNECTING");
        await Task.Delay(delay, ct);
        delay = TimeSpan.FromSeconds(Math.Min(30, delay.TotalSeconds * 2));
      }
    }
  }
  public static string? SafeHandshakeFailure(Exception error) =>
    ExceptionChain(error).Select(x => x.Message)
      .FirstOrDefault(x => System.Text.RegularExpressions.Regex.IsMatch(x, "^TESTER_DEVICE_HANDSHAKE_FAILED_HTTP_[0-9]{3}$"));
  /// <summary>
  /// A handshake failure is retryable for 5xx, 408, 409 and 429. Otherwise the chain is checked for
  /// cancellation, IO errors, some access errors and HTTP errors with no status, 408, 409, 429 or
  /// 5xx.
  /// </summary>
  static bool IsRetryableWatchConnection(Exception error) {
    string? http = SafeHandshakeFailure(error);
    if (http is not null) {
      int status = int.Parse(http.Substring(HandshakeFailure.Length), System.Globalization.CultureInfo.InvariantCulture);
      return status >= 500 || status is 408 or 409 or 429;
    }
    return ExceptionChain(error).Any(cause => cause is OperationCanceledException or IOException ||
      (cause is UnauthorizedAccessException && cause.StackTrace?.Contains("System.IO.", StringComparison.Ordinal) == true) ||
      (cause is HttpRequestException exception && (exception.StatusCode is not {} status || status is System.Net.HttpStatusCode.RequestTimeout or System.Net.HttpStatusCode.Conflict or System.Net.HttpStatusCode.TooManyRequests || (int)status >= 500)));
  }
  string InvoiceModePath(Guid tenant, Guid device) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALLAVAN", "POS", release.Namespace, $"invoice-active-mode-{tenant:N}-{device:N}.txt");
  /// <summary>
  /// The stored mode decides which invoice database opens. A missing mode file means TEST_ONLY, and
  /// any value other than LIVE or TEST_ONLY throws.
  /// </summary>
  public InvoiceTestLocalCache OpenInvoiceTests(Guid tenant, Guid device) {
    if (tenant != binding.TenantId || device != binding.DeviceId) throw new InvalidOperationException("INVOICE_TEST_SCOPE_MISMATCH");
    string modePath = InvoiceModePath(tenant, device), mode = File.Exists(modePath) ? File.ReadAllText(modePath).Trim() : "TEST_ONLY";
    if (mode != "LIVE" && mode != "TEST_ONLY") throw new InvalidOperationException("INVOICE_MODE_INVALID");
    string database = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALLAVAN", "POS", release.Namespace, $"invoice-{(mode == "LIVE" ? "live" : "tests")}-{tenant:N}-{device:N}");
    return new(database, mode);
  }
  /// <summary>
  /// Uses the stored mode unless a refresh is asked for or no mode was ever stored. A fetched mode
  /// is written to a temporary file and moved over the old one, so readers never see a partial
  /// file. The cache is then reopened, because the mode may now point to the other database.
  /// </summary>
  public async Task<InvoiceTestLocalCache> OpenActiveInvoicesAsync(Guid tenant, Guid device, bool refresh, CancellationToken ct) {
    InvoiceTestLocalCache cache = OpenInvoiceTests(tenant, device);
    if (!refresh && File.Exists(InvoiceModePath(tenant, device))) return cache;
    try {
      var config = await InvoiceTestSend<InvoiceTestConfig>(HttpMethod.Get, "/config", null, ct);
      string path = InvoiceModePath(tenant, device);
      Directory.CreateDirectory(Path.GetDirectoryName(path)!);
      string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
      File.WriteAllText(temp, config.Mode);
      File.Move(temp, path, true);
      cache = OpenInvoiceTests(tenant, device);
      cache.SetConfig(config);
      return cache;
    } catch (HttpRequestException) when (File.Exists(InvoiceModePath(tenant, device))) {
      return cache;
    }
  }
  /// <summary>
  /// Every invoice-test call adds the client version header. A failed status throws
  /// TesterCentralApiException carrying the status and the server's code, or a fixed connection
  /// code when the body is not JSON or has no code.
  /// </summary>
  async Task<T> InvoiceTestSend<T>(HttpMethod method, string path, object? value, CancellationToken ct) {
    using HttpRequestMessage request = new(method, "api/v1/pos/invoice-tests" + path);
    request.Headers.Authorization = new("Bearer", await GetAccessTokenAsync(ct));
    request.Headers.Add("X-Jallavan-Sync-Protocol", "1");
    request.Headers.Add("X-Jallavan-Invoice-Client", "2");
    if (value != null) request.Content = JsonContent.Create(value, options: Json);
    using HttpResponseMessage response = await client.SendAsync(request, ct);
    if (!response.IsSuccessStatusCode) {
      string body = await response.Content.ReadAsStringAsync(ct);
      string? code = null;
      try { using JsonDocument document = JsonDocument.Parse(body); if (document.RootElement.TryGetProperty("code", out JsonElement found)) code = found.GetString(); }
      catch (JsonException) { }
      throw new TesterCentralApiException(response.StatusCode, code ?? "INVOICE_TEST_CONNECTION_FAILED");
    }
    return await response.Content.ReadFromJsonAsync<T>(Json, ct) ?? throw new InvalidOperationException("INVOICE_TEST_RESPONSE_EMPTY");
  }
  /// <summary>
  /// Saves buyers marked for saving into the customer store first, skipping ids it already has. The
  /// sync then sends at most one queued or retrying request, and asks for up to five auto-print
  /// PDFs that are not cached yet.
  /// </summary>
  public async Task SyncInvoiceTestsAsync(InvoiceTestLocalCache cache, CancellationToken ct) {
    var buyers = cache.Requests.Where(x => x.Request.SaveBuyer).ToArray();
    if (buyers.Length > 0) {
      PosCustomerStore customers = OpenCustomers(binding.TenantId, binding.DeviceId);
      HashSet<Guid> known = customers.Read().Select(x => x.Customer.Id).ToHashSet();
      foreach (InvoiceTestLocalRequest request in buyers) if (known.Add(request.Customer.Id)) customers.SaveInvoiceBuyer(request.Customer);
    }
    InvoiceTestLocalRequest[] pending = cache.Requests.Where(x => x.State is "QUEUED" or "RETRY").Take(1).ToArray();
    Guid[] pdfs = (cache.Result().AutoPrint ?? []).Where(x => cache.CachedPdf(x, false) is null).Take(5).ToArray();
    var result = await InvoiceTestSend<InvoiceSyncResult>(HttpMethod.Post, "/sync", new InvoiceSyncRequest(pending.Select(x => x.Request).ToArray(), pdfs), ct);
    cache.SetConfig(result.Config);
    foreach (var document in result.Documents) cache.Merge(document);
    cache.SetReceivables(result.Receivables);
    foreach (var pdf in result.Pdfs) cache.SavePdf(pdf.OperationId, pdf.Pdf);
    // Each returned error is matched to the request sent in this call by operation id.
    foreach (var error in result.Errors) { var request = pending.Single(x => x.Request.OperationId == error.OperationId); cache.Error(request, error.State, error.Code); }
  }
  public Task<InvoicePaymentOverview> InvoicePaymentOverviewAsync(InvoiceOverviewQuery query, CancellationToken ct) => InvoiceTestSend<InvoicePaymentOverview>(HttpMethod.Post, "/overview", query, ct);
  public async Task ConfirmTrialInvoicePaymentAsync(InvoiceTestLocalCache cache, InvoicePaymentConfirmation request, CancellationToken ct) => cache.SetReceivables(await InvoiceTestSend<InvoiceReceivable[]>(HttpMethod.Post, "/payments", request, ct));
  public async Task InvoiceTestTransitionAsync(InvoiceTestLocalCache cache, Guid operation, string action, CancellationToken ct) {
    // Only the two transitions listed are sent. Any other action throws before a request is made.
    if (action is not ("cancel" or "reconcile")) throw new ArgumentException("INVOICE_TEST_ACTION_INVALID");
    cache.Merge(await InvoiceTestSend<InvoiceTestDocument>(HttpMethod.Post, $"/{operation}/{action}", new { }, ct));
  }
  /// <summary>
  /// Returns a cached PDF when there is one. Otherwise it downloads and saves the PDF, and returns
  /// it with the Base64 content emptied together with the saved file path.
  /// </summary>
  public async Task<(InvoiceTestPdf Pdf, string LocalPath)> InvoiceTestPdfAsync(InvoiceTestLocalCache cache, Guid operation, bool cancellation, CancellationToken ct) {
    if (cache.CachedPdf(operation, cancellation) is { } cached) return cached;
    InvoiceTestPdf pdf = await InvoiceTestSend<InvoiceTestPdf>(HttpMethod.Get, $"/{operation}/pdf?cancellation={cancellation.ToString().ToLowerInvariant()}", null, ct);
    return (pdf with { PdfBase64 = "" }, cache.SavePdf(operation, pdf));
  }
  /// <summary>
  /// Requests with an optional operator token header. They are not retried, and the body uses
  /// default JSON options, not the session's options.
  /// </summary>
  public Task<T> OperatorRequestAsync<T>(HttpMethod method,string path,object? body,string? operatorToken,CancellationToken ct=default){return OperatorRequestCore<T>(method,path,body,operatorToken,ct);}
  async Task<T> OperatorRequestCore<T>(HttpMethod method,string path,object? body,string? operatorToken,CancellationToken ct)
  {
    using HttpRequestMessage request=new(method,path);request.Headers.Authorization=new("Bearer",await GetAccessTokenAsync(ct));request.Headers.Add("X-Jallavan-Sync-Protocol","1");if(operatorToken!=null)request.Headers.Add("X-Jallavan-Operator-Token",operatorToken);if(body!=null)request.Content=JsonContent.Create(body);using HttpResponseMessage response=await client.SendAsync(request,ct);response.EnsureSuccessStatusCode();return await response.Content.ReadFromJsonAsync<T>(Json,ct)??throw new InvalidOperationException("OPERATOR_RESPONSE_INVALID");
  }
  /// <summary>
  /// Watches server changes for the QA editor without a local store. Cursor progress is kept only
  /// in memory.
  /// </summary>
  public Task WatchQaProductChangesAsync(string? cursor,Func<ProductEditorSnapshot,Task>applied,Action<string> connection,CancellationToken ct,Action? saleChanged=null,Action<Guid,decimal,long>? stockChanged=null,Func<IReadOnlyList<PosCategoryProjection>,Task>? categoriesChanged=null,Func<Guid,Task>? productRemoved=null,Action? receiptSettingsChanged=null)
    =>WatchQaProductChangesCoreAsync(null,cursor,applied,connection,ct,saleChanged,stockChanged,categoriesChanged,productRemoved,receiptSettingsChanged);

  /// <summary>
  /// Same watch, but with a local store. Checkpoints are saved there, and inventory and sale
  /// changes update local stock.
  /// </summary>
  public Task WatchQaProductChangesDurablyAsync(TesterLocalOperationalStore local,string? cursor,Func<ProductEditorSnapshot,Task>applied,Action<string> connection,CancellationToken ct,Action? saleChanged=null,Action<Guid,decimal,long>? stockChanged=null,Func<IReadOnlyList<PosCategoryProjection>,Task>? categoriesChanged=null,Func<Guid,Task>? productRemoved=null,Action? receiptSettingsChanged=null)
    =>WatchQaProductChangesCoreAsync(local,cursor,applied,connection,ct,saleChanged,stockChanged,categoriesChanged,productRemoved,receiptSettingsChanged);

  /// <summary>
  /// Alternates a pull from the current cursor with a live event stream, and applies every change
  /// through ApplySequencedAsync so each sequence is handled once. Errors are traced, reported as
  /// RECONNECTING and retried after a wait that doubles from one second up to 30.
  /// </summary>
  async Task WatchQaProductChangesCoreAsync(TesterLocalOperationalStore? durable,string? cursor,Func<ProductEditorSnapshot,Task>applied,Action<string> connection,CancellationToken ct,Action? saleChanged,Action<Guid,decimal,long>? stockChanged,Func<IReadOnlyList<PosCategoryProjection>,Task>? categoriesChanged,Func<Guid,Task>? productRemoved,Action? receiptSettingsChanged)
  {
    var remote=new TesterCentralProductGateway(client,this,release);
    string? current=NormalizeSyncCursor(cursor);long sequence=EfCentralSyncService.DecodeCursor(current);
    async Task ApplySequencedAsync(SyncChangeEnvelope change)
    {
      // Anything at or below the last handled sequence is ignored. This removes overlap between
      // the pull and the stream.
      if(change.Sequence<=sequence)return;
      if(change.RecordKind is "PRODUCT" or "PRODUCT_COMMERCE")
      {using(var productPayload=JsonDocument.Parse(change.PayloadJson))
       {
       // A product payload with INACTIVE status is reported as removed without fetching details.
       if(productPayload.RootElement.TryGetProperty("Status",out var lifecycle)&&lifecycle.GetString()=="INACTIVE")
       {if(productRemoved is not null)await productRemoved(change.EntityId);await AdvanceAsync(change.Sequence);return;}
      // A PRODUCT change without an image reference in its payload is skipped when the store
      // already has that server version, because a fetch would return nothing new.
      if(change.RecordKind=="PRODUCT"&&!productPayload.RootElement.EnumerateObject().Any(x=>x.Name.Equals("ImageReference",StringComparison.OrdinalIgnoreCase))&&durable is not null&&await durable.HasServerProductVersionAsync(change.EntityId,change.EntityVersion,ct)){await AdvanceAsync(change.Sequence);return;}}
      // A 404 on fetch means the product is gone and is reported as removed. Other fetch errors
      // propagate and cause a reconnect.
      int notFound=0;try{var snapshot=await remote.GetAsync(change.EntityId,ct);await applied(snapshot);}catch(TesterCentralApiException api)when(api.ResponseStatusCode==System.Net.HttpStatusCode.NotFound){notFound=1;}
      if(notFound==1&&productRemoved is not null)await productRemoved(change.EntityId);
      }
      if(durable is not null&&change.RecordKind is "PRODUCT_INVENTORY" or "SALE")
        await ApplyRealtimeChangeAsync(durable,remote,change,EfCentralSyncService.EncodeCursor(change.Sequence),_=>{},ct);
      if(change.RecordKind=="RECEIPT_SETTINGS")receiptSettingsChanged?.Invoke();
      if(change.RecordKind=="CATEGORY"&&categoriesChanged is not null)await categoriesChanged(await remote.CategoriesAsync(ct));
      // Stock callbacks fire only for this binding's store. Sales, exchanges and inventory changes
      // tied to a sale also raise the sale callback.
      if(change.RecordKind=="PRODUCT_INVENTORY")
      {using var document=JsonDocument.Parse(change.PayloadJson);var stock=JsonSerializer.Deserialize<QaStockChange>(document.RootElement,Json);if(stock is not null&&stock.StoreId==binding.StoreId)stockChanged?.Invoke(change.EntityId,stock.Quantity,change.EntityVersion);}if(change.RecordKind is "SALE" or "POS_EXCHANGE"||
          change.RecordKind=="PRODUCT_INVENTORY"&&change.PayloadJson.Contains("\"saleId\"",StringComparison.OrdinalIgnoreCase))saleChanged?.Invoke();
      await AdvanceAsync(change.Sequence);
    }
    // Saves the checkpoint to the durable store when there is one, then moves the in-memory
    // sequence forward.
    async Task AdvanceAsync(long next)
    {if(durable is not null)await durable.AdvanceCheckpointAsync(EfCentralSyncService.EncodeCursor(next),next,ct);sequence=next;}
    const int size=200;TimeSpan wait=TimeSpan.FromSeconds(1);
    while(!ct.IsCancellationRequested)
    {try{string token=await GetAccessTokenAsync(ct)??throw new UnauthorizedAccessException("TESTER_DEVICE_TOKEN_REQUIRED");using CancellationTokenSource attempt=CancellationTokenSource.CreateLinkedTokenSource(ct);
      string path="api/v1/sync/pull?pageSize="+size+(string.IsNullOrWhiteSpace(current)?"":"&cursor="+Uri.EscapeDataString(current));
      // Each pass pulls one page of 200 from the current cursor before opening the stream.
      var page=await SendAsync<SyncPullPage>(HttpMethod.Get,path,null,ct);
      if(page.RequiresResync){token=await GetAccessTokenAsync(ct)??throw new UnauthorizedAccessException("TESTER_DEVICE_TOKEN_REQUIRED");}
      else if(page.Items.Count>0){
        foreach(var change in page.Items)
        {await ApplySequencedAsync(change);sequence=change.Sequence;current=EfCentralSyncService.EncodeCursor(sequence);}
      }
      // On a resync reply the cursor jumps to the server's next cursor. The stream always opens at
      // the page's next cursor.
      current=page.RequiresResync?page.NextCursor:current;wait=TimeSpan.FromSeconds(1);
      using HttpRequestMessage request=new(HttpMethod.Get,"api/v1/sync/events?transport=sse"+(string.IsNullOrWhiteSpace(page.NextCursor)?"":"&cursor="+Uri.EscapeDataString(page.NextCursor)));
      request.Headers.Authorization=new("Bearer",token);request.Headers.Add("X-Jallavan-Sync-Protocol","1");
      using HttpResponseMessage response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);Interlocked.Increment(ref requestCount);response.EnsureSuccessStatusCode();
      connection?.Invoke("LISTENING");await using Stream stream=await response.Content.ReadAsStreamAsync(ct);using StreamReader reader=new(stream);
      while(!ct.IsCancellationRequested)
      {string? line=await reader.ReadLineAsync(ct);if(line is null)break;if(!line.StartsWith("data: ",StringComparison.Ordinal))continue;
      var change=JsonSerializer.Deserialize<SyncChangeEnvelope>(line[6..],Json)??throw new InvalidOperationException("WEBSHOP_EVENT_INVALID");
      await ApplySequencedAsync(change);sequence=change.Sequence;current=EfCentralSyncService.EncodeCursor(sequence);}
    }catch(OperationCanceledException)when(ct.IsCancellationRequested){break;}
    catch(Exception exception){connection?.Invoke("RECONNECTING");string?status=exception is TesterCentralApiException api?((int)api.ResponseStatusCode).ToString():null;System.Diagnostics.Trace.WriteLine(exception.Message+(status==null?"":" HTTP "+status));await Task.Delay(wait,ct);wait=TimeSpan.FromSeconds(Math.Min(30,wait.TotalSeconds*2));}
  }
  }

  /// <summary>
  /// Looks for the inventory change written for a QA stock adjustment. The expected operation id is
  /// the first 16 bytes of SHA-256 over the adjustment's operation id bytes followed by a fixed
  /// label. It returns null for no cursor, a resync reply, or no match by the end of the feed.
  /// </summary>
  public async Task<PosInventoryAdjustmentResult?> FindQaStockCommitAsync(PosInventoryAdjustment adjustment,string? cursor,CancellationToken ct)
  {
    byte[] operation=adjustment.OperationId.ToByteArray(),label=Encoding.UTF8.GetBytes("inventory-projection");int target=0;
    byte[] source=new byte[operation.Length+label.Length];new ReadOnlySpan<byte>(operation).CopyTo(source.AsSpan(target,operation.Length));target+=operation.Length;new ReadOnlySpan<byte>(label).CopyTo(source.AsSpan(target,label.Length));target+=label.Length;
    Guid projectionOperation=new(SHA256.HashData(source)[..16]);
    string? current=NormalizeSyncCursor(cursor);if(current is null)return null;
    // A match must also be a PRODUCT_INVENTORY change for this product, this device and this
    // store. The result has an empty id and the committed quantity as both quantity values.
    while(true){int size=200;string path="api/v1/sync/pull?pageSize="+size+"&cursor="+Uri.EscapeDataString(current);var page=await SendAsync<SyncPullPage>(HttpMethod.Get,path,null,ct);if(page.RequiresResync)return null;foreach(var change in page.Items){if(change.RecordKind!="PRODUCT_INVENTORY"||change.EntityId!=adjustment.ProductId||change.OriginDeviceId!=binding.DeviceId||change.OriginStoreId!=binding.StoreId||change.OperationId!=projectionOperation)continue;var stock=JsonSerializer.Deserialize<QaStockChange>(change.PayloadJson,Json);if(stock?.StoreId==binding.StoreId)return new(Guid.Empty,adjustment.ProductId,stock.Quantity,stock.Quantity,change.EntityVersion,true);}current=page.NextCursor;if(!page.HasMore)return null;}
  }

  const string HandshakeFailure = "TESTER_DEVICE_HANDSHAKE_FAILED_HTTP_";
  /// <summary>
  /// The path uses the current release namespace, not the session's, because the static reader has
  /// no session.
  /// </summary>
  static string ReceiptSettingsPath(Guid tenant,Guid store)=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"JALLAVAN","POS",PosReleaseIdentity.Current.Namespace,$"receipt-settings-{tenant:N}-{store:N}.json");
  /// <summary>
  /// Reads and writes both use default serializer options, so the cached file round-trips. A
  /// profile for another tenant or store gives null.
  /// </summary>
  public static PosReceiptSettings? ReadCachedReceiptSettings(Guid tenant,Guid store){string path=ReceiptSettingsPath(tenant,store);if(!File.Exists(path))return null;var profile=JsonSerializer.Deserialize<CachedReceiptProfile>(File.ReadAllText(path));return profile?.TenantId==tenant&&profile.StoreId==store?profile.Settings:null;}
  /// <summary>
  /// A named local mutex per tenant and store keeps processes from writing the same file at once.
  /// An abandoned mutex still counts as acquired.
  /// </summary>
  void CacheReceiptSettings(PosReceiptSettings settings){
    string path=ReceiptSettingsPath(binding.TenantId,binding.StoreId);
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    using var lock_=new Mutex(false,@"Local\JallavanReceiptSettings-"+binding.TenantId.ToString("N")+"-"+binding.StoreId.ToString("N"));
    try{lock_.WaitOne();}catch(AbandonedMutexException){}
    try{
      long? existing=ReadCachedReceiptSettings(binding.TenantId,binding.StoreId)?.Version;
      // An older incoming version is not saved. Example: cached 7, incoming 5 is skipped, while
      // equal or newer versions are written. No cached file means null, and the comparison is then
      // false.
      if(existing>settings.Version)return;
      string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
      // The write goes to a temporary file that is moved into place, and the temporary file is
      // deleted if the move did not happen.
      try{File.WriteAllText(temp,JsonSerializer.Serialize(new CachedReceiptProfile(binding.TenantId,binding.StoreId,settings)));File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);}
    }finally{lock_.ReleaseMutex();}
  }
  /// <summary>
  /// Both the read and the save cache the server's reply, so the cached settings follow the
  /// server's version.
  /// </summary>
  public async Task<PosReceiptSettings> ReadQaReceiptSettingsAsync(CancellationToken ct){var value=await SendAsync<PosReceiptSettings>(HttpMethod.Get,"api/v1/pos/receipt-settings",null,ct);CacheReceiptSettings(value);return value;}
  public async Task<PosReceiptSettings> SaveQaReceiptSettingsAsync(PosReceiptSettingsSave request,CancellationToken ct){var value=await SendAsync<PosReceiptSettings>(HttpMethod.Put,"api/v1/pos/receipt-settings",request,ct);CacheReceiptSettings(value);return value;}
}
