/*
 * Defines the Donplus service implementation, built from an HttpClient and a typed logger that
 * callers pass to its constructor.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Jallavan.Application.Interfaces;

namespace Jallavan.Infrastructure.ExternalClients.Soap
{
    public class DonplusClient : IDonplusService
    {
        public DonplusClient(HttpClient httpClient, ILogger<DonplusClient> logger)
        {
        }
    }
}
