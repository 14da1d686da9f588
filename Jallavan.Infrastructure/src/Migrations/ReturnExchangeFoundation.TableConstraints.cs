/*
 * Adds the primary keys, check constraints and foreign keys for the return_mutations and
 * return_settlements tables while the migration creates them. Each Configure method gets the
 * CreateTableBuilder for one table and passes plain column names through Columns, which turns them
 * into the selector lambdas that PrimaryKey and ForeignKey take. Both tables reference
 * return_transactions by the pair (tenant_id, id), so a child row must name a transaction of its
 * own tenant. Restrict blocks deleting a transaction that still has mutations or settlements.
 */
#pragma warning disable CA1861 // Avoid constant arrays as arguments
using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class ReturnExchangeFoundation : Migration
    {
        [System.Serializable]
        private sealed class TableConstraints
        {
            internal void ConfigureReturnMutations<TColumns>(Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.CreateTableBuilder<TColumns> table)
            {
                table.PrimaryKey("PK_return_mutations", Columns<TColumns>("id"));
                // The kind column accepts only these nine values, so a new mutation kind also
                // needs this list widened.
                table.CheckConstraint("ck_return_mutations_kind", "kind IN ('RETURN_COMMITTED','ENTITLEMENT_CONSUMED','PORTION_ALLOCATED','DRS_CREDITED','NEW_MERCHANDISE','PROMOTION_CONSUMED','SETTLEMENT_RECORDED','APPROVED','DOCUMENT_CREATED')");
                table.ForeignKey(
                    name: "FK_return_mutations_return_transactions_tenant_id_return_trans~",
                    columns: Columns<TColumns>("tenant_id", "return_transaction_id"),
                    principalSchema: "jallavan",
                    principalTable: "return_transactions",
                    principalColumns: new[] { "tenant_id", "id" },
                    onDelete: ReferentialAction.Restrict);
            }

            internal void ConfigureReturnSettlements<TColumns>(Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.CreateTableBuilder<TColumns> table)
            {
                table.PrimaryKey("PK_return_settlements", Columns<TColumns>("id"));
                // Zero or negative settlement amounts are rejected in the database itself, not
                // only in code.
                table.CheckConstraint("ck_return_settlement", "amount > 0");
                table.CheckConstraint("ck_return_settlements_method", "method IN ('CASH','CARD')");
                table.ForeignKey(
                    name: "FK_return_settlements_return_transactions_tenant_id_return_tra~",
                    columns: Columns<TColumns>("tenant_id", "return_transaction_id"),
                    principalSchema: "jallavan",
                    principalTable: "return_transactions",
                    principalColumns: new[] { "tenant_id", "id" },
                    onDelete: ReferentialAction.Restrict);
            }

            /// <summary>
            /// The column selector Entity Framework expects, built from the column names of the
            /// column type that CreateTable makes; several names become a Tuple in key order.
            /// </summary>
            private static Expression<Func<TColumns, object>> Columns<TColumns>(params string[] names)
            {
                var parameter = Expression.Parameter(typeof(TColumns), "x");
                // Expression.Property throws when a name matches no property of TColumns, so the
                // names must follow the column type's member names exactly.
                var members = names.Select(name => (Expression)Expression.Property(parameter, name)).ToArray();
                if (members.Length == 1) return Expression.Lambda<Func<TColumns, object>>(members[0], parameter);
                // For example, ("tenant_id", "return_transaction_id") selects System.Tuple`2
                // closed over both property types, giving x => new Tuple(x.tenant_id,
                // x.return_transaction_id) in the order given.
                var tupleType = typeof(Tuple).Assembly.GetType("System.Tuple`" + members.Length)!
                    .MakeGenericType(members.Select(member => member.Type).ToArray());
                // A closed Tuple type has one public constructor, so Single finds it.
                return Expression.Lambda<Func<TColumns, object>>(Expression.New(tupleType.GetConstructors().Single(), members), parameter);
            }
        }
    }
}
