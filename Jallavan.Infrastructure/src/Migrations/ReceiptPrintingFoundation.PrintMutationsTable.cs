/*
 * Sets up the print_mutations table's primary key, a check constraint on kind, and two composite
 * foreign keys while the table is created. Columns turns string property names into the
 * column-selector lambdas the builder methods take.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    public partial class ReceiptPrintingFoundation : Migration
    {
        private static void ApplyPrintMutationsTable<TColumns>(CreateTableBuilder<TColumns> table)
        {
            table.PrimaryKey("PK_print_mutations", Columns<TColumns>("id"));
            table.CheckConstraint("ck_print_mutations_kind", "kind IN ('REQUESTED','CLAIMED','CLAIM_EXPIRED','FAILED','COMPLETED')");
            // The attempt key includes tenant_id and print_job_id, so a mutation's attempt must
            // belong to the same tenant and job; Restrict blocks deleting a referenced attempt.
            table.ForeignKey("FK_print_mutations_print_attempts_tenant_id_print_job_id_print~", Columns<TColumns>("tenant_id", "print_job_id", "print_attempt_id"), "print_attempts", new[] { "tenant_id", "print_job_id", "id" }, "jallavan", onDelete: ReferentialAction.Restrict);
            table.ForeignKey("FK_print_mutations_print_jobs_tenant_id_print_job_id", Columns<TColumns>("tenant_id", "print_job_id"), "print_jobs", new[] { "tenant_id", "id" }, "jallavan", onDelete: ReferentialAction.Restrict);
        }

        private static Expression<Func<TColumns, object>> Columns<TColumns>(params string[] names)
        {
            var x = Expression.Parameter(typeof(TColumns), "x");
            // Each name must be a property of TColumns, or Expression.Property throws.
            var members = names.Select(name => (Expression)Expression.Property(x, name)).ToArray();
            if (members.Length == 1)
            {
                return Expression.Lambda<Func<TColumns, object>>(members[0], x);
            }

            var memberTypes = members.Select(member => member.Type).ToArray();
            // For example, three names give System.Tuple`3 closed over the three property types,
            // and its constructor takes them in name order.
            var tupleType = typeof(Tuple).Assembly.GetType("System.Tuple`" + members.Length).MakeGenericType(memberTypes);
            var body = Expression.New(tupleType.GetConstructor(memberTypes), members);
            return Expression.Lambda<Func<TColumns, object>>(body, x);
        }
    }
}
