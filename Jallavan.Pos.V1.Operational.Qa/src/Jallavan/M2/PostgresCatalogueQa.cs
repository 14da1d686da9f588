/*
 * Runs two offline QA scenarios over exported catalogue revisions and writes a JSON evidence file
 * for each, returning 0 on success or 74 after logging any exception. Each export is projected
 * into rows served by a mutable Feed through a mock central transport, so reassigning Feed.Rows
 * between Bootstrap calls simulates a new publication while one CatalogueStore persists across
 * pulls. Run checks interrupted and full refreshes; RunCompensation checks that newer versions
 * replace the cache and stale ones are rejected. Every check goes through Require, whose reason
 * code becomes the failure message.
 */
using DorleNix;
using System.Text.Json;

namespace Jallavan.M2;
internal static class PostgresCatalogueQa
{
	/// <summary>
	/// Any failed Require, an unexpected exception type or a missing dictionary key reaches the
	/// outer catch, so callers only ever see 0 or 74.
	/// </summary>
	internal static async Task<int> Run(string beforePath, string afterPath)
	{
		try
		{
			Smoke.Start();
			var before = ReadExport(beforePath); var after = ReadExport(afterPath);
			// The fixture must hold exactly these revisions and product counts, so the refresh
			// adds 500 products.
			Require(before.Revision == 0 && after.Revision == 1 && before.Products.Length == 29505 && after.Products.Length == 30005, "PUBLICATION_REVISION_OR_COUNT");
			var scope = new Jallavan.M2Correction.ReaderScope(Guid.Parse("f5010000-0000-4000-8000-000000000001"), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "TESTER");
			// One captured timestamp serves as the clock for the catalogue, the client and the
			// admission expiry, so the five-minute admission window stays open however long the
			// run takes.
			var now = DateTimeOffset.UtcNow;
			var source = new Feed { Rows = Project(before, scope, now) };
			var transport = new InterruptibleTransport(new MockCentralTransport(new Jallavan.M2Correction.StableCatalogue(source, () => now), 1000));
			var store = new CatalogueStore(CandidatePaths.Root);
			var expires = now.AddMinutes(5);
			var admission = new Admission(scope, new DeviceObservation(scope, true, expires), new OperatorObservation(scope.TenantId, scope.OperatorId, true, true, expires));
			var client = new CatalogueClient(transport, store, admission, () => now);
			await client.Bootstrap();
			// This header of the first accepted download is compared later to prove the failed
			// refresh left the cache untouched.
			var original = store.Read().Header;
			var old = CheckoutCatalogue.Load(scope, now, false);
			source.Rows = Project(after, scope, now);
			// From here any page read past offset 0 fails, so the refresh breaks after its first
			// page.
			transport.Interrupt = true;
			// The InvalidOperationException is not matched by the IOException filter, so a refresh
			// that wrongly succeeds falls through to the outer catch and fails the run.
			try { await client.Bootstrap(); throw new InvalidOperationException("INTERRUPTED_DOWNLOAD_ACCEPTED"); }
			catch (IOException ex) when (ex.Message == "QA_LINK_INTERRUPTED")
			{
				Require(store.Read().Header == original, "OFFLINE_REPLACED_VALID_CACHE");
				Require(ScanCart(old).Total == 600m, "OLD_CART_PRICE");
			}
			transport.Interrupt = false;
			var timer = System.Diagnostics.Stopwatch.StartNew();
			// Same transport, client and store as before, now with interruption off, so this is
			// the retry of the refresh that failed.
			await client.Bootstrap();
			// The stopwatch covers the refresh and the reload of the checkout catalogue, and the
			// elapsed time is written as updateSeconds.
			var replacement = CheckoutCatalogue.Load(scope, now, false);
			timer.Stop();
			var oldIds = old.Items.ToDictionary(x => x.Projection.Identity.Ean, x => x.Projection.Identity.ProductId);
			var newIds = replacement.Items.ToDictionary(x => x.Projection.Identity.Ean, x => x.Projection.Identity.ProductId);
			// Both maps are keyed by EAN, so a duplicate EAN throws in ToDictionary and an old EAN
			// missing from the new catalogue throws on the indexer; either way each old product
			// must keep its ProductId.
			Require(newIds.Count == 30005 && oldIds.All(x => newIds[x.Key] == x.Value), "DUPLICATE_OR_CHANGED_IDENTITY");
			Require(replacement.Header.Digest != original.Digest, "CACHE_DIGEST_UNCHANGED");
			var cart = ScanCart(replacement);
			// 6 times 125 gives 750, so the package scan must pick up the refreshed price.
			Require(cart.OriginalPrice == 125m && cart.Quantity == 6 && cart.Total == 750m, "UPDATED_CART_PRICE");
			File.WriteAllText(Path.Combine(CandidatePaths.Root, "postgres-catalogue-pos-evidence.json"), JsonSerializer.Serialize(new {
				status = "PASS", transport = "POSTGRES_QA_EXPORT_VIA_OFFLINE_TRANSPORT", beforeRevision = before.Revision, afterRevision = after.Revision,
				originalDigest = original.Digest, refreshedDigest = replacement.Header.Digest, identities = newIds.Count, preservedIdentities = oldIds.Count,
				digestChanged = true, interruptionPreservedOriginal = true, ean = cart.Ean, quantity = cart.Quantity, unitPrice = cart.OriginalPrice,
				total = cart.Total, updateSeconds = timer.Elapsed.TotalSeconds }, new JsonSerializerOptions { WriteIndented = true }));
			return 0;
		}
		catch (Exception ex) { Smoke.Event("POSTGRES_CATALOGUE_QA_FAILED", ex.ToString()); return 74; }
	}
	private static Export ReadExport(string path) => JsonSerializer.Deserialize<Export>(File.ReadAllBytes(path)) ?? throw new InvalidDataException("EXPORT_INVALID");
	/// <summary>
	/// Walks one product through apply and compensation and checks that the cache follows only
	/// strictly newer versions.
	/// </summary>
	internal static async Task<int> RunCompensation(string baselinePath, string appliedPath, string compensatedPath)
	{
		try
		{
			Smoke.Start();
			var baseline = ReadExport(baselinePath); var applied = ReadExport(appliedPath); var compensated = ReadExport(compensatedPath);
			// Revisions must run n, n+1, n+2.
			Require(baseline.Revision + 1 == applied.Revision && applied.Revision + 1 == compensated.Revision, "CATALOGUE_REVISION_SEQUENCE");
			// Single throws unless each export holds exactly one product; ScanCart later needs
			// that product to resolve by both of its fixed barcodes.
			var old = baseline.Products.Single(); var current = applied.Products.Single(); var restored = compensated.Products.Single();
			Require(old.Id == current.Id && current.Id == restored.Id && restored.Price == old.Price && current.Price != old.Price && current.Version == old.Version + 1 && restored.Version == current.Version + 1, "COMPENSATED_EXPORT_INVALID");
			var scope = new Jallavan.M2Correction.ReaderScope(Guid.Parse("f5010000-0000-4000-8000-000000000001"), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "TESTER");
			var now = DateTimeOffset.UtcNow; var expires = now.AddMinutes(5);
			var source = new Feed { Rows = Project(baseline, scope, now) }; var store = new CatalogueStore(CandidatePaths.Root);
			var admission = new Admission(scope, new DeviceObservation(scope, true, expires), new OperatorObservation(scope.TenantId, scope.OperatorId, true, true, expires));
			// Each pull builds a fresh transport and client but shares the feed and store, so only
			// the persisted cache carries state between pulls.
			async Task pull() => await new CatalogueClient(new MockCentralTransport(new Jallavan.M2Correction.StableCatalogue(source, () => now), 1000), store, admission, () => now).Bootstrap();
			// Succeeds only when the pull fails with VERSION_REPLAY_CONFLICT; a successful pull
			// becomes INVALID_VERSION_ACCEPTED, and any other exception propagates unchanged.
			async Task reject()
			{
				try { await pull(); }
				catch (InvalidDataException ex) when (ex.Message == "VERSION_REPLAY_CONFLICT") { return; }
				throw new InvalidDataException("INVALID_VERSION_ACCEPTED");
			}
			await pull();
			var baselineCart = ScanCart(CheckoutCatalogue.Load(scope, now, false));
			source.Rows = Project(applied, scope, now); await pull();
			var appliedCart = ScanCart(CheckoutCatalogue.Load(scope, now, false));
			var accepted = store.Read().Header;
			// Same version number as the accepted row but the baseline price, so a changed payload
			// under an unchanged version must be refused.
			source.Rows = Project(applied with { Products = new[] { current with { Price = old.Price } } }, scope, now);
			await reject();
			Require(store.Read().Header == accepted, "REJECTED_VERSION_CHANGED_CACHE");
			source.Rows = Project(compensated, scope, now); await pull();
			var rollbackHeader = store.Read().Header; var restoredCart = ScanCart(CheckoutCatalogue.Load(scope, now, false));
			// Replaying the applied export after compensation offers a version one lower than the
			// cache holds.
			source.Rows = Project(applied, scope, now); await reject();
			Require(store.Read().Header == rollbackHeader && rollbackHeader.Digest != accepted.Digest && baselineCart.OriginalPrice == old.Price && appliedCart.OriginalPrice == current.Price && restoredCart.OriginalPrice == restored.Price && restoredCart.Quantity == baselineCart.Quantity && restoredCart.Total == baselineCart.Total, "COMPENSATED_CACHE_MISMATCH");
			File.WriteAllText(Path.Combine(CandidatePaths.Root, "postgres-rollback-cache-evidence.json"), JsonSerializer.Serialize(new {
				status = "PASS", productId = restored.Id, revisions = new[] { baseline.Revision, applied.Revision, compensated.Revision },
				prices = new[] { baselineCart.OriginalPrice, appliedCart.OriginalPrice, restoredCart.OriginalPrice },
				totals = new[] { baselineCart.Total, appliedCart.Total, restoredCart.Total }, newerVersionAccepted = true, olderVersionRejected = true, digest = rollbackHeader.Digest
			}, new JsonSerializerOptions { WriteIndented = true }));
			return 0;
		}
		catch (Exception ex) { Smoke.Event("POSTGRES_ROLLBACK_CACHE_QA_FAILED", ex.ToString()); return 74; }
	}
	private sealed record Export(long Revision, ExportProduct[] Products);
	private sealed record ExportProduct(Guid Id, string Ean, string Name, decimal Price, long Version, string? PackageEan, decimal? PackageQuantity);
	/// <summary>
	/// Returns whatever Rows holds when captured, so reassigning Rows switches the publication the
	/// catalogue sees.
	/// </summary>
	private sealed class Feed : Jallavan.M2Correction.IAtomicCatalogueSource
	{
		internal IReadOnlyList<Jallavan.M2Correction.Row> Rows { get; set; } = Array.Empty<Jallavan.M2Correction.Row>();
		public Task<IReadOnlyList<Jallavan.M2Correction.Row>> CaptureAsync(Jallavan.M2Correction.ReaderScope scope, CancellationToken ct = default) => Task.FromResult(Rows);
	}
	/// <summary>
	/// Begin and Refresh pass through untouched; only Read can be made to fail.
	/// </summary>
	private sealed class InterruptibleTransport(ICatalogueTransport inner) : ICatalogueTransport
	{
		internal bool Interrupt { get; set; }
		public Task<Jallavan.M2Correction.SnapshotHeader> Begin(Jallavan.M2Correction.ReaderScope scope, CancellationToken ct = default) => inner.Begin(scope, ct);
		public Task<Jallavan.M2Correction.Page> Read(Jallavan.M2Correction.ReaderScope scope, string id, int offset, CancellationToken ct = default)
		{
			// Offset 0 still succeeds, so a download starts normally and breaks on its second
			// page.
			if (Interrupt && offset > 0) throw new IOException("QA_LINK_INTERRUPTED");
			return inner.Read(scope, id, offset, ct);
		}
		public Task<Jallavan.M2Correction.Delta> Refresh(Jallavan.M2Correction.ReaderScope scope, string id, CancellationToken ct = default) => inner.Refresh(scope, id, ct);
	}
	/// <summary>
	/// Null members of the row payload are left out of the JSON rather than written as null.
	/// </summary>
	private static readonly JsonSerializerOptions FixtureJson = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
	private static Jallavan.M2Correction.Row[] Project(Export export, Jallavan.M2Correction.ReaderScope scope, DateTimeOffset now)
	{
		var proof = new Jallavan.M1Qa.Proof(scope.TenantId, scope.StoreId, Jallavan.M1Qa.EvidenceSource.SyntheticQa, "POSTGRES_V11_QA_FIXTURE", now);
		var tax = Guid.Parse("f5010000-0000-4000-8000-000000000003"); var category = Guid.Parse("f5010000-0000-4000-8000-000000000004");
		return export.Products.Select(p => {
			var bindings = new List<Jallavan.Application.ProductBarcodeBinding> { new(p.Ean, "UNIT", 1m, true) };
			// A package barcode without a quantity is rejected, since the binding needs a
			// multiplier.
			if (p.PackageEan is not null) bindings.Add(new(p.PackageEan, "PACKAGE", p.PackageQuantity ?? throw new InvalidDataException("PACKAGE_QUANTITY_REQUIRED"), true));
			var snapshot = new Jallavan.Application.ProductEditorSnapshot(p.Id, p.Name, 1m, "db", p.Price, false, false, null, category, p.Version, p.Ean, p.PackageEan, p.PackageQuantity, tax, .27m, 0m, 0m, null, 0m, bindings);
			// The fixture key is the product id in hyphenated "D" format, and a missing package
			// quantity defaults to 1 here.
			var fixture = new Jallavan.M1Qa.Input(new(scope.TenantId, p.Id.ToString("D"), p.Id, p.Ean, p.PackageEan, p.PackageQuantity ?? 1m), snapshot, 0m, 0m, "QA", true, false, null, null, Array.Empty<string>(), proof, proof, proof, proof, proof, null, true);
			// The row version and both M2SourceId and M2SourceRevision all carry the product's
			// Version.
			return new Jallavan.M2Correction.Row("PRODUCT", p.Id, p.Version, JsonSerializer.Serialize(new { TenantId = scope.TenantId, M2SourceType = "legacy-product-projection-v1", M2SourceId = p.Version, M2SourceRevision = p.Version, Payload = fixture }, FixtureJson));
		}).ToArray();
	}
	private static CartLine ScanCart(CheckoutCatalogue catalogue)
	{
		var products = catalogue.Items.Select(x => x.Projection.CatalogueProduct).ToArray();
		var byEan = products.ToDictionary(p => p.Ean);
		// Products with an empty PackageEan are left out, and a repeated EAN or package EAN makes
		// ToDictionary throw.
		var byPackage = products.Where(p => p.PackageEan.Length > 0).ToDictionary(p => p.PackageEan);
		var unit = CheckoutBarcode.Resolve("8880000000001", byEan, byPackage);
		var package = CheckoutBarcode.Resolve("8880000090001", byEan, byPackage);
		// The unit scan must yield 1 with a false flag, the package scan a true flag, and both
		// must resolve to the same product.
		Require(unit is { Item2: 1, Item3: false } && package is { Item3: true } && unit.Value.Item1 == package.Value.Item1, "POS_BARCODE_LOOKUP");
		var selected = package.Value;
		// The line is built from the package scan, so its quantity is that scan's count and its
		// price the product's unit price.
		return new CartLine { Ean = selected.Item1.Ean, Name = selected.Item1.Name, Quantity = selected.Item2, OriginalPrice = selected.Item1.Price };
	}
	/// <summary>
	/// The reason string becomes the exception message that the outer catch logs.
	/// </summary>
	private static void Require(bool condition, string reason) { if (!condition) throw new InvalidDataException(reason); }
}
