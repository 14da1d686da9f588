using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations;

[DbContext(typeof(FoundationDbContext))]
[Migration("20260910090026_BidirectionalReturnSettlement")]
/// <inheritdoc />
public partial class BidirectionalReturnSettlement : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropCheckConstraint(
            name: "ck_return_arithmetic",
            table: "return_transactions",
            schema: "jallavan");

        migrationBuilder.DropCheckConstraint(
            name: "ck_return_settlement",
            table: "return_settlements",
            schema: "jallavan");

        migrationBuilder.RenameColumn(
            name: "recorded_at",
            table: "return_settlements",
            newName: "settled_at",
            schema: "jallavan");

        migrationBuilder.AddColumn<string>(
            name: "settlement_direction",
            schema: "jallavan",
            table: "return_transactions",
            type: "character varying(40)",
            maxLength: 40,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "direction",
            schema: "jallavan",
            table: "return_settlements",
            type: "character varying(40)",
            maxLength: 40,
            nullable: false,
            defaultValue: "CUSTOMER_PAYS");

        migrationBuilder.Sql("UPDATE jallavan.return_transactions SET settlement_direction='CUSTOMER_PAYS' WHERE final_amount_due > 0");

        migrationBuilder.AddCheckConstraint(
            name: "ck_return_arithmetic",
            schema: "jallavan",
            table: "return_transactions",
            sql: "return_merchandise_credit >= 0 AND return_drs_credit >= 0 AND total_return_credit=return_merchandise_credit+return_drs_credit AND new_goods_total=new_merchandise_payable+new_drs_total AND final_amount_due >= 0 AND ((settlement_direction='CUSTOMER_PAYS' AND exchange_calculated_balance > 0 AND final_amount_due=exchange_calculated_balance+rounding_adjustment) OR (settlement_direction='STORE_REFUNDS' AND exchange_calculated_balance < 0 AND rounding_adjustment=0 AND final_amount_due=-exchange_calculated_balance) OR (settlement_direction IS NULL AND final_amount_due=0)) AND ((type IN ('EXCHANGE_WITH_RECEIPT','EXCHANGE_WITHOUT_RECEIPT') AND exchange_calculated_balance=new_goods_total-total_return_credit) OR (type IN ('RETURN_WITH_RECEIPT','RETURN_WITHOUT_RECEIPT') AND new_goods_total=0 AND (exchange_calculated_balance=-total_return_credit OR (exchange_calculated_balance=0 AND settlement_direction IS NULL))))");

        migrationBuilder.CreateIndex(
            name: "IX_return_settlements_tenant_id_settled_at_method",
            schema: "jallavan",
            table: "return_settlements",
            columns: new[] { "tenant_id", "settled_at", "method" });

        migrationBuilder.AddCheckConstraint(
            name: "ck_return_settlement",
            schema: "jallavan",
            table: "return_settlements",
            sql: "amount > 0 AND direction IN ('CUSTOMER_PAYS','STORE_REFUNDS')");

        migrationBuilder.AddCheckConstraint(
            name: "ck_return_settlements_direction",
            schema: "jallavan",
            table: "return_settlements",
            sql: "direction IN ('CUSTOMER_PAYS','STORE_REFUNDS')");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropCheckConstraint(
            name: "ck_return_arithmetic",
            schema: "jallavan",
            table: "return_transactions");

        migrationBuilder.DropIndex(
            name: "IX_return_settlements_tenant_id_settled_at_method",
            schema: "jallavan",
            table: "return_settlements");

        migrationBuilder.DropCheckConstraint(
            name: "ck_return_settlement",
            schema: "jallavan",
            table: "return_settlements");

        migrationBuilder.DropCheckConstraint(
            name: "ck_return_settlements_direction",
            schema: "jallavan",
            table: "return_settlements");

        migrationBuilder.DropColumn(name: "settlement_direction", schema: "jallavan", table: "return_transactions");
        migrationBuilder.DropColumn(name: "direction", schema: "jallavan", table: "return_settlements");

        migrationBuilder.RenameColumn(name: "settled_at", schema: "jallavan", table: "return_settlements", newName: "recorded_at");
        migrationBuilder.AddCheckConstraint(
            name: "ck_return_arithmetic",
            schema: "jallavan",
            table: "return_transactions",
            sql: "return_merchandise_credit >= 0 AND return_drs_credit >= 0 AND total_return_credit=return_merchandise_credit+return_drs_credit AND new_goods_total=new_merchandise_payable+new_drs_total AND exchange_calculated_balance >= 0 AND final_amount_due=exchange_calculated_balance+rounding_adjustment AND final_amount_due >= 0 AND ((type IN ('EXCHANGE_WITH_RECEIPT','EXCHANGE_WITHOUT_RECEIPT') AND exchange_calculated_balance=new_goods_total-total_return_credit) OR (type IN ('RETURN_WITH_RECEIPT','RETURN_WITHOUT_RECEIPT') AND new_goods_total=0 AND exchange_calculated_balance=0))");
        migrationBuilder.AddCheckConstraint(
            name: "ck_return_settlement",
            schema: "jallavan",
            table: "return_settlements",
            sql: "amount > 0");
    }
}
