using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;

namespace Jallavan.Central;

public static class CatalogueRoutes
{
    public static void MapCatalogue(this WebApplication app, Central central)
    {
        var api = central.Devices(app);
    }
}
