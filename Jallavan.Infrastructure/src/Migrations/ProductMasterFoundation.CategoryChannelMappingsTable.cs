/*
 * Adds the category channel mappings table's constraints to an EF Core create-table builder: a
 * primary key on id, a status check allowing only ACTIVE or INACTIVE, and a composite foreign key
 * to jallavan.tenant_categories.
 */
using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

namespace Jallavan.Infrastructure.Migrations {
    public partial class ProductMasterFoundation : Migration {
        [Serializable]
        private sealed class CategoryChannelMappingsTable {
            internal void ConfigureConstraints<TColumns>(CreateTableBuilder<TColumns> table) {
                // Column lambdas are built as expression trees because the column type is a
                // generic parameter; Expression.Property throws if TColumns lacks the named
                // property.
                var x = Expression.Parameter(typeof(TColumns), "x");
                table.PrimaryKey("PK_category_channel_mappings", Expression.Lambda<Func<TColumns, object>>(Expression.Property(x, "id"), x));
                table.CheckConstraint("ck_category_channel_mappings_status", "status IN ('ACTIVE','INACTIVE')");
                var tenantId = Expression.Property(x, "tenant_id");
                var categoryId = Expression.Property(x, "category_id");
                var keyType = typeof(Tuple<,>).MakeGenericType(tenantId.Type, categoryId.Type);
                // The constructor takes tenant_id then category_id, pairing them in order with the
                // principal columns tenant_id and id.
                var keyColumns = Expression.New(keyType.GetConstructor(new[] { tenantId.Type, categoryId.Type }), tenantId, categoryId);
                // Restrict blocks deleting a tenant category while mappings still reference it.
                table.ForeignKey(
                    "FK_category_channel_mappings_tenant_categories_tenant_id_categ~",
                    Expression.Lambda<Func<TColumns, object>>(keyColumns, x),
                    "tenant_categories",
                    new[] { "tenant_id", "id" },
                    principalSchema: "jallavan",
                    onUpdate: ReferentialAction.NoAction,
                    onDelete: ReferentialAction.Restrict);
            }
        }
    }
}
