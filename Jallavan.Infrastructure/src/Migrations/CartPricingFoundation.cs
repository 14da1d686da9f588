using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    /// <remarks>
    /// Forward-only migration. Downgrade is forbidden.
    /// </remarks>
    public partial class CartPricingFoundation : Migration
    {
        /// <inheritdoc />
        /// <remarks>
        /// Forward-only: downgrade is disabled (NotSupportedException).
        /// </remarks>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Throwing here makes any rollback past this migration stop before its schema changes
            // are reversed, so cart pricing and mutation data are kept.
            throw new NotSupportedException(
                "Forward-only migration: Cart pricing and mutation evidence cannot be destructively rolled back.");
        }
    }
}
