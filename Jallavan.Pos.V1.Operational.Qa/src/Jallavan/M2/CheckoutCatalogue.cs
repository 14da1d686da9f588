/*
 * Builds the checkout item list from the stored catalogue snapshot. Load reads the store, refuses
 * an expired snapshot unless replaying, validates it through ProjectionAcceptance, parses each
 * row's payload as an Input, and pairs every non-deleted projection with the Input whose row Id
 * equals its ProductId.
 */
using System.IO;
using System.Text.Json;
using Jallavan.M2Correction;
using Jallavan.M1Qa;

namespace Jallavan.M2;

internal sealed record CheckoutCatalogue(
    SnapshotHeader Header,
    IReadOnlyList<CheckoutCatalogueItem> Items)
{
    internal static CheckoutCatalogue Load(
        ReaderScope expected,
        DateTimeOffset now,
        bool syntheticReplay = false)
    {
        var state = new CatalogueStore(CandidatePaths.Root).Read()
            ?? throw new InvalidDataException("CHECKOUT_CATALOGUE_MISSING");
        // Only live checkout refuses an expired snapshot here.
        if (!syntheticReplay && state.Header.ExpiresAt <= now)
            throw new InvalidDataException("CHECKOUT_CATALOGUE_EXPIRED");
        var projections = ProjectionAcceptance.Validate(state, expected, now);
        var inputs = state.Rows.ToDictionary(row => row.Id, row =>
        {
            using var document = JsonDocument.Parse(row.Payload);
            return ProjectionAcceptance.ReadInput(document.RootElement);
        });
        var items = projections
            .Where(row => !row.CatalogueProduct.IsDeleted)
            .Select(row => new CheckoutCatalogueItem(row, inputs[row.Identity.ProductId]))
            .ToArray();
        // An empty result, or any item carrying this EAN, rejects the whole catalogue.
        if (items.Length == 0 || items.Any(item => item.Projection.Identity.Ean == "00000005000000"))
            throw new InvalidDataException("CHECKOUT_CATALOGUE_UNAVAILABLE");
        return new(state.Header, items);
    }
}

internal sealed record CheckoutCatalogueItem(Projection Projection, Input Input);
