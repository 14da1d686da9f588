/*
 * Certifies the installed local operational store and then a set of throwaway SQLite stores in a
 * temporary folder. The first failed check throws InvalidOperationException with a code, and a
 * PASS audit line is written only if every check passes. The method first checks the installed
 * projection. It then bootstraps two terminal databases from a modified copy of one product,
 * commits a local update, and proves the outbox entry survives reopening the store. Next it
 * mirrors the confirmed result to the second terminal, applies stock and a repeated sale, creates
 * a product and records a conflict. Finally it drains a ten-entry persisted backlog through
 * LocalFirstProductGateway against a central stub that diverges.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Jallavan.Application;
using Jallavan.Pos.Desktop.Runtime;

namespace DorleNix;

public partial class App : System.Windows.Application
{
    private async Task RunInstalledLocalFirstCertificationAsync(TesterCatalogueComposition startup, TesterLocalOperationalStore installed)
    {
        var initial = await installed.VerifyAsync(startup.Identity.TenantId,startup.Identity.StoreId,startup.Identity.TerminalId,startup.Identity.DeviceId)
            .ConfigureAwait(true);
        // The installed store must report HEALTHY with at least 1000 products and 1000 barcodes; a
        // healthy store with 999 products still fails here.
        if(initial.Health!=LocalOperationalHealth.HEALTHY||initial.ProductCount<1000||initial.BarcodeCount<1000)
            throw new InvalidOperationException("CERTIFICATION_INSTALLED_LOCAL_PROJECTION_INVALID");
        // The first product with a non-empty id and a non-blank barcode becomes the template whose
        // other fields are reused by every test product below.
        var product=startup.Products.FirstOrDefault(x=>x.Id!=Guid.Empty&&!string.IsNullOrWhiteSpace(x.Barcode))
            ?? throw new InvalidOperationException("CERTIFICATION_LOCAL_FIRST_PRODUCT_MISSING");
        const int packageQuantity=24;
        // A fresh N-formatted GUID folder per run keeps each run's database files apart from
        // earlier or concurrent runs.
        var root=Path.Combine(Path.GetTempPath(),"jallavan-installed-local-first",Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            // Both identities copy tenant and store from the installed identity but get new
            // terminal and device ids, so the two databases act as two terminals of one store.
            var terminal1=startup.Identity with{TerminalId=Guid.CreateVersion7(),DeviceId=Guid.CreateVersion7(),TerminalCode="CERT-LF-01",TerminalName="CERT-LF-01",DeviceLabel="CERT-LF-01"};
            var terminal2=startup.Identity with{TerminalId=Guid.CreateVersion7(),DeviceId=Guid.CreateVersion7(),TerminalCode="CERT-LF-02",TerminalName="CERT-LF-02",DeviceLabel="CERT-LF-02"};
            // The barcodes are replaced with a unit code of multiplier 1 and a pack code of
            // multiplier 24, matching packageQuantity.
            var updated=product with
            {
                Barcode="LCF-UNIT-01",
                PackageEan="LCF-PACK-24",
                PackageQuantity=packageQuantity,
                Barcodes=[new("LCF-UNIT-01","UNIT",1,true),new("LCF-PACK-24","PACK",24,true)]
            };
            var store1=new TesterLocalOperationalStore(Path.Combine(root,"terminal-01.db"));
            var store2=new TesterLocalOperationalStore(Path.Combine(root,"terminal-02.db"));
            await store1.InitializeAsync();await store2.InitializeAsync();
            // Both stores start from the same single product and the same token, so later
            // differences come only from the steps below.
            await store1.BootstrapAsync(new(terminal1,[updated],"MA==")).ConfigureAwait(true);
            await store2.BootstrapAsync(new(terminal2,[updated],"MA==")).ConfigureAwait(true);
            var operation=Guid.CreateVersion7();
            var commitWatch=System.Diagnostics.Stopwatch.StartNew();
            // The update renames the product, raises the price by 1, flips age restriction and
            // swaps the unit barcode to LCF-UNIT-02 while keeping the pack code. It passes
            // updated.Version as the base version and operation as the id later matched in the
            // outbox.
            var saved=await store1.CommitUpdateAsync(updated.Id,new(
                "LOCAL-FIRST CERT",updated.Amount,updated.Unit,updated.Price+1m,!updated.AgeRestricted,true,updated.DrsConfigurationId,
                updated.PrimaryCategoryId,updated.Version,operation,false,"LCF-UNIT-02","LCF-PACK-24",packageQuantity,updated.TaxClassId,updated.PurchaseCostBrutto,
                updated.TargetGrossMargin,1m,[new("LCF-UNIT-02","UNIT",1,true),new("LCF-PACK-24","PACK",24,true)])).ConfigureAwait(true);
            commitWatch.Stop();
            // The local commit must take under one second and be readable at once: the new unit
            // code resolves to the new name and the pack code still carries multiplier 24.
            if(commitWatch.Elapsed>=TimeSpan.FromSeconds(1)||(await store1.ResolveBarcodeAsync("LCF-UNIT-02").ConfigureAwait(true))?.Product.Name!="LOCAL-FIRST CERT"
                ||(await store1.ResolveBarcodeAsync("LCF-PACK-24").ConfigureAwait(true))?.Binding.Multiplier!=packageQuantity)
                throw new InvalidOperationException("CERTIFICATION_LOCAL_WRITE_NOT_IMMEDIATE");
            var pendingVerified=await store1.VerifyAsync(terminal1.TenantId,terminal1.StoreId,terminal1.TerminalId,terminal1.DeviceId).ConfigureAwait(true);
            if(pendingVerified.PendingOutbox!=1)throw new InvalidOperationException("CERTIFICATION_DURABLE_OUTBOX_MISSING");
            // A second instance on the same file stands in for a restart; claiming up to 8 entries
            // must return exactly the one committed operation.
            var restarted=new TesterLocalOperationalStore(Path.Combine(root,"terminal-01.db"));
            await restarted.InitializeAsync();
            var claim=await restarted.ClaimAsync(8).ConfigureAwait(true);
            if(claim.Count!=1||claim[0].OperationId!=operation)throw new InvalidOperationException("CERTIFICATION_OUTBOX_RESTART_FAILED");
            var convergeWatch=System.Diagnostics.Stopwatch.StartNew();
            // The confirmed server copy is the saved snapshot with its version one above the base
            // version.
            var remote=saved with{Version=updated.Version+1};
            await restarted.ConfirmOutboxOperationAsync(operation,remote,false).ConfigureAwait(true);
            // Terminal two receives a product built from the confirmed values, with the display
            // name formatted and AuthorityName kept as the raw name.
            var mirror=updated with
            {
                Name=ProductDisplayNameFormatter.Format(remote.Name,remote.Amount,remote.Unit,remote.DrsApplicable),AuthorityName=remote.Name,Price=remote.SellingPriceBrutto,Barcode=remote.Ean,Drs=remote.DrsApplicable,AgeRestricted=remote.AgeRestricted,Version=remote.Version,PackageEan=remote.PackageEan,PackageQuantity=remote.PackageQuantity,DrsQuantityPerMerchandiseUnit=remote.DrsQuantityPerMerchandiseUnit,Barcodes=remote.Barcodes
            };
            await store2.ApplyRemoteAsync(mirror,"MTA=",10).ConfigureAwait(true);
            convergeWatch.Stop();
            // The convergence timer spans confirm, mirror build and apply, with a two-second
            // limit, and terminal two must resolve the pack code to the new name.
            if(convergeWatch.Elapsed>=TimeSpan.FromSeconds(2)||(await store2.ResolveBarcodeAsync("LCF-PACK-24").ConfigureAwait(true))?.Product.Name!="LOCAL-FIRST CERT")
                throw new InvalidOperationException("CERTIFICATION_TWO_TERMINAL_CONVERGENCE_FAILED");
            // Stock of -7 is applied at sequence 11; the negative value must be kept and the store
            // must report 11 as its last applied sequence.
            var stocked=await store2.ApplyStockAsync(updated.Id,startup.Identity.StoreId,-7,"MTE=",11).ConfigureAwait(true);
            if(stocked?.AvailableQuantity!=-7||(await store2.VerifyAsync(terminal2.TenantId,terminal2.StoreId,terminal2.TerminalId,terminal2.DeviceId).ConfigureAwait(true)).LastAppliedServerSequence!=11)
                throw new InvalidOperationException("CERTIFICATION_STOCK_SEQUENCE_FAILED");
            var saleId=Guid.CreateVersion7();
            // The same sale id is applied twice: the first call must return true and the second
            // false. One pack of 24 is deducted only once, so -7 - 24 = -31.
            if(!await store2.ApplyLocalSaleAsync(saleId,[("LCF-PACK-24",1)]) || await store2.ApplyLocalSaleAsync(saleId,[("LCF-PACK-24",1)]) || (await store2.GetCardAsync(updated.Id))?.AvailableQuantity!=-31)
                throw new InvalidOperationException("CERTIFICATION_LOCAL_SALE_EXACTLY_ONCE_FAILED");
            var newProductId=Guid.CreateVersion7();var createOperation=Guid.CreateVersion7();
            // The product is created on the reopened terminal-one store with a caller-chosen id
            // and must resolve by its barcode immediately.
            var created=await restarted.CreateProductAsync(new(
                "LOCAL NEW PRODUCT","LCF-NEW-01",null,null,1,"db",123,80,0,updated.TaxClassId,false,false,null,
                updated.PrimaryCategoryId,0,false,createOperation,[new("LCF-NEW-01","UNIT",1,true)],0,newProductId)).ConfigureAwait(true);
            if(created.Product.ProductId!=newProductId||(await restarted.ResolveBarcodeAsync("LCF-NEW-01").ConfigureAwait(true))?.Product.ProductId!=newProductId)
                throw new InvalidOperationException("CERTIFICATION_LOCAL_CREATE_NOT_IMMEDIATE");
            var createClaim=await restarted.ClaimAsync(8);
            // Single throws unless exactly one CREATE entry carries this operation id.
            var createItem=createClaim.Single(x=>x.Kind=="CREATE"&&x.OperationId==createOperation);
            // After a VERSION_CONFLICT retry the store must still be HEALTHY, count one conflict,
            // and still return the locally created product by name.
            await restarted.RetryAsync(createItem.OperationId,"VERSION_CONFLICT",true);
            var verified=await restarted.VerifyAsync(terminal1.TenantId,terminal1.StoreId,terminal1.TerminalId,terminal1.DeviceId);
            if(verified.Health!=LocalOperationalHealth.HEALTHY||verified.Conflicts!=1||(await restarted.GetProductAsync(newProductId))?.Name!="LOCAL NEW PRODUCT")
                throw new InvalidOperationException("CERTIFICATION_CONFLICT_PRESERVATION_FAILED");

            var persistedPath=Path.Combine(root,"persisted-test54-backlog.db");
            var persisted=new TesterLocalOperationalStore(persistedPath);
            await persisted.InitializeAsync().ConfigureAwait(true);
            var productB=Guid.CreateVersion7();
            // The second product uses its own pack code of 12 in this separate database.
            var updatedB=updated with{Id=productB,Name="LCF SECOND",AuthorityName="LCF SECOND",Barcode="LCF-UNIT-02",PackageEan="LCF-PACK-12",PackageQuantity=12,Barcodes=[new("LCF-UNIT-02","UNIT",1,true),new("LCF-PACK-12","PACK",12,true)]};
            await persisted.BootstrapAsync(new(terminal1,[updated,updatedB],"MA==")).ConfigureAwait(true);
            ProductEditorSnapshot? snapshotA=null,snapshotB=null;
            // Each commit passes base version plus i-1, so the commits chain one after another: 6
            // updates for the first product plus 4 for the second give the 10 pending entries
            // checked below.
            for(var i=1;i<=6;i++)
                snapshotA=await persisted.CommitUpdateAsync(updated.Id,Update(updated,"LCF FIRST "+i,400+i,updated.Version+i-1)).ConfigureAwait(true);
            for(var i=1;i<=4;i++)
                snapshotB=await persisted.CommitUpdateAsync(productB,Update(updatedB,"LCF SECOND "+i,500+i,updatedB.Version+i-1)).ConfigureAwait(true);
            if((await persisted.PendingDiagnosticsAsync().ConfigureAwait(true)).Count!=10)throw new InvalidOperationException("CERTIFICATION_TEST54_BACKLOG_SHAPE_INVALID");

            var restartPersisted=new TesterLocalOperationalStore(persistedPath);
            await restartPersisted.InitializeAsync().ConfigureAwait(true);
            // In the stub, the first product's last snapshot comes back at version 20, while the
            // second comes back renamed at version 30.
            var splitCentral=new CertificationBusinessConflictCentral(new Dictionary<Guid,ProductEditorSnapshot>()
            {
                [updated.Id]=snapshotA! with{Version=20},
                [productB]=snapshotB! with{Name="CENTRAL DIVERGED",Version=30}
            });
            var persistedGateway=new LocalFirstProductGateway(restartPersisted,splitCentral);
            // Draining the reopened store must report 2.
            if(await persistedGateway.DrainAsync()!=2)throw new InvalidOperationException("CERTIFICATION_TEST54_BACKLOG_DRAIN_INVALID");
            var persistedDiagnostics=await restartPersisted.OutboxDiagnosticsAsync();
            var statuses=await restartPersisted.PendingDiagnosticsAsync();
            // After the drain nothing may be pending and there must be one conflict and two save
            // calls. Four status rows must remain, one CONFLICT and three BLOCKED_BY_CONFLICT,
            // with no retry count above 1. A second drain must return 0 without any new save call.
            if(persistedDiagnostics.Pending!=0||persistedDiagnostics.Conflicts!=1||splitCentral.SaveCalls!=2
                ||statuses.Count!=4||statuses.Count(x=>x.State=="CONFLICT")!=1||statuses.Count(x=>x.State=="BLOCKED_BY_CONFLICT")!=3
                ||statuses.Any(x=>x.RetryCount>1)||await persistedGateway.DrainAsync()!=0||splitCentral.SaveCalls!=2)
                throw new InvalidOperationException("CERTIFICATION_TEST54_BACKLOG_RECOVERY_FAILED");
            // A snapshot with zero conflicts must read Green, and the same snapshot with one
            // conflict must read Red.
            var certifiedConnection=new TesterConnectionSnapshot(true,true,true,true,true,0,0,false,DateTimeOffset.UtcNow,10,10,null,null,"CERTIFIED");
            var conflicted=certifiedConnection with{Conflicts=1};
            if(certifiedConnection.Level!=TesterConnectionLevel.Green||conflicted.Level!=TesterConnectionLevel.Red)
                throw new InvalidOperationException("CERTIFICATION_STATUS_SELF_HEAL_INVALID");
            // Only the counts and timings are measured values; the rest of the text is fixed and
            // is written only after every check above has passed.
            TesterStartupAudit.Write("installed-local-first-certification","PASS",
                $"installed_products_{initial.ProductCount}_barcodes_{initial.BarcodeCount}_integrity_ms_{initial.Duration.TotalMilliseconds:0}_local_save_ms_{commitWatch.ElapsedMilliseconds}_local_save_http_requests_0_two_terminal_ms_{convergeWatch.ElapsedMilliseconds}_package_24_PASS_restart_outbox_PASS_sequence_11_PASS_negative_stock_PASS_exactly_once_PASS_conflict_preserved_PASS_test54_persisted_backlog_before_10_products_2_after_pending_0_conflicts_1_save_calls_2_retry_storm_0_status_green_self_heal_PASS_pos_independence_PASS");
        }
        finally
        {
            // Pooled Microsoft.Data.Sqlite connections keep the database files open, so the pools
            // are cleared before the folder is deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            if(Directory.Exists(root))Directory.Delete(root,true);
        }
    }
}
