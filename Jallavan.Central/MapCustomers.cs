using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;

namespace Jallavan.Central;

public static class CustomersRoutes
{
    public static void MapCustomers(this WebApplication app, Central central)
    {
        var api = central.Devices(app);
    }
}
