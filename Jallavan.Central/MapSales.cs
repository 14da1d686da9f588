using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;

namespace Jallavan.Central;

public static class SalesRoutes
{
    public static void MapSales(this WebApplication app, Central central)
    {
        var api = central.Devices(app);
    }
}
