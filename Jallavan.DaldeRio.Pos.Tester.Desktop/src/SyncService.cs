/*
 * Keeps a point-of-sale terminal's product catalog and sales in step with a server. Local product
 * edits are diffed against per-EAN baselines, the last values believed to match the server, and
 * queued as patches alongside sales in a pending list that is persisted after every change. A
 * background loop runs every two seconds: it starts an upload flush, fetches the full catalog
 * once, pulls cursor-paged changes and fetches missing product images. Products the server rejects
 * are flagged with an error and wait until CompareProduct and ResolveProduct settle them. The
 * pending list is also the lock for all shared dictionaries, and `_gate` keeps flushing and
 * resolution from overlapping.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Collections.Concurrent;

namespace DorleNix;

public sealed class SyncService : IDisposable
{
    private readonly Storage _storage;
    private readonly HttpClient _http;
    private readonly PosUser _user;
    /// <summary>
    /// Queued sales and product patches in send order; also the lock object guarding the baseline,
    /// version and retry dictionaries.
    /// </summary>
    private readonly List<PendingSync> _pending;

    /// <summary>
    /// The baselines file lives in the same directory as the pending-sync file.
    /// </summary>
    private string BaselinePath => Path.Combine(Path.GetDirectoryName(_storage.PendingSyncPath)!, "product-sync-baselines.json");

    /// <summary>
    /// Single permit: FlushAsync only tries to take it and gives up at once, while ResolveProduct
    /// waits for it, so a resolution never runs during an upload pass.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Per EAN, the field values the next edit is diffed against; after a local edit this is the
    /// queued state, not the server's.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, JsonElement>> _baselines = new();
    private readonly Dictionary<string, long> _baselineVersions = new();
    /// <summary>
    /// Pending item mapped to the Environment.TickCount64 value before which it is not sent again.
    /// </summary>
    private readonly Dictionary<PendingSync, long> _retryAfter = new();
    private readonly SyncState _state;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Products whose image file is missing locally, keyed by EAN and waiting for
    /// DownloadImagesAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, ProductDto> _images = new();
    /// <summary>
    /// Tick count of the last download attempt per EAN, so the least recently tried images go
    /// first.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _imageAttempts = new();
    private readonly SemaphoreSlim _imageGate = new(1, 1);
    /// <summary>
    /// Highest version the server reported per EAN after accepting a patch; Receive ignores
    /// anything older.
    /// </summary>
    private readonly Dictionary<string, long> _savedVersions = new();

    public SyncService(Storage storage, HttpClient? client = null, PosUser? user = null, bool noPersistence = false)
    {
        _storage = storage;
        _http = client ?? PosAccount.Client();
        _user = user ?? PosAccount.Current;
        // Without persistence the queue starts empty and nothing is loaded from or saved to disk.
        if (noPersistence) { _pending = new(); _state = new() { TerminalId = $"POS/{_user.Username}" }; return; }
        _pending = storage.Load<PendingSync>(storage.PendingSyncPath);
        foreach (var b in storage.Load<ProductBaseline>(BaselinePath)) { _baselines[b.Ean] = b.Fields; _baselineVersions[b.Ean] = b.Version; }
        // Queued post-edit values override the stored baselines, so an edit made after a restart
        // diffs against what is already queued instead of sending the same change again.
        foreach (var open in _pending.Where(x => x.Kind == "product" && x.After != null)) _baselines[open.Id] = open.After!;
        _state = storage.Load<SyncState>(storage.SyncStatePath).FirstOrDefault() ?? new SyncState();
        _state.TerminalId = $"POS/{_user.Username}";
        SaveState();
    }

    public event Action<bool>? ConnectionChanged;
    public event Action<string>? SyncDiagnostic;
    public event Action<List<Product>>? ProductsReceived;
    /// <summary>
    /// Takes a snapshot of the local products and starts the loop without awaiting it; Dispose
    /// cancels it through `_cts`.
    /// </summary>
    public void Start(IEnumerable<Product> localProducts)
    {
        _cts = new CancellationTokenSource();
        _ = RunAsync(localProducts.ToList(), _cts.Token);
    }

    public void QueueSale(SaleRecord sale)
    {
        // The payload embeds the whole sale plus a line list that leaves out DRS lines and EANs
        // starting with "OPEN:".
        var payload = new
        {
            id = sale.Id,
            terminalId = sale.TerminalId,
            employeeId = sale.EmployeeId,
            employeeName = sale.EmployeeName,
            createdAt = sale.CreatedAt,
            paymentMethod = sale.PaymentMethod,
            total = sale.Total,
            sale,
            lines = sale.Lines.Where(x => !x.IsDrs && !x.Ean.StartsWith("OPEN:", StringComparison.OrdinalIgnoreCase)).Select(x => new { ean = x.Ean, quantity = x.Quantity, unitPrice = x.DiscountedPrice, total = x.Total }).ToList()
        };
        // Queue ignores a sale whose id is already queued, so queuing the same sale twice sends it
        // once.
        Queue("sale", sale.Id, payload);
    }

    public void QueueProducts(IEnumerable<Product> products)
    {
        // Pseudo products are skipped: blank EANs, the "OPEN:" and "NOEAN:" prefixes and the
        // literal "DRS".
        var list = products.Where(x => !string.IsNullOrWhiteSpace(x.Ean) && !x.Ean.StartsWith("OPEN:") && !x.Ean.StartsWith("NOEAN:") && x.Ean != "DRS").ToList();
        lock (_pending)
        {
            foreach (var p in list)
            {
                var after = ProductPatch.Values(p);
                // A product that has a server version but no baseline cannot be diffed; it is
                // queued as a full payload with no After and a non-empty Error, which CanSend
                // refuses, so it waits for ResolveProduct.
                if (!_baselines.TryGetValue(p.Ean, out var before) && p.Version > 0)
                {
                    _pending.Add(new() { Kind="product", Id=p.Ean, ActorId=_user.Id, Json=JsonSerializer.Serialize(ProductPayload(p),_json), Error="Missing baseline / Thiếu dữ liệu gốc: cần đối chiếu" });
                    continue;
                }
                // imageData is only set when the local image file's hash differs from ImageHash;
                // it is a data URL, so the part after the comma is the base64 body whose hash
                // becomes the imageHash field.
                var image = JsonSerializer.SerializeToElement(ProductPayload(p),_json).GetProperty("imageData").GetString();
                if (image != null)
                {
                    var hash=Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(image.Split(',')[1]))).ToLowerInvariant();
                    after["imageHash"]=JsonSerializer.SerializeToElement(hash);
                }
                var changes = ProductPatch.Diff(before ?? new Dictionary<string, JsonElement>(), after);
                // With no new image, imageHash is dropped so the patch never claims an image
                // change it cannot upload.
                if (image == null) changes.Remove("imageHash");
                // Only the "chief" role may change webshopEnabled; for anyone else that change is
                // dropped without notice.
                if (_user.Role != "chief") changes.Remove("webshopEnabled");
                if (changes.Count == 0) continue;
                // Expected holds the baseline values of the changed fields. For example, baseline
                // price 100 edited to 120 gives changes {price:120} and expected {price:100}; a
                // new product sends an empty expected.
                var expected=before==null?new Dictionary<string,JsonElement>():before.Where(x=>changes.ContainsKey(x.Key)).ToDictionary(x=>x.Key,x=>x.Value);
                // Expected values supplied by the edit override the baseline ones for changed
                // fields and are used once, then cleared.
                if(p.EditExpected!=null)foreach(var x in p.EditExpected)if(changes.ContainsKey(x.Key))expected[x.Key]=x.Value;
                p.EditExpected=null;
                // create is true when no baseline exists, and the image data is attached only when
                // imageHash is among the changes.
                var patch = new { baseVersion=3, clientMutationId=Guid.NewGuid().ToString(), create=before==null,changes,expected,image=changes.ContainsKey("imageHash")?image:null };
                _pending.Add(new() { Kind="product", Id=p.Ean, ActorId=_user.Id, After=after, Json=JsonSerializer.Serialize(patch, _json) });
                // The baseline moves to the queued values, so a second edit before upload produces
                // only the further difference.
                _baselines[p.Ean]=after;
            }
            // The queue is written to disk before the upload is attempted, so a crash does not
            // lose the edit.
            _storage.Save(_storage.PendingSyncPath, _pending);
        }
        _ = TryFlushAsync();
    }
    private void Queue(string kind, string id, object payload)
    {
        lock (_pending)
        {
            // Product entries replace any earlier entry for the same id; sales are deduplicated by
            // id instead.
            if (kind == "product") _pending.RemoveAll(x => x.Kind == kind && x.Id == id);
            if (kind == "sale" && _pending.Any(x => x.Kind == kind && x.Id == id)) return;
            _pending.Add(new()
            {
                Kind = kind,
                Id = id,
                Json = JsonSerializer.Serialize(payload, _json)
            });
            _storage.Save(_storage.PendingSyncPath, _pending);
        }
        _ = TryFlushAsync();
    }

    private async Task RunAsync(List<Product> local, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // The flush is started without awaiting it, so queued uploads proceed even if the
            // catalog calls below fail.
            _ = TryFlushAsync();
            // After a successful fetch, product entries that CanSend refuses are reported, showing
            // the first one's id and error.
            try { await InitialSyncAsync(local, token); await PullAsync(token); ConnectionChanged?.Invoke(true); lock(_pending){var bad=_pending.Where(x=>x.Kind=="product"&&(x.After==null||x.Error!="")).ToList();if(bad.Count>0)SyncDiagnostic?.Invoke($"{bad.Count} cần đối chiếu / ellenőrzés · {bad[0].Id} · {bad[0].Error}");}}
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch(Exception ex){ ConnectionChanged?.Invoke(false);SyncDiagnostic?.Invoke("POS sync: "+SafeError(ex)); }
            // Image downloads run in the background and skip themselves if a previous run is still
            // busy.
            _ = DownloadImagesAsync(token);
            try { await Task.Delay(TimeSpan.FromSeconds(2), token); } catch (OperationCanceledException) { break; }
        }
    }

    private async Task InitialSyncAsync(List<Product> local, CancellationToken token)
    {
        // Reset to false by FlushAsync when a post-upload refresh fails, which forces a full
        // catalog fetch on the next pass.
        if (_initialized) return;
        // A null body is treated as an empty response, so the cursor becomes 0.
        var initial = await _http.GetFromJsonAsync<ProductResponse>("v2/pos/catalog", _json, token) ?? new();
        Receive(initial);
        _state.Cursor = initial.Cursor;
        SaveState();
        _initialized = true;
    }

    /// <summary>
    /// Reduces an exception to "HTTP &lt;code&gt;", "timeout" or the exception type name, so no
    /// message text reaches the diagnostic event.
    /// </summary>
    private static string SafeError(Exception ex)=>ex is HttpRequestException h&&h.StatusCode.HasValue?"HTTP "+((int)h.StatusCode).ToString():ex is OperationCanceledException?"timeout":ex.GetType().Name;
    /// <summary>
    /// Cancellation is swallowed; other failures become a diagnostic instead of an unobserved task
    /// fault.
    /// </summary>
    private async Task TryFlushAsync(){try{await FlushAsync(_cts?.Token??CancellationToken.None);}catch(OperationCanceledException){}catch(Exception ex){SyncDiagnostic?.Invoke("POS upload: "+SafeError(ex));}}

    /// <summary>
    /// True when the given version is below the version the server last confirmed for this EAN.
    /// </summary>
    public bool IsOlderThanSaved(string ean,long version){lock(_pending)return _savedVersions.TryGetValue(ean,out var saved)&&version<saved;}
    private async Task FlushAsync(CancellationToken token)
    {
        // If another flush holds the gate this call returns immediately; the running loop picks up
        // new items because it repeats until nothing is sendable.
        if (!await _gate.WaitAsync(0, token)) return;
        try
        {
            while (true)
            {
                // Retry markers for items no longer queued are removed so the dictionary does not
                // grow.
                lock(_pending)foreach(var dead in _retryAfter.Keys.Where(x=>!_pending.Contains(x)).ToList())_retryAfter.Remove(dead);
                PendingSync? item;
                // Picks one sendable item: only the first queued entry per product EAN, so patches
                // for one product go out in order; items still backing off are skipped, and
                // products go before sales.
                lock (_pending)
                    item = _pending
                        .Where(CanSend)
                        .Where(x => x.Kind != "product" || _pending.First(y => y.Kind=="product" && y.Id == x.Id) == x)
                        .Where(x => !_retryAfter.TryGetValue(x, out var until) || until <= Environment.TickCount64)
                        .OrderBy(x => x.Kind == "product" ? 0 : 1)
                        .FirstOrDefault();
                if (item is null) return;
                using var content = new StringContent(item.Json, Encoding.UTF8, "application/json");
                using var response = item.Kind == "sale"
                    ? await _http.PostAsync("v1/pos/sales", content, token)
                    : await _http.PutAsync($"v1/products/{Uri.EscapeDataString(item.Id)}", content, token);
                if (!response.IsSuccessStatusCode)
                {
                    // Any failure holds this item back for 30 seconds.
                    _retryAfter[item] = Environment.TickCount64 + 30000;
                    // For these product statuses the reason, plus the server's "fields" detail
                    // when present, is stored as Error, which blocks the item in CanSend until it
                    // is resolved.
                    if(item.Kind=="product" && response.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Conflict or System.Net.HttpStatusCode.UnprocessableEntity or System.Net.HttpStatusCode.UpgradeRequired)
                    {var reason="HTTP "+(int)response.StatusCode;try{var error=await response.Content.ReadFromJsonAsync<JsonElement>(_json,token);if(error.TryGetProperty("fields",out var fields))reason+=" · "+fields.ToString();}catch{} lock(_pending){item.Error=reason;_storage.Save(_storage.PendingSyncPath,_pending);}}
                    int count; lock(_pending)count=_pending.Count;
                    SyncDiagnostic?.Invoke($"{count} pending · {item.Kind}: {item.Id} · HTTP {(int)response.StatusCode}");
                    // After these statuses the loop moves on to other items because this one is
                    // now blocked or backing off; any other failure, including 5xx or 401, ends
                    // the flush until the next pass.
                    if (response.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Conflict or System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.UnprocessableEntity) continue;
                    return;
                }
                ProductDto? accepted = null;
                if (item.Kind == "product")
                {
                    var responsePatch=await response.Content.ReadFromJsonAsync<JsonElement>(_json,token);
                    // Keeps the larger of the stored and returned versions, so a late response
                    // cannot lower it.
                    if(responsePatch.TryGetProperty("version",out var vv))lock(_pending)_savedVersions[item.Id]=Math.Max(_savedVersions.GetValueOrDefault(item.Id),vv.GetInt64());
                    // A response that carries "name" is taken as an accepted product, which
                    // triggers a fresh read below.
                    if(responsePatch.TryGetProperty("name",out _))accepted=JsonSerializer.Deserialize<ProductDto>(responsePatch,_json);
                }
                // The item is removed and saved before the refresh, so a failed refresh cannot
                // cause a second upload.
                lock (_pending) { _pending.Remove(item); _storage.Save(_storage.PendingSyncPath, _pending); }
                // The refreshed product must carry the same EAN; any failure clears
                // `_initialized`, so the next loop pass fetches the full catalog again.
                if (accepted != null){try{var fresh=await _http.GetFromJsonAsync<ProductDto>("v3/products/"+Uri.EscapeDataString(item.Id),_json,token);if(fresh==null||fresh.Ean!=item.Id)throw new IOException("Invalid refresh");Receive(new ProductResponse{Products=new(){fresh}});}catch{_initialized=false;}}
                _retryAfter.Remove(item);
                int count2; lock(_pending)count2=_pending.Count;
                SyncDiagnostic?.Invoke($"{count2} pending");
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// At most eight pages per pass, with the cursor saved after each page so an interrupted pull
    /// resumes where it stopped.
    /// </summary>
    private async Task PullAsync(CancellationToken token)
    {
        var page = 0;
        while (page < 8)
        {
            var result = await _http.GetFromJsonAsync<ProductResponse>($"v2/pos/changes?since={_state.Cursor}", _json, token);
            if (result == null) throw new IOException("Empty POS sync response");
            Receive(result);
            _state.Cursor = result.Cursor;
            SaveState();
            if (!result.HasMore) break;
            page++;
        }
    }

    public event Action<string,string,string>? ImageReceived;
    private string ImageFile(string hash) => Path.Combine(_storage.ImagesDirectory, hash + ".jpg");
    private void Receive(ProductResponse result)
    {
        if (result.Products.Count == 0) return;
        var received=result.Products.Select(ToProduct).ToList();
        // Baselines change only for products with no queued patch whose version is not below the
        // known baseline or saved version; for example, baseline version 5 and incoming 4 is
        // skipped. The file is rewritten only if something changed.
        lock(_pending){bool found=false;foreach(var p in received){if(_pending.Any(x=>x.Kind=="product"&&x.Id==p.Ean))continue;if(p.Version<(_baselineVersions.TryGetValue(p.Ean,out var bv)?bv:0)||p.Version<_savedVersions.GetValueOrDefault(p.Ean))continue;_baselines[p.Ean]=ProductPatch.Values(p);_baselineVersions[p.Ean]=p.Version;found=true;}if(found)_storage.Save(BaselinePath,_baselines.Select(x=>new ProductBaseline{Ean=x.Key,Fields=x.Value,Version=_baselineVersions.GetValueOrDefault(x.Key)}));}
        var dto=result.Products.ToDictionary(x=>x.Ean);
        foreach (var p in received)
        {
            // Only 64 lowercase hex characters are accepted, which also keeps the hash safe to use
            // as a file name; products without a hash arrive as "" and are skipped.
            if (!Regex.IsMatch(p.ImageHash, "^[a-f0-9]{64}$")) continue;
            var file=ImageFile(p.ImageHash);
            // An existing file is linked straight away; otherwise the image is queued for download
            // unless the product is deleted.
            if(File.Exists(file))p.ImagePath=file;else if(!p.IsDeleted)_images[p.Ean]=dto[p.Ean];
        }
        // Subscribers get every received product, including those whose baseline was not updated.
        ProductsReceived?.Invoke(received);
    }

    private async Task DownloadImagesAsync(CancellationToken token)
    {
        // Returns at once if another download run is active.
        if (!await _imageGate.WaitAsync(0)) return;
        try
        {
            // At most two downloads per pass, starting with images never tried or tried longest
            // ago.
            foreach (var job in _images.ToArray().OrderBy(x=>_imageAttempts.GetValueOrDefault(x.Key)).Take(2))
            {
                if (token.IsCancellationRequested) return;
                // The attempt time is recorded before the pending check, so images skipped for
                // pending edits move to the back of the order.
                _imageAttempts[job.Key]=Environment.TickCount64;
                if (HasPending(job.Key)) continue;
                try
                {
                    using var response = await _http.GetAsync($"v1/products/{Uri.EscapeDataString(job.Key)}/image", token);
                    response.EnsureSuccessStatusCode();
                    var bytes = await response.Content.ReadAsByteArrayAsync(token);
                    // Bodies over 3 MiB are rejected, and the catch below leaves the job queued.
                    if (bytes.Length > 3 * 1024 * 1024) throw new IOException("Image size limit");
                    var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
                    // A body whose hash does not match the expected one is not saved; the job
                    // stays queued for a later pass.
                    if (hash != job.Value.ImageHash) continue;
                    var file = ImageFile(hash);
                    // Writing to a temporary file and then moving it over the target means a
                    // partly written image never appears under its final name.
                    await File.WriteAllBytesAsync(file + ".tmp", bytes, token);
                    File.Move(file + ".tmp", file, true);
                    // Removes the job only if the entry still holds this same DTO; if Receive
                    // queued a newer one meanwhile, that one stays.
                    _images.TryRemove(job);
                    ImageReceived?.Invoke(job.Key, hash, file);
                }
                catch (OperationCanceledException) { return; }
                catch { /* keep dirty marker and retry later */ }
            }
        }
        finally { _imageGate.Release(); }
    }

    private bool CanSend(PendingSync item)
    {
        // A product entry can be sent only with post-edit values, no recorded error, and the
        // current user as its author.
        if (item.Kind == "product") return item.After != null && item.Error=="" && item.ActorId == _user.Id;
        if (item.Kind != "sale") return true;
        using var doc = JsonDocument.Parse(item.Json);
        // A sale can be sent when it names no employee or names the current user; kinds other than
        // product and sale always pass.
        return !doc.RootElement.TryGetProperty("employeeId", out var employee)
            || employee.ValueKind == JsonValueKind.Null || employee.GetInt64() == _user.Id;
    }
    private void SaveState() => _storage.Save<SyncState>(_storage.SyncStatePath, [_state]);
    private static object ProductPayload(Product p)
    {
        string? imageData = null;
        // The image is embedded only when the file's hash differs from the synced ImageHash,
        // meaning the picture was changed locally.
        if (!string.IsNullOrWhiteSpace(p.ImagePath) && File.Exists(p.ImagePath))
        {
            try
            {
                var bytes=File.ReadAllBytes(p.ImagePath);
                if(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant()!=p.ImageHash)
                {
                // The media type is taken from the PNG signature or a "WEBP" tag at offset 8, with
                // JPEG as the fallback.
                var mediaType = bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4e && bytes[3] == 0x47 ? "image/png"
                    : bytes.Length >= 12 && Encoding.ASCII.GetString(bytes, 8, 4) == "WEBP" ? "image/webp" : "image/jpeg";
                imageData = $"data:{mediaType};base64,{Convert.ToBase64String(bytes)}";
                }
            }
            catch { /* Ảnh hỏng không được làm mất sản phẩm */ }
        }
        return new
        {
            ean = p.Ean,
            name = p.Name,
            price = p.Price,
            category = p.Category,
            amount = p.Amount,
            unit = p.Unit,
            hasDrs = p.HasDrs || p.Name.Contains("DRS", StringComparison.OrdinalIgnoreCase),
            webshopEnabled = p.WebshopEnabled,
            webshopCategories = p.WebshopCategories,
            packageEan = string.IsNullOrWhiteSpace(p.PackageEan) ? null : p.PackageEan,
            packageQuantity = string.IsNullOrWhiteSpace(p.PackageEan) || p.PackageQuantity <= 1 ? (int?)null : p.PackageQuantity,
            drsQuantity = Math.Max(1, p.DrsQuantity),
            stock = p.Stock == p.SyncedStock ? (int?)null : Math.Max(0, p.Stock),
            version = p.Version,
            imageData
        };
    }
    /// <summary>
    /// Stock and SyncedStock both take the clamped server value, so a freshly received product
    /// carries no pending stock change.
    /// </summary>
    private static Product ToProduct(ProductDto p) => new()
    {
        Ean = p.Ean,
        Name = p.Name,
        Price = p.Price,
        Category = p.Category,
        Amount = p.Amount,
        Unit = p.Unit,
        HasDrs = p.HasDrs || p.Name.Contains("DRS", StringComparison.OrdinalIgnoreCase),
        WebshopEnabled = p.WebshopEnabled,
        WebshopCategories = p.WebshopCategories ?? new(),
        PackageEan = p.PackageEan,
        PackageQuantity = string.IsNullOrWhiteSpace(p.PackageEan) || p.PackageQuantity <= 1 ? 0 : p.PackageQuantity,
        DrsQuantity = Math.Max(1, p.DrsQuantity),
        Stock = Math.Max(0, p.Stock),
        SyncedStock = Math.Max(0, p.Stock),
        Version = p.Version,
        IsDeleted = p.DeletedAt.HasValue,
        IsLocal = false,
        ImageHash = p.ImageHash ?? ""
    };

    /// <summary>
    /// Stops the background loop and any flush using the same token.
    /// </summary>
    public void Dispose() => _cts?.Cancel();

    public bool HasPending(string ean) { lock (_pending) return _pending.Any(x => x.Kind == "product" && x.Id == ean); }

    /// <summary>
    /// Returns copies of the product entries; entries without post-edit values are labelled as
    /// legacy data needing review.
    /// </summary>
    public List<PendingSync> PendingProducts(){lock(_pending)return _pending.Where(x=>x.Kind=="product").Select(x=>new PendingSync{Id=x.Id,Json=x.Json,Error=x.After==null?"Legacy / Bản cũ cần đối chiếu":x.Error,ActorId=x.ActorId,After=x.After}).ToList();}

    /// <summary>
    /// Produces the exact indented JSON that ResolveProduct compares against its preview argument.
    /// </summary>
    public async Task<string>CompareProduct(string ean)
    {var current=await _http.GetFromJsonAsync<ProductDto>("v3/products/"+Uri.EscapeDataString(ean),_json);return JsonSerializer.Serialize(ProductPatch.Values(ToProduct(current!)),new JsonSerializerOptions{WriteIndented=true});}

    public async Task ResolveProduct(string ean,bool keepLocal,string preview)
    {
        // Waits for the gate so no upload runs while the queue for this EAN is rewritten.
        await _gate.WaitAsync();
        try
        {
        var fresh=await _http.GetFromJsonAsync<ProductDto>("v3/products/"+Uri.EscapeDataString(ean),_json)??throw new IOException("Missing product");
        var remote=ProductPatch.Values(ToProduct(fresh));
        // If the server changed since the comparison was shown, resolving stops and the comparison
        // must be reopened.
        if(JsonSerializer.Serialize(remote,new JsonSerializerOptions{WriteIndented=true})!=preview)throw new InvalidOperationException("Server changed: reopen comparison / Máy chủ vừa thay đổi: hãy mở lại đối chiếu");
        lock(_pending)
        {
        // Only the "chief" role may resolve entries queued by another user.
        var items=_pending.Where(x=>x.Kind=="product"&&x.Id==ean).ToList();if(items.Count==0)return;if(items.Any(x=>x.ActorId!=_user.Id)&&_user.Role!="chief")throw new InvalidOperationException("Chief required / Cần quản lý chính");
        var changes=new Dictionary<string,JsonElement>();string? image=null;
        if(keepLocal)
        {
        if(items.Any(x=>x.After==null))throw new InvalidOperationException("Legacy data: review and edit manually / Dữ liệu cũ: đối chiếu rồi sửa thủ công");
        // The changes of all queued entries are merged in queue order, so later values win; for
        // example, a price edit then a name edit becomes one patch with both.
        foreach(var item in items){using var doc=JsonDocument.Parse(item.Json);foreach(var p in doc.RootElement.GetProperty("changes").EnumerateObject())changes[p.Name]=p.Value.Clone();if(doc.RootElement.TryGetProperty("image",out var im)&&im.ValueKind==JsonValueKind.String)image=im.GetString();}
        if(_user.Role!="chief"&&changes.ContainsKey("webshopEnabled"))throw new InvalidOperationException("Chief required / Cần quản lý chính");
        }
        var history=Path.Combine(Path.GetDirectoryName(_storage.PendingSyncPath)!,"sync-resolved-history.json");
        // Resolved entries are appended to a history file before being dropped from the queue.
        var h=_storage.Load<PendingSync>(history);h.AddRange(items);_storage.Save(history,h);
        _pending.RemoveAll(x=>x.Kind=="product"&&x.Id==ean);
        if(keepLocal&&changes.Count>0)
        {
        // Keeping local changes rebases them onto the current server values, which become the new
        // expected values.
        var expected=remote.Where(x=>changes.ContainsKey(x.Key)).ToDictionary(x=>x.Key,x=>x.Value);
        var after=new Dictionary<string,JsonElement>(remote);foreach(var c in changes)after[c.Key]=c.Value;
        _pending.Add(new(){Kind="product",Id=ean,ActorId=_user.Id,After=after,Json=JsonSerializer.Serialize(new{baseVersion=3,clientMutationId=Guid.NewGuid().ToString(),create=false,changes,expected,image},_json)});
        _baselines[ean]=after;}
        else _baselines[ean]=remote;
        }
        _storage.Save(_storage.PendingSyncPath,_pending);
        // Discarding local changes applies the server's product to local data through the normal
        // receive path.
        if(!keepLocal)Receive(new ProductResponse{Products=new(){fresh}});
        }finally{_gate.Release();}
        _=TryFlushAsync();
    }
    /// <summary>
    /// False until the full catalog has been fetched once.
    /// </summary>
    private bool _initialized;

    private sealed class ProductResponse
    {
        public long Cursor { get; set; }
        public bool HasMore { get; set; }
        public List<ProductDto> Products { get; set; } = new();
    }

    private sealed class ChangeResponse
    {
        public long Cursor { get; set; }
        public List<ChangeDto> Changes { get; set; } = new();
    }

    private sealed class ChangeDto
    {
        [JsonPropertyName("entity_type")]
        public string EntityType { get; set; } = "";
    }

    /// <summary>
    /// Missing package and DRS quantities default to 1; several fields use snake_case names on the
    /// wire.
    /// </summary>
    private sealed class ProductDto
    {
        public string Ean { get; set; } = "";
        public string Name { get; set; } = "";
        public decimal Price { get; set; }
        public string Category { get; set; } = "";
        public decimal Amount { get; set; }
        public string Unit { get; set; } = "";
        [JsonPropertyName("has_drs")]
        public bool HasDrs { get; set; }
        [JsonPropertyName("webshop_enabled")]
        public bool WebshopEnabled { get; set; }
        [JsonPropertyName("webshop_categories")]
        public List<string> WebshopCategories { get; set; } = new();
        [JsonPropertyName("package_ean")]
        public string PackageEan { get; set; } = "";
        [JsonPropertyName("package_quantity")]
        public int PackageQuantity { get; set; } = 1;
        [JsonPropertyName("drs_quantity")]
        public int DrsQuantity { get; set; } = 1;
        public int Stock { get; set; }
        [JsonPropertyName("image_hash")]
        public string? ImageHash { get; set; }
        public long Version { get; set; }
        [JsonPropertyName("deleted_at")]
        public DateTime? DeletedAt { get; set; }
    }
}
