/*
 * Configures the cash_movements table: primary key, value checks and a composite foreign key to
 * jallavan.cash_sessions. Columns builds the column selectors from property names at runtime, so
 * any columns type works.
 */
namespace Jallavan.Infrastructure.Migrations;

using System;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using NpgsqlTypes;

/// <inheritdoc />
public partial class CashSessionFoundation : Migration
{
    private sealed partial class TableBuilders
    {
        internal void ConfigureCashMovements<TColumns>(CreateTableBuilder<TColumns> table) {
                table.PrimaryKey("PK_cash_movements", Columns<TColumns>("id"));
                table.CheckConstraint("ck_cash_movement_amount",
                    "amount > 0");
                table.CheckConstraint("ck_cash_movements_type",
                    "type IN ('CASH_IN','CASH_OUT')");
                // Sharing tenant, store and terminal with the session id ties each movement to a
                // session of its own terminal; Restrict blocks deleting a session that has
                // movements.
                table.ForeignKey(
                    "FK_cash_movements_cash_sessions_tenant_id_store_id_terminal_id~",
                    Columns<TColumns>("tenant_id", "store_id", "terminal_id", "session_id"),
                    "cash_sessions",
                    new[] { "tenant_id", "store_id", "terminal_id", "id" },
                    principalSchema: "jallavan",
                    onDelete: ReferentialAction.Restrict);
        }

        /// <summary>
        /// Builds x =&gt; x.a for one name, or x =&gt; new Tuple&lt;...&gt;(x.a, x.b) for several.
        /// </summary>
        private static Expression<Func<TColumns, object>> Columns<TColumns>(params string[] names)
        {
            var parameter = Expression.Parameter(typeof(TColumns), "x");
            var members = names
                .Select(name => (Expression)Expression.Property(parameter, name))
                .ToArray();

            if (members.Length == 1)
            {
                return Expression.Lambda<Func<TColumns, object>>(members[0], parameter);
            }

            // Three names of types A, B, C resolve System.Tuple`3 and close it to Tuple<A,B,C>.
            var tupleType = typeof(Tuple).Assembly
                .GetType("System.Tuple`" + members.Length)!
                .MakeGenericType(members.Select(member => member.Type).ToArray());

            return Expression.Lambda<Func<TColumns, object>>(
                Expression.New(tupleType.GetConstructors().Single(), members),
                parameter);
        }
    }
}
