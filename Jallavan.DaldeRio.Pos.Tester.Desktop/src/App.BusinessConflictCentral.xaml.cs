using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Jallavan.Application;
using Jallavan.Pos.Desktop.Runtime;

namespace DorleNix;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Test-only productgateway voor certificering: levert de opgegeven productsnapshots,
    /// meldt de webshop als uitgeschakeld en weigert elke opslag met een <c>BUSINESS_CONFLICT</c>
    /// zonder een live endpoint aan te spreken.
    /// </summary>
    private sealed partial class CertificationBusinessConflictCentral : IPosProductGateway
    {
        private readonly IReadOnlyDictionary<Guid, ProductEditorSnapshot> _authoritative;

        public CertificationBusinessConflictCentral(IReadOnlyDictionary<Guid, ProductEditorSnapshot> authoritative)
        {
            _authoritative = authoritative;
        }

        public Task<ProductEditorSnapshot> GetAsync(Guid productId, CancellationToken ct = default)
        {
            // The dictionary indexer throws KeyNotFoundException for an id that was not supplied,
            // and it throws synchronously rather than as a faulted task.
            return Task.FromResult(_authoritative[productId]);
        }

        public Task<bool> GetWebshopEnabledAsync(Guid productId, CancellationToken ct = default)
        {
            // Always disabled, whatever the product.
            return Task.FromResult(false);
        }

        public Task<ProductEditorSnapshot> SaveAsync(Guid productId, PosProductUpdate update, CancellationToken ct = default)
        {
            // Counted before the throw so every rejected attempt still shows up in SaveCalls; this
            // method never returns a snapshot.
            SaveCalls++;
            // Conflict status with the BUSINESS_CONFLICT code simulates a server-side refusal.
            throw new TesterCentralApiException(HttpStatusCode.Conflict, "BUSINESS_CONFLICT", null);
        }
    }
}
