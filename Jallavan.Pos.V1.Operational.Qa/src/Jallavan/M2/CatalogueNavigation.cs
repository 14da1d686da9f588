/*
 * Catalogue paging contracts: a transport that begins a snapshot for a scope, reads pages by id
 * and offset, and fetches deltas, plus a provider of current tokens.
 */
namespace Jallavan.M2;

public interface ICatalogueTransport
{
    Task<M2Correction.SnapshotHeader> Begin(M2Correction.ReaderScope scope, CancellationToken ct);
    Task<M2Correction.Page> Read(M2Correction.ReaderScope scope, string id, int offset, CancellationToken ct);
    Task<M2Correction.Delta> Refresh(M2Correction.ReaderScope scope, string id, CancellationToken ct);
}

public interface ICatalogueTokenProvider { CatalogueTokens Current(); }
