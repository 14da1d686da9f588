/*
 * Adds the payments table's primary key, three check constraints and a cascading composite foreign
 * key to sales. Columns are named as strings, and the two helpers turn them into the lambda
 * expressions the builder takes, built at runtime against its generic column type.
 */
using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class SaleTransactionFoundation : Migration
    {
        private sealed partial class TableConstraints
        {
            internal void ConfigurePayments<TColumns>(CreateTableBuilder<TColumns> table)
            {
                table.PrimaryKey("PK_payments", Column<TColumns>("id"));
                table.CheckConstraint("ck_payment_amount", "settlement_amount >= 0");
                table.CheckConstraint("ck_payments_method", "method IN ('CASH','CARD')");
                // Only COMPLETED passes, so the database rejects any other status.
                table.CheckConstraint("ck_payments_status", "status IN ('COMPLETED')");
                // Pair order matters: tenant_id maps to sales.tenant_id and sale_id to sales.id,
                // and deleting a sale deletes its payments.
                table.ForeignKey(
                    name: "FK_payments_sales_tenant_id_sale_id",
                    columns: Columns<TColumns>("tenant_id", "sale_id"),
                    principalSchema: "jallavan",
                    principalTable: "sales",
                    principalColumns: new[] { "tenant_id", "id" },
                    onDelete: ReferentialAction.Cascade);
            }

            private static Expression<Func<TColumns, object>> Column<TColumns>(string name)
            {
                // Expression.Property throws if TColumns has no property of this name, so a
                // misspelled column fails when the migration runs.
                var x = Expression.Parameter(typeof(TColumns), "x");
                return Expression.Lambda<Func<TColumns, object>>(Expression.Property(x, name), x);
            }

            private static Expression<Func<TColumns, object>> Columns<TColumns>(string first, string second)
            {
                var x = Expression.Parameter(typeof(TColumns), "x");
                var left = Expression.Property(x, first);
                var right = Expression.Property(x, second);
                // A Tuple typed from both properties lets one lambda return two columns, in
                // argument order.
                var constructor = typeof(Tuple<,>)
                    .MakeGenericType(left.Type, right.Type)
                    .GetConstructor(new[] { left.Type, right.Type });
                return Expression.Lambda<Func<TColumns, object>>(Expression.New(constructor, left, right), x);
            }
        }
    }
}
