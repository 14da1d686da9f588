/*
 * Adds BEFORE row triggers to four jallavan tables through raw SQL, binding each trigger to an
 * existing jallavan function; the triggers fire on updates and, for three of the tables, on
 * deletes too.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Jallavan.Infrastructure.Migrations;

public partial class GenericCategorySaleFoundation : Migration
{
    /// <summary>
    /// Installs row-level triggers that reject prohibited changes inside PostgreSQL itself, so
    /// writes that bypass the application still hit them. Assumes functions in the jallavan schema
    /// already exist.
    /// </summary>
    internal static void AddGuards(MigrationBuilder migrationBuilder)
    {
        // The table names come from this fixed literal array, so the interpolated SQL only ever
        // names these four tables.
        foreach (var table in new[] { "generic_category_sale_policies", "generic_policy_mutations", "generic_cart_lines", "generic_sale_lines" })
        {
            // PostgreSQL scopes trigger names per table, so reusing preserve_identity on every
            // table does not collide.
            migrationBuilder.Sql($"CREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.{table} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();");
        }

        migrationBuilder.Sql("CREATE TRIGGER preserve_generic_policy_version BEFORE UPDATE ON jallavan.generic_category_sale_policies FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();");
        // Mutation rows and sale-line rows are each guarded on both UPDATE and DELETE by a single
        // trigger.
        migrationBuilder.Sql("CREATE TRIGGER generic_policy_mutations_immutable BEFORE UPDATE OR DELETE ON jallavan.generic_policy_mutations FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();");
        migrationBuilder.Sql("CREATE TRIGGER generic_sale_lines_immutable BEFORE UPDATE OR DELETE ON jallavan.generic_sale_lines FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();");
        migrationBuilder.Sql("CREATE TRIGGER generic_policy_no_delete BEFORE DELETE ON jallavan.generic_category_sale_policies FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();");
    }
}
