using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Jallavan.Infrastructure.Migrations;

/// <inheritdoc />
public partial class SoftwareUpdateFoundation : Migration
{
}
