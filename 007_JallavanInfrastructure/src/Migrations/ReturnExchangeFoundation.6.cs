#pragma warning disable CA1861 // Avoid constant arrays as arguments
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Jallavan.Infrastructure.Persistence;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    [DbContext(typeof(FoundationDbContext))]
    [Migration("20260907132255_ReturnExchangeFoundation")]
    /// <inheritdoc />
    public partial class ReturnExchangeFoundation : Migration
    {
        [System.Serializable]
        private sealed class TableConstraints
        {
            /// <summary>
            /// Keys and constraints for the return_mutations table, applied inside its CreateTable
            /// call; the lambdas select columns from the anonymous column type built there.
            /// </summary>
            internal void ConfigureReturnMutations(Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.CreateTableBuilder<os<Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>>> table)
            {
                table.PrimaryKey("PK_return_mutations", x => x.id);
                // The database rejects any kind outside this list, so a new mutation kind in code
                // needs a migration that replaces this constraint first, or its inserts fail.
                table.CheckConstraint("ck_return_mutations_kind", "kind IN ('RETURN_COMMITTED','ENTITLEMENT_CONSUMED','PORTION_ALLOCATED','DRS_CREDITED','NEW_MERCHANDISE','PROMOTION_CONSUMED','SETTLEMENT_RECORDED','APPROVED','DOCUMENT_CREATED')");
                // Composite key (tenant_id, return_transaction_id) means a mutation can only point
                // at a return transaction of the same tenant; the principal table needs a unique
                // key on (tenant_id, id). Restrict blocks deleting a return transaction while any
                // mutation still refers to it.
                table.ForeignKey(
                    name: "FK_return_mutations_return_transactions_tenant_id_return_trans~",
                    columns: x => new { x.tenant_id, x.return_transaction_id },
                    principalSchema: "jallavan",
                    principalTable: "return_transactions",
                    principalColumns: new[] { "tenant_id", "id" },
                    onDelete: ReferentialAction.Restrict);
            }

            /// <summary>
            /// Keys and constraints for the return_settlements table, applied inside its
            /// CreateTable call.
            /// </summary>
            internal void ConfigureReturnSettlements(Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.CreateTableBuilder<ot<Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>>> table)
            {
                table.PrimaryKey("PK_return_settlements", x => x.id);
                // Strictly positive, so a zero or negative settlement is rejected by the database
                // and never stored.
                table.CheckConstraint("ck_return_settlement", "amount > 0");
                // Only these two methods are accepted, and the comparison is case-sensitive, so
                // 'cash' in lower case fails the check.
                table.CheckConstraint("ck_return_settlements_method", "method IN ('CASH','CARD')");
                // Same tenant-scoped link as the mutations table: a settlement cannot reference
                // another tenant's return transaction, and Restrict blocks deleting a return
                // transaction that still has settlements.
                table.ForeignKey(
                    name: "FK_return_settlements_return_transactions_tenant_id_return_tra~",
                    columns: x => new { x.tenant_id, x.return_transaction_id },
                    principalSchema: "jallavan",
                    principalTable: "return_transactions",
                    principalColumns: new[] { "tenant_id", "id" },
                    onDelete: ReferentialAction.Restrict);
            }
        }
    }
}
