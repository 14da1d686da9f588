#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional EF Core migration data

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class CartPricingFoundation : Migration
    {
        /// <summary>
        /// Attaches row-level guards to the cart pricing tables. Each trigger runs BEFORE UPDATE,
        /// so a guard function can reject or alter the row before it is written; the trigger
        /// functions must already exist in the jallavan schema when this runs.
        /// </summary>
        internal static void AddCartPricingGuards(MigrationBuilder migrationBuilder)
        {
            // cart_mutations gets both the identity guard and a guard on UPDATE and DELETE.
            migrationBuilder.Sql(
                """
CREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.carts FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();
CREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.cart_lines FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();
CREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.cart_pricing_portions FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();
CREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.cart_mutations FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();
CREATE TRIGGER preserve_version BEFORE UPDATE ON jallavan.carts FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();
CREATE TRIGGER preserve_version BEFORE UPDATE ON jallavan.cart_lines FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();
CREATE TRIGGER immutable_cart_mutation BEFORE UPDATE OR DELETE ON jallavan.cart_mutations FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();
""");
        }
    }
}
