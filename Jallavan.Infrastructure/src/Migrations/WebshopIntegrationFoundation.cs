using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    public partial class WebshopIntegrationFoundation : Migration
    {
    }
}
