namespace Jallavan.Infrastructure.Migrations;

/// <summary>
/// Adds the Reorder Assistant foundation exactly once.
///
/// reorder_policies is tenant-owned by mandatory tenant_id and optional
/// (tenant_id, store_id) / (tenant_id, product_id) references. The database
/// constructively proves the four exact scope shapes, minimum/maximum
/// ordering, enum/range CHECKs, non-null NOT VALID (tenant_id,id) composite FKs,
/// and the partial unique index declared on the DbContext. It deliberately does
/// not enforce the cross-row no-overlap rule or positive-possibility rule;
/// ReorderPolicyWriteService is the authoritative write guard.
/// </summary>

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Jallavan.Infrastructure;

#nullable disable

public partial class ReorderFoundation : Migration
{
}
