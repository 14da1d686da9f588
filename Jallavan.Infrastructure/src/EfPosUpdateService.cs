/*
 * Answers a point-of-sale terminal's update checks, serves release artifact descriptors and
 * records the update progress reports the terminal sends back. Each public entry point first
 * resolves the caller's permitted software channel from its active device binding and, for live
 * instances, its inventory row. CheckAsync reads the newest stored version report from the event
 * ledger and picks the highest compatible published release. ReportAsync takes a per-device
 * Postgres advisory lock inside a transaction, deduplicates by event id and content fingerprint,
 * enforces the ordering of an update operation's stages and updates the terminal's inventory row.
 * DescriptorAsync merges a release row's JSON metadata with its stored artifact to build the
 * descriptor returned to callers.
 */
using System.Security.Cryptography;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;
public sealed class EfPosUpdateService : IPosUpdateService
{
    /// <summary>
    /// Web defaults write camelCase names; these same options produce the canonical JSON that is
    /// hashed into event fingerprints and the keys that LatestReportAsync queries, so changing them
    /// would stop stored replays from matching.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// runtimeChannel is fixed for the instance and decides both the product name every query
    /// filters on and which binding channel is accepted.
    /// </summary>
    private readonly ITenantDbContextFactory dbFactory; private readonly IClock clock; private readonly DeviceReleaseChannel runtimeChannel;
    public EfPosUpdateService(ITenantDbContextFactory factory,IClock clock,DeviceReleaseChannel runtimeChannel){dbFactory=factory;this.clock=clock;this.runtimeChannel=runtimeChannel;}
    /// <summary>
    /// Resolves the channel a device may use; every path either returns a channel or throws
    /// UnauthorizedAccessException, so callers never get a default.
    /// </summary>
    private async Task<SoftwareChannel> AllowedChannel(FoundationDbContext db,DeviceScope scope,CancellationToken ct)
    {
        var live=await db.DeviceInstallationBindings.AsNoTracking().SingleOrDefaultAsync(x=>x.DeviceId==scope.DeviceId&&x.TerminalId==scope.TerminalId&&x.StoreId==scope.StoreId&&x.Status==DeviceInstallationBindingStatus.ACTIVE,ct)??throw new UnauthorizedAccessException("UPDATE_ACTIVE_BINDING_REQUIRED");
        // The binding's channel must equal the channel this service instance runs on; TESTER
        // instances skip the inventory lookup entirely.
        if(live.Channel!=runtimeChannel) throw new UnauthorizedAccessException("UPDATE_CHANNEL_MISMATCH"); if(runtimeChannel==DeviceReleaseChannel.TESTER)return SoftwareChannel.TESTER;
        // Matched on device, terminal and store together, whereas ReportAsync looks up and creates
        // inventory by device alone.
        var lease=await db.TerminalSoftwareInventories.AsNoTracking().SingleOrDefaultAsync(x=>x.DeviceId==scope.DeviceId&&x.TerminalId==scope.TerminalId&&x.StoreId==scope.StoreId,ct);
        // Live channels need an inventory row that already names STABLE or CANARY; a missing row or
        // any other value denies access.
        if(lease!=null&&Enum.TryParse<SoftwareChannel>(lease.Channel,out var liveChannel)&&(liveChannel==SoftwareChannel.STABLE||liveChannel==SoftwareChannel.CANARY))return liveChannel;
        throw new UnauthorizedAccessException("UPDATE_LIVE_ROLLOUT_NOT_AUTHORIZED");
    }
    /// <summary>
    /// Decides update status from the newest stored version report, not from the version the caller
    /// passes; each early return names which proof is missing or out of date.
    /// </summary>
    public async Task<PosUpdateCheck> CheckAsync(DeviceScope scope,string currentVersion,string architecture,int localSchema,CancellationToken ct=default)
    {
        // The parsed value is discarded, so this call only applies the parser's checks to a
        // caller-supplied version.
        if(!string.IsNullOrEmpty(currentVersion))SoftwareVersion.Parse(currentVersion);
        if(architecture!="win-x64"||localSchema<1)throw new ArgumentException("UPDATE_CLIENT_COMPATIBILITY_INVALID");
        await using var db=dbFactory.Create(scope.TenantId);var channel=await AllowedChannel(db,scope,ct);
        var product=runtimeChannel==DeviceReleaseChannel.TESTER?"JALLAVAN POS TESTER":"JALLAVAN POS";
        var latest=await LatestReportAsync(db,scope,ct);
        if(latest==null)return new(currentVersion,channel,"CURRENT_VERSION_UNKNOWN",null,"VERSION_UNKNOWN","CAPABILITY_UNKNOWN",null);
        // Telemetry's own report time wins over the time the ledger row was written.
        var (report,observedAt)=latest.Value;var at=report.Telemetry?.ReportedAtUtc??observedAt;
        if(clock.UtcNow-at>PosTelemetryPolicy.MaximumAge)return new(report.InstalledVersion,channel,"VERSION_STALE",null,"VERSION_STALE","CAPABILITY_UNKNOWN",at);
        // A caller claiming a version the ledger has not recorded must report it first, e.g.
        // ledger 1.2.0 but caller 1.3.0.
        if(!string.IsNullOrEmpty(currentVersion)&&report.InstalledVersion!=currentVersion)return new(report.InstalledVersion,channel,"VERSION_REPORT_REQUIRED",null,"VERSION_KNOWN","CAPABILITY_UNKNOWN",at);
        currentVersion=report.InstalledVersion;
        var current=SoftwareVersion.Parse(currentVersion);
        var telemetry=report.Telemetry;
        if(telemetry==null)return new(currentVersion,channel,"BOOTSTRAP_INSTALLER_REQUIRED",null,"VERSION_KNOWN","CAPABILITY_UNKNOWN",at);
        if(telemetry.Capability!="UPDATE_V1")return new(currentVersion,channel,"UPDATE_AGENT_UNAVAILABLE",null,"VERSION_KNOWN","CAPABILITY_UNAVAILABLE",at);
        // A descriptor that fails its scope check throws inside DescriptorAsync, failing the whole
        // check rather than skipping that release.
        var rows=await db.SoftwareReleases.AsNoTracking().Where(x=>x.Channel==channel.ToString()&&x.Status=="PUBLISHED"&&x.Product==product).ToListAsync(ct);
        var candidates=new List<PosSoftwareRelease>();
        foreach(var row in rows){var descriptor=await DescriptorAsync(db,row,SoftwareArtifactRole.UPDATE_PAYLOAD,ct);if(descriptor!=null)candidates.Add(descriptor);}
        // Keeps releases whose schema range covers localSchema, whose minimum version is at most
        // current and whose version is above it, then takes the highest. With current 1.2.0,
        // release 1.3.0 (minimum 1.0.0) qualifies while 1.4.0 (minimum 1.3.0) does not, so 1.3.0
        // is offered.
        var selected=candidates.Where(x=>x.Architecture==architecture&&localSchema>=x.MinimumLocalSchema&&localSchema<=x.MaximumLocalSchema&&SoftwareVersion.Parse(x.MinimumVersion).CompareTo(current)<=0&&
            SoftwareVersion.Parse(x.Version).CompareTo(current)>0).OrderByDescending(x=>SoftwareVersion.Parse(x.Version)).FirstOrDefault();
        return new(currentVersion,channel,selected==null?"UP_TO_DATE":"UPDATE_AVAILABLE",selected,"VERSION_KNOWN","CAPABILITY_KNOWN",at);
    }
    public Task<PosSoftwareRelease> ArtifactAsync(DeviceScope scope,Guid releaseId,CancellationToken ct=default)=>ArtifactAsync(scope,releaseId,SoftwareArtifactRole.UPDATE_PAYLOAD,ct);
    /// <summary>
    /// Re-authorises the channel on every call; a release outside the caller's product and channel,
    /// not published, or without a usable descriptor for the role reads as not found.
    /// </summary>
    public async Task<PosSoftwareRelease> ArtifactAsync(DeviceScope scope,Guid releaseId,SoftwareArtifactRole role,CancellationToken ct=default)
    {
        await using var db=dbFactory.Create(scope.TenantId);var channel=await AllowedChannel(db,scope,ct);
        var product=runtimeChannel==DeviceReleaseChannel.TESTER?"JALLAVAN POS TESTER":"JALLAVAN POS";
        var row=await db.SoftwareReleases.AsNoTracking().SingleOrDefaultAsync(x=>x.Id==releaseId&&x.Status=="PUBLISHED"&&x.Product==product&&x.Channel==channel.ToString(),ct)??throw new KeyNotFoundException();
        var descriptor=await DescriptorAsync(db,row,role,ct);return descriptor??throw new KeyNotFoundException();
    }
    /// <summary>
    /// Records one progress report idempotently; the advisory lock makes reports for the same
    /// device run one at a time, so the checks against the inventory row and ledger cannot
    /// interleave.
    /// </summary>
    public async Task ReportAsync(DeviceScope scope,PosUpdateReport report,CancellationToken ct=default)
    {
        // The installed version parse result is discarded; only its checks and the telemetry
        // policy run here.
        SoftwareVersion.Parse(report.InstalledVersion);PosTelemetryPolicy.Validate(report,clock.UtcNow);
        if(report.Telemetry is{} telemetry)
        {
            // Identity fields in telemetry are optional, but when present they must match the
            // authenticated scope.
            if(telemetry.DeviceId is{} deviceId&&deviceId!=scope.DeviceId||telemetry.TerminalId is{} terminalId&&terminalId!=scope.TerminalId)
                throw new UnauthorizedAccessException("TELEMETRY_IDENTITY_MISMATCH");
            var product=runtimeChannel==DeviceReleaseChannel.TESTER?"JALLAVAN POS TESTER":"JALLAVAN POS";
            if(telemetry.Product!=product)throw new UnauthorizedAccessException("TELEMETRY_PRODUCT_MISMATCH");
        }
        // An undefined Stage value would break the ordinal stage comparisons used below.
        if(report.EventId==Guid.Empty||report.Checkpoint<0||report.ErrorCode?.Length>100||!Enum.IsDefined(report.Stage))throw new ArgumentException("UPDATE_REPORT_INVALID");
        if(report.ErrorCode!=null&&report.ErrorCode.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='_'))throw new ArgumentException("UPDATE_ERROR_CODE_INVALID");
        await using var db=dbFactory.Create(scope.TenantId);await using var tx=await db.Database.BeginTransactionAsync(ct);
        // pg_advisory_xact_lock is held until this transaction commits or rolls back, so
        // concurrent reports for one device queue here.
        await db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtextextended({scope.DeviceId.ToString()},71))",ct);
        var channel=report.Channel;var allowed=await AllowedChannel(db,scope,ct);
        if(channel!=allowed)throw new UnauthorizedAccessException("UPDATE_CHANNEL_MISMATCH");
        // The lowercase hex SHA-256 of the canonical JSON identifies the report's full content for
        // replay comparison.
        var canonical=JsonSerializer.Serialize(report,Json);var fingerprint=Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        var existing=await db.TerminalSoftwareEvents.SingleOrDefaultAsync(x=>x.Id==report.EventId,ct);
        if(existing!=null)
        {
            // Resending the same event id with identical content from the same device returns
            // without writing anything; changed content under a reused id is rejected.
            if(existing.DeviceId!=scope.DeviceId||existing.Fingerprint!=fingerprint)throw new InvalidOperationException("UPDATE_EVENT_REPLAY_MISMATCH");
            return;
        }
        // Reports without telemetry skip ordering against earlier proofs and go straight to the
        // inventory update.
        var latest=report.Telemetry==null?null:await LatestReportAsync(db,scope,ct);
        // Two reports with the same timestamp must be identical apart from their event id;
        // otherwise the ledger could not tell which is current.
        if(latest is{} previous&&report.Telemetry.ReportedAtUtc==(previous.Item1.Telemetry?.ReportedAtUtc??previous.Item2)&&
           JsonSerializer.Serialize(report with{EventId=previous.Item1.EventId},Json)!=JsonSerializer.Serialize(previous.Item1,Json))
            throw new InvalidOperationException("TELEMETRY_TIMESTAMP_COLLISION");
        // Uses <= so an identical report with a new event id at the same timestamp is also stored
        // only as a ledger event.
        if(latest is{} newer&&report.Telemetry.ReportedAtUtc<=(newer.Item1.Telemetry?.ReportedAtUtc??newer.Item2))
        {
            // An older proof is kept only as a ledger event; it never
            // overwrites the current installed-version or rollout state.
            db.Add(new TerminalSoftwareEvent{Id=report.EventId,TenantId=scope.TenantId,DeviceId=scope.DeviceId,TerminalId=scope.TerminalId,OperationId=report.OperationId,Fingerprint=fingerprint,ReportJson=canonical,AtUtc=clock.UtcNow});
            await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return;
        }
        var inventory=await db.TerminalSoftwareInventories.SingleOrDefaultAsync(x=>x.DeviceId==scope.DeviceId,ct);
        if(inventory==null)db.Add(inventory=new TerminalSoftwareInventory{Id=Guid.NewGuid(),TenantId=scope.TenantId,StoreId=scope.StoreId,TerminalId=scope.TerminalId,DeviceId=scope.DeviceId});
        PosSoftwareRelease? target=null;
        if(report.Stage!=PosUpdateStage.CHECKED)
        {
            // Every stage except CHECKED belongs to an operation and must name both the operation
            // and the release.
            if(report.OperationId==null||report.ReleaseId==null)throw new ArgumentException("UPDATE_OPERATION_REQUIRED");
            // Throws KeyNotFoundException when the release is not published for this device's
            // product and channel; it opens its own context.
            target=await ArtifactAsync(scope,report.ReleaseId.Value,ct);
            if(inventory.ActiveOperationId!=null&&inventory.ActiveOperationId!=report.OperationId)
                throw new InvalidOperationException("UPDATE_OPERATION_ALREADY_RUNNING");
            if(inventory.ActiveOperationId!=null&&inventory.TargetReleaseId!=report.ReleaseId)
                throw new InvalidOperationException("UPDATE_OPERATION_RELEASE_CHANGED");
            // With no active operation, any earlier event carrying this operation id means it
            // already ended, so for example a FAILED operation cannot be resumed.
            var completed=inventory.ActiveOperationId==null&&await db.TerminalSoftwareEvents.AnyAsync(x=>x.DeviceId==scope.DeviceId&&x.OperationId==report.OperationId,ct);
            if(completed)throw new InvalidOperationException("UPDATE_OPERATION_ALREADY_COMPLETED");
            // A new operation may only begin with a DOWNLOADING report.
            if(inventory.ActiveOperationId==null&&report.Stage!=PosUpdateStage.DOWNLOADING)throw new InvalidOperationException("UPDATE_OPERATION_NOT_STARTED");
            // Stages compare by enum order, so a report may repeat the stored stage but never go
            // back to an earlier one.
            if(inventory.ActiveOperationId!=null&&Enum.TryParse<PosUpdateStage>(inventory.UpdateState,out var previousStage)&&report.Stage<previousStage)
                throw new InvalidOperationException("UPDATE_STAGE_REGRESSION");
            if(report.Stage==PosUpdateStage.SUCCEEDED&&(!report.IdentityVerified||!report.IntegrityPass||!report.RealtimeConnected))throw new InvalidOperationException("UPDATE_HEALTH_REQUIRED");
            // Success must match the target release version, e.g. installed 1.3.0 against a 1.4.0
            // target is rejected.
            if(report.Stage==PosUpdateStage.SUCCEEDED&&report.InstalledVersion!=target.Version)throw new InvalidOperationException("UPDATE_VERSION_MISMATCH");
            // Terminal stages free the device for a new operation; any other stage keeps this
            // operation active.
            inventory.ActiveOperationId=report.Stage is PosUpdateStage.SUCCEEDED or PosUpdateStage.FAILED or PosUpdateStage.ROLLED_BACK?null:report.OperationId;
            inventory.TargetReleaseId=report.ReleaseId;target=null;
        }
        // Detection is a configuration/version proof, not evidence that an active
        // rollout has completed. Preserve mid-flight integrity, identity, and
        // realtime health.
        inventory.Channel=report.Channel.ToString();inventory.LastCheckAtUtc=clock.UtcNow;
        // A CHECKED report during an active operation leaves InstalledVersion alone, so detection
        // mid-update cannot record a half-installed version.
        if(report.Stage!=PosUpdateStage.CHECKED||inventory.ActiveOperationId==null)inventory.InstalledVersion=report.InstalledVersion;
        if(report.Stage!=PosUpdateStage.CHECKED)
        {
            // ErrorCode is copied even when null, which clears an earlier error once a later stage
            // reports none.
            inventory.LastError=report.ErrorCode;inventory.UpdateState=report.Stage.ToString();
        }
        if(report.Stage!=PosUpdateStage.CHECKED)
        {
            // Health flags are copied as reported on each operation stage, so a later stage can
            // clear a flag set earlier.
            inventory.Checkpoint=report.Checkpoint;inventory.IdentityVerified=report.IdentityVerified;inventory.IntegrityPass=report.IntegrityPass;inventory.RealtimeConnected=report.RealtimeConnected;
        }
        if(report.Stage==PosUpdateStage.SUCCEEDED)inventory.LastSuccessAtUtc=clock.UtcNow;
        // Every accepted new report is appended to the ledger, which later feeds LatestReportAsync
        // and the completed-operation check.
        db.Add(new TerminalSoftwareEvent{Id=report.EventId,TenantId=scope.TenantId,DeviceId=scope.DeviceId,TerminalId=scope.TerminalId,OperationId=report.OperationId,Fingerprint=fingerprint,ReportJson=canonical,AtUtc=clock.UtcNow});
        await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Returns the newest stage-0 ledger report for this exact tenant, device and terminal, with
    /// the time its row was written, or null when there is none.
    /// </summary>
    private static async Task<(PosUpdateReport Report,DateTimeOffset ObservedAt)?> LatestReportAsync(FoundationDbContext db,DeviceScope scope,CancellationToken ct)
    {
        // Orders by the telemetry report time, falling back to the write time, so an older proof
        // written later does not displace a newer one; ties go to the later write.
        var ledger=await db.TerminalSoftwareEvents.FromSqlInterpolated($"SELECT * FROM jallavan.terminal_software_events WHERE tenant_id={scope.TenantId} AND device_id={scope.DeviceId} AND terminal_id={scope.TerminalId} AND report_json->>'stage'='0' ORDER BY COALESCE((report_json->'telemetry'->>'reportedAtUtc')::timestamptz,at_utc) DESC, at_utc DESC LIMIT 1").AsNoTracking().SingleOrDefaultAsync(ct);
        // A stored JSON null is treated as a corrupt ledger rather than a missing report.
        return ledger==null?null:(JsonSerializer.Deserialize<PosUpdateReport>(ledger.ReportJson,Json)??throw new InvalidOperationException("TELEMETRY_LEDGER_INVALID"),ledger.AtUtc);
    }
    /// <summary>Interpret stored release evidence at the point of use.</summary>
    private static async Task<PosSoftwareRelease?> DescriptorAsync(FoundationDbContext db,SoftwareRelease row,SoftwareArtifactRole role,CancellationToken ct)
    {
        // An undefined role is treated as not found before any parsing.
        if(!Enum.IsDefined(role))throw new KeyNotFoundException();
        var metadata=JsonSerializer.Deserialize<SoftwareReleaseMetadata>(row.DescriptorJson,Json)??throw new InvalidOperationException("RELEASE_DESCRIPTOR_INVALID");
        // The embedded metadata must describe the same release id, product, version and channel as
        // its row.
        if(metadata.ReleaseId!=row.Id||metadata.Product!=row.Product||metadata.Version!=row.Version||metadata.Channel.ToString()!=row.Channel)
            throw new InvalidOperationException("RELEASE_DESCRIPTOR_SCOPE_MISMATCH");
        // Only an AVAILABLE artifact of the requested role counts; others fall through to the
        // embedded descriptor path.
        var artifact=await db.SoftwareReleaseArtifacts.AsNoTracking().SingleOrDefaultAsync(x=>x.ReleaseId==row.Id&&x.Role==role.ToString()&&x.Status=="AVAILABLE",ct);
        if(artifact==null)
        {
            // Without a stored artifact only the embedded application descriptor
            // is served; no other role is offered for such a release.
            using var descriptor=JsonDocument.Parse(row.DescriptorJson);
            // The embedded descriptor is usable only when it carries a fileName property;
            // otherwise the release is skipped with null.
            if(role!=SoftwareArtifactRole.UPDATE_PAYLOAD||!descriptor.RootElement.TryGetProperty("fileName",out _))return null;
            return JsonSerializer.Deserialize<PosSoftwareRelease>(row.DescriptorJson,Json);
        }
        // UPDATE_PAYLOAD artifacts use the short download path; every other role is served under the
        // release-scoped installer path.
        var rolePath=role==SoftwareArtifactRole.UPDATE_PAYLOAD?$"/api/v1/updates/artifacts/{row.Id:D}":$"/api/v1/updates/releases/{row.Id:D}/artifacts/INSTALLER";
        // The host follows the release's own channel, so TESTER releases point at the tester
        // central host.
        var apiHost=metadata.Channel==SoftwareChannel.TESTER?JallavanEndpointAuthority.TesterCentralHost:JallavanEndpointAuthority.LiveCentralHost;
        // Identity, compatibility and notes come from metadata; file name, size, hash, signing
        // data and storage key come from the artifact row.
        return new(row.Id,metadata.Product,metadata.Version,metadata.Channel,metadata.Architecture,artifact.FileName,
            artifact.Bytes,artifact.Sha256,"https://"+apiHost+rolePath,artifact.SigningStatus,artifact.SignatureThumbprint,
            metadata.Notes,metadata.MinimumLocalSchema,metadata.MaximumLocalSchema,metadata.MinimumVersion,metadata.ApiVersion,
            metadata.ProtocolVersion,metadata.PublishedAtUtc,role,artifact.Id,artifact.StorageKey);
    }
}
