/*
 * Attaches row-level PostgreSQL triggers to the sale tables in one raw SQL step that a migration
 * calls. Each of the six tables gets a BEFORE UPDATE trigger running jallavan.preserve_identity.
 * Five of them, all except sale_number_sequences, also get a BEFORE UPDATE OR DELETE trigger
 * running jallavan.forbid_evidence_mutation.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace Jallavan.Infrastructure.Migrations {
  public partial class SaleTransactionFoundation : Microsoft.EntityFrameworkCore.Migrations.Migration {
    /// <summary>
    /// Both trigger functions must already exist in the jallavan schema before this runs, or CREATE
    /// TRIGGER fails. The false argument keeps the script inside the migration transaction, so a
    /// failure leaves no partial set of triggers.
    /// </summary>
    internal static void AddSaleTransactionGuards(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder m) {
      // The name preserve_identity can be reused on six tables because PostgreSQL scopes trigger
      // names to their table. PostgreSQL fires row triggers for the same event in name order, so
      // an UPDATE on sales runs immutable_sale before preserve_identity, and renaming either
      // trigger changes that order. Deletes from sale_number_sequences get no
      // forbid_evidence_mutation check.
      m.Sql("CREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.sale_number_sequences FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();\nCREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.sales FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();\nCREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.sale_lines FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();\nCREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.sale_pricing_portions FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();\nCREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.payments FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();\nCREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.sale_mutations FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();\nCREATE TRIGGER immutable_sale BEFORE UPDATE OR DELETE ON jallavan.sales FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();\nCREATE TRIGGER immutable_sale_line BEFORE UPDATE OR DELETE ON jallavan.sale_lines FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();\nCREATE TRIGGER immutable_sale_portion BEFORE UPDATE OR DELETE ON jallavan.sale_pricing_portions FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();\nCREATE TRIGGER immutable_payment BEFORE UPDATE OR DELETE ON jallavan.payments FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();\nCREATE TRIGGER immutable_sale_mutation BEFORE UPDATE OR DELETE ON jallavan.sale_mutations FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();", false);
    }
  }
}
