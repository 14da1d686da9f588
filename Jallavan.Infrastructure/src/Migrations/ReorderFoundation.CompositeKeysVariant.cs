/*
 * Rebuilds the keys of the listed IA_ and FND_ tables so that each row is identified by its Id
 * together with its tenant column, and records the model that results. Up runs in fixed stages: it
 * drops the three single-column foreign keys, drops each listed primary key, renames
 * RepairIntakeId to SourceIntakeId along with its two indexes, and adds MemberType plus five
 * tenant-profile columns. It then re-adds each primary key as a composite and adds foreign keys
 * that match on both Id and tenant. Down undoes these stages in reverse order. BuildTargetModel
 * only describes entities, column types, keys, indexes and check constraints for EF Core's model
 * comparison and executes nothing against the database.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(FoundationDbContext))]
    [Migration("20260908114440_ReorderFoundation")]
    public partial class ReorderFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Foreign keys that reference the single-column primary keys are dropped first,
            // because a primary key cannot be dropped while a foreign key still depends on it.
            migrationBuilder.DropForeignKey(
                name: "FK_IA_RepairCase_Intake_Intake_RepairIntakeId",
                table: "IA_RepairCase");

            // The lease's link to IA_Tenant also references a single-column key that is about to
            // be replaced. It is dropped here and not restored in Up; the tenant links added at
            // the end of Up match on two columns instead.
            migrationBuilder.DropForeignKey(
                name: "FK_IA_TenancyLease_Tenant_TenantId",
                table: "IA_TenancyLease");

            // Dropping the lease's UnitId link releases PK_IA_Unit so it can be rebuilt below. Up
            // later adds a replacement link that pairs UnitId with TenantId.
            migrationBuilder.DropForeignKey(
                name: "FK_IA_TenancyLease_Unit_UnitId",
                table: "IA_TenancyLease");

            // Every primary key is dropped before any is re-added, so each table can move from a
            // key on Id alone to a key on Id and its tenant column.
            migrationBuilder.DropPrimaryKey(
                name: "PK_IA_TenancyLease",
                table: "IA_TenancyLease");

            // This drop can succeed because FK_IA_TenancyLease_Tenant_TenantId, which pointed at
            // this key, was removed in the first group of statements.
            migrationBuilder.DropPrimaryKey(
                name: "PK_IA_Tenant",
                table: "IA_Tenant");

            // The repair case's own key is rebuilt as well, so both ends of the new SourceIntakeId
            // link are identified per tenant.
            migrationBuilder.DropPrimaryKey(
                name: "PK_IA_RepairCase",
                table: "IA_RepairCase");

            // PK_IA_Intake was the target of the intake link dropped first. Its composite
            // replacement is the key the new SourceIntakeId link points at.
            migrationBuilder.DropPrimaryKey(
                name: "PK_IA_Intake",
                table: "IA_Intake");

            // PK_IA_Unit was the target of the lease's UnitId link, which was also dropped first,
            // so nothing blocks this drop.
            migrationBuilder.DropPrimaryKey(
                name: "PK_IA_Unit",
                table: "IA_Unit");

            // IA_Site gets no new foreign key in this migration; only its primary key changes
            // shape.
            migrationBuilder.DropPrimaryKey(
                name: "PK_IA_Site",
                table: "IA_Site");

            // No foreign key is dropped for FND_AcTenantMembership beforehand, so this step
            // succeeds only if nothing still depends on PK_FND_AcTenantMembership.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AcTenantMembership",
                table: "FND_AcTenantMembership");

            // FND_AcRole's model entry below declares HasKey("Id", "TenantId"), which the re-added
            // key matches.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AcRole",
                table: "FND_AcRole");

            // The effective-permission table is re-keyed like the others; its model entry declares
            // the same two-column key.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AcEffectivePermission",
                table: "FND_AcEffectivePermission");

            // FND_AcPrincipalRole is the table that both the principal-role and role-assignment
            // entities map to in the model below, and one key serves both.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AcPrincipalRole",
                table: "FND_AcPrincipalRole");

            // Permission grants are re-keyed on Id and TenantId. GranteeTenantId, a separate
            // column, takes no part in the key.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AcPermissionGrant",
                table: "FND_AcPermissionGrant");

            // FND_AcPermission has no model entry in BuildTargetModel here; only its key changes
            // in this migration.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AcPermission",
                table: "FND_AcPermission");

            // Role names are also held unique per tenant by a separate (TenantId, Name) index in
            // the model, which this key change leaves alone.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_Role",
                table: "FND_Role");

            // FND_Tenant's key is rebuilt in the same run that adds its five new profile columns
            // below.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_Tenant",
                table: "FND_Tenant");

            // The audit log is re-keyed so the same Id may appear once in each tenant.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AuditLog",
                table: "FND_AuditLog");

            // Notification rows move to the same two-column key shape.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_Notification",
                table: "FND_Notification");

            // FND_AcTenantIdentity is dropped and re-added with the two-column key like the
            // others.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AcTenantIdentity",
                table: "FND_AcTenantIdentity");

            // FND_AcTenant has no model entry in BuildTargetModel here; only its primary key
            // changes.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AcTenant",
                table: "FND_AcTenant");

            // The identity table is rebuilt with the composite key that its model entry declares.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AcIdentity",
                table: "FND_AcIdentity");

            // Geographic units are re-keyed; their separate key-consistency check in the model is
            // unaffected.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_GeoUnit",
                table: "FND_GeoUnit");

            // Import runs get the composite key as well.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_GeoImportRun",
                table: "FND_GeoImportRun");

            // Credentials keep their unique UserId index from the model, which still permits one
            // row per user whatever the key looks like.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AcUserCredential",
                table: "FND_AcUserCredential");

            // FND_Billing is included in the same drop-and-re-add sequence as the other FND_
            // tables.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_Billing",
                table: "FND_Billing");

            // Password policies are re-keyed; the model's TenantId-positive check remains a
            // separate rule.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_TenantPasswordPolicy",
                table: "FND_TenantPasswordPolicy");

            // FND_GovernmentCode is dropped here like the rest, but its replacement key uses
            // JallavanTenantId as the second column.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_GovernmentCode",
                table: "FND_GovernmentCode");

            // This is the last key dropped. From this point until the AddPrimaryKey statements,
            // none of the listed tables has a primary key.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AcSessionMfaChallenge",
                table: "FND_AcSessionMfaChallenge");

            // The column rename keeps the stored intake links. Only the column name changes, so
            // existing repair cases keep pointing at the same intake rows.
            migrationBuilder.RenameColumn(
                name: "RepairIntakeId",
                table: "IA_RepairCase",
                newName: "SourceIntakeId");

            // The index names follow the column name. Renaming them here keeps them matching the
            // convention the model expects for SourceIntakeId.
            migrationBuilder.RenameIndex(
                name: "IX_IA_RepairCase_TenantId_RepairIntakeId",
                table: "IA_RepairCase",
                newName: "IX_IA_RepairCase_TenantId_SourceIntakeId");

            // The second index on the column is renamed the same way, so both IX_IA_RepairCase
            // names refer to SourceIntakeId.
            migrationBuilder.RenameIndex(
                name: "IX_IA_RepairCase_RepairIntakeId",
                table: "IA_RepairCase",
                newName: "IX_IA_RepairCase_SourceIntakeId");

            // Existing lease rows get an empty string because the column is non-nullable. Code
            // that reads MemberType must handle "" for rows created before this migration.
            migrationBuilder.AddColumn<string>(
                name: "MemberType",
                table: "IA_TenancyLease",
                type: "TEXT",
                maxLength: 24,
                nullable: false,
                defaultValue: "");

            // All new tenant-profile fields are nullable, so existing FND_Tenant rows stay valid
            // without any backfill.
            migrationBuilder.AddColumn<string>(
                name: "SourceEventId",
                table: "FND_Tenant",
                type: "TEXT",
                nullable: true);

            // SourceSystem, capped at 64 characters, starts out null on every existing tenant row.
            migrationBuilder.AddColumn<string>(
                name: "SourceSystem",
                table: "FND_Tenant",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            // TenantCode allows up to 32 characters and is null for existing rows until a value is
            // written.
            migrationBuilder.AddColumn<string>(
                name: "TenantCode",
                table: "FND_Tenant",
                type: "TEXT",
                maxLength: 32,
                nullable: true);

            // The length limit of 254 matches the Email columns on identity and membership
            // records.
            migrationBuilder.AddColumn<string>(
                name: "TenantEmail",
                table: "FND_Tenant",
                type: "TEXT",
                maxLength: 254,
                nullable: true);

            // TenantNumber allows up to 64 characters and, like the other four new columns, is
            // optional.
            migrationBuilder.AddColumn<string>(
                name: "TenantNumber",
                table: "FND_Tenant",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            // Composite keys are added only after the new columns and the rename exist. Each key
            // pairs Id with TenantId (JallavanTenantId in FND_GovernmentCode), so the same Id may
            // appear once per tenant.
            migrationBuilder.AddPrimaryKey(
                name: "PK_IA_TenancyLease",
                table: "IA_TenancyLease",
                columns: new[] { "Id", "TenantId" });

            // Each old key on Id alone was unique, so every (Id, TenantId) pair in existing rows
            // is already distinct, and duplicates cannot block this step.
            migrationBuilder.AddPrimaryKey(
                name: "PK_IA_Tenant",
                table: "IA_Tenant",
                columns: new[] { "Id", "TenantId" });

            // The repair case key must exist before the SourceIntakeId foreign key below, which is
            // declared from this table.
            migrationBuilder.AddPrimaryKey(
                name: "PK_IA_RepairCase",
                table: "IA_RepairCase",
                columns: new[] { "Id", "TenantId" });

            // IA_Intake's composite key is what the new SourceIntakeId link references, so it has
            // to be added before that foreign key.
            migrationBuilder.AddPrimaryKey(
                name: "PK_IA_Intake",
                table: "IA_Intake",
                columns: new[] { "Id", "TenantId" });

            // IA_Unit gets its composite key ahead of the lease link that matches UnitId and
            // TenantId against it.
            migrationBuilder.AddPrimaryKey(
                name: "PK_IA_Unit",
                table: "IA_Unit",
                columns: new[] { "Id", "TenantId" });

            // IA_Site regains a key here, now made of Id and TenantId.
            migrationBuilder.AddPrimaryKey(
                name: "PK_IA_Site",
                table: "IA_Site",
                columns: new[] { "Id", "TenantId" });

            // Memberships are re-keyed on Id and TenantId, the shape their model entry declares.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AcTenantMembership",
                table: "FND_AcTenantMembership",
                columns: new[] { "Id", "TenantId" });

            // Roles use the composite key; RoleCode and RoleName are not part of it.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AcRole",
                table: "FND_AcRole",
                columns: new[] { "Id", "TenantId" });

            // Effective permissions regain a key made of Id and TenantId.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AcEffectivePermission",
                table: "FND_AcEffectivePermission",
                columns: new[] { "Id", "TenantId" });

            // FND_AcPrincipalRole regains a key made of Id and TenantId.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AcPrincipalRole",
                table: "FND_AcPrincipalRole",
                columns: new[] { "Id", "TenantId" });

            // Permission grants are keyed per tenant from here on.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AcPermissionGrant",
                table: "FND_AcPermissionGrant",
                columns: new[] { "Id", "TenantId" });

            // FND_AcPermission regains a key made of Id and TenantId.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AcPermission",
                table: "FND_AcPermission",
                columns: new[] { "Id", "TenantId" });

            // FND_Role regains a key made of Id and TenantId.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_Role",
                table: "FND_Role",
                columns: new[] { "Id", "TenantId" });

            // FND_Tenant gets its composite key only after the five profile columns exist,
            // matching the stage order of Up.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_Tenant",
                table: "FND_Tenant",
                columns: new[] { "Id", "TenantId" });

            // Audit log rows now need a distinct Id only within each tenant.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AuditLog",
                table: "FND_AuditLog",
                columns: new[] { "Id", "TenantId" });

            // Notifications now need a distinct Id only within each tenant.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_Notification",
                table: "FND_Notification",
                columns: new[] { "Id", "TenantId" });

            // FND_AcTenantIdentity regains a key made of Id and TenantId.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AcTenantIdentity",
                table: "FND_AcTenantIdentity",
                columns: new[] { "Id", "TenantId" });

            // FND_AcTenant regains a key made of Id and TenantId.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AcTenant",
                table: "FND_AcTenant",
                columns: new[] { "Id", "TenantId" });

            // Identities are now keyed per tenant.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AcIdentity",
                table: "FND_AcIdentity",
                columns: new[] { "Id", "TenantId" });

            // Geographic units are now keyed per tenant.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_GeoUnit",
                table: "FND_GeoUnit",
                columns: new[] { "Id", "TenantId" });

            // Import runs are now keyed per tenant.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_GeoImportRun",
                table: "FND_GeoImportRun",
                columns: new[] { "Id", "TenantId" });

            // Credentials are now keyed per tenant; the unique UserId index still applies across
            // tenants.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AcUserCredential",
                table: "FND_AcUserCredential",
                columns: new[] { "Id", "TenantId" });

            // FND_Billing regains a key made of Id and TenantId.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_Billing",
                table: "FND_Billing",
                columns: new[] { "Id", "TenantId" });

            // Password policies are now keyed per tenant.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_TenantPasswordPolicy",
                table: "FND_TenantPasswordPolicy",
                columns: new[] { "Id", "TenantId" });

            // The tenant column for this table is JallavanTenantId, so the pair here is (Id,
            // JallavanTenantId), not (Id, TenantId).
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_GovernmentCode",
                table: "FND_GovernmentCode",
                columns: new[] { "Id", "JallavanTenantId" });

            // The MFA challenge table is the last to regain its key before the foreign keys are
            // added.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AcSessionMfaChallenge",
                table: "FND_AcSessionMfaChallenge",
                columns: new[] { "Id", "TenantId" });

            // This foreign key is added after both IA_Intake and IA_RepairCase have their
            // composite keys, since it references Id and TenantId together. A case can therefore
            // only point at an intake in its own tenant. Deleting the intake sets the link to null
            // and leaves the case in place.
            migrationBuilder.AddForeignKey(
                name: "FK_IA_RepairCase_IA_Intake_SourceIntakeId_TenantId",
                table: "IA_RepairCase",
                columns: new[] { "SourceIntakeId", "TenantId" },
                principalTable: "IA_Intake",
                principalColumns: new[] { "Id", "TenantId" },
                onDelete: ReferentialAction.SetNull);

            // A lease points at a unit of its own tenant, and Restrict blocks deleting a unit that
            // leases still reference.
            migrationBuilder.AddForeignKey(
                name: "FK_IA_TenancyLease_IA_Unit_UnitId_TenantId",
                table: "IA_TenancyLease",
                columns: new[] { "UnitId", "TenantId" },
                principalTable: "IA_Unit",
                principalColumns: new[] { "Id", "TenantId" },
                onDelete: ReferentialAction.Restrict);

            // Restrict blocks deleting a tenant profile while leases still reference it.
            migrationBuilder.AddForeignKey(
                name: "FK_IA_TenancyLease_FND_Tenant_TenantId",
                table: "IA_TenancyLease",
                columns: new[] { "TenantId", "TenantId" },
                principalTable: "FND_Tenant",
                principalColumns: new[] { "Id", "TenantId" },
                onDelete: ReferentialAction.Restrict);

            // TenantId is given for both referencing columns, so a lease with TenantId 7 needs an
            // IA_Tenant row whose Id is 7 and whose TenantId is also 7.
            migrationBuilder.AddForeignKey(
                name: "FK_IA_TenancyLease_IA_Tenant_TenantId_TenantId",
                table: "IA_TenancyLease",
                columns: new[] { "TenantId", "TenantId" },
                principalTable: "IA_Tenant",
                principalColumns: new[] { "Id", "TenantId" },
                onDelete: ReferentialAction.Restrict);

            // This link also matches the lease's TenantId against both Id and TenantId of a
            // FND_Tenant row. For example, TenantId 7 requires a FND_Tenant row with Id 7 and
            // TenantId 7, and Restrict keeps that row from being deleted while the lease exists.
            migrationBuilder.AddForeignKey(
                name: "FK_IA_TenancyLease_foundation_tenant_TenantId_TenantId",
                table: "IA_TenancyLease",
                columns: new[] { "TenantId", "TenantId" },
                principalTable: "FND_Tenant",
                principalColumns: new[] { "Id", "TenantId" },
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down mirrors Up. The new foreign keys are dropped first, because they depend on the
            // composite primary keys that are about to be replaced.
            migrationBuilder.DropForeignKey(
                name: "FK_IA_RepairCase_IA_Intake_SourceIntakeId_TenantId",
                table: "IA_RepairCase");

            // The unit link is removed so PK_IA_Unit can be dropped further down.
            migrationBuilder.DropForeignKey(
                name: "FK_IA_TenancyLease_IA_Unit_UnitId_TenantId",
                table: "IA_TenancyLease");

            // Each tenant link from Up is dropped before the composite keys of FND_Tenant and
            // IA_Tenant go away.
            migrationBuilder.DropForeignKey(
                name: "FK_IA_TenancyLease_FND_Tenant_TenantId",
                table: "IA_TenancyLease");

            // The IA_Tenant link has to go before PK_IA_Tenant is dropped below.
            migrationBuilder.DropForeignKey(
                name: "FK_IA_TenancyLease_IA_Tenant_TenantId_TenantId",
                table: "IA_TenancyLease");

            // This is the last foreign key that depends on a composite key. After it, all the
            // listed primary keys can be dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_IA_TenancyLease_foundation_tenant_TenantId_TenantId",
                table: "IA_TenancyLease");

            // From here to the column drops, Down removes the same set of primary keys that Up
            // added.
            migrationBuilder.DropPrimaryKey(
                name: "PK_IA_TenancyLease",
                table: "IA_TenancyLease");

            // IA_Tenant's composite key is removed; the single-column key comes back later in
            // Down.
            migrationBuilder.DropPrimaryKey(
                name: "PK_IA_Tenant",
                table: "IA_Tenant");

            // The repair case key is dropped before SourceIntakeId is renamed back.
            migrationBuilder.DropPrimaryKey(
                name: "PK_IA_RepairCase",
                table: "IA_RepairCase");

            // IA_Intake loses its composite key, which the dropped SourceIntakeId link had
            // referenced.
            migrationBuilder.DropPrimaryKey(
                name: "PK_IA_Intake",
                table: "IA_Intake");

            // IA_Unit loses its composite key, which the dropped lease link had referenced.
            migrationBuilder.DropPrimaryKey(
                name: "PK_IA_Unit",
                table: "IA_Unit");

            // IA_Site's key is removed so it can return to Id alone.
            migrationBuilder.DropPrimaryKey(
                name: "PK_IA_Site",
                table: "IA_Site");

            // The membership key is removed so it can return to Id alone.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AcTenantMembership",
                table: "FND_AcTenantMembership");

            // The role key is removed so it can return to Id alone.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AcRole",
                table: "FND_AcRole");

            // The effective-permission key is removed so it can return to Id alone.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AcEffectivePermission",
                table: "FND_AcEffectivePermission");

            // FND_AcPrincipalRole's key is removed so it can return to Id alone.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AcPrincipalRole",
                table: "FND_AcPrincipalRole");

            // The permission-grant key is removed so it can return to Id alone.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AcPermissionGrant",
                table: "FND_AcPermissionGrant");

            // FND_AcPermission's key is removed so it can return to Id alone.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AcPermission",
                table: "FND_AcPermission");

            // FND_Role's key is removed so it can return to Id alone.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_Role",
                table: "FND_Role");

            // FND_Tenant's key is removed before its profile columns are dropped.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_Tenant",
                table: "FND_Tenant");

            // The audit log key is removed so it can return to Id alone.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AuditLog",
                table: "FND_AuditLog");

            // The notification key is removed so it can return to Id alone.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_Notification",
                table: "FND_Notification");

            // FND_AcTenantIdentity's key is removed so it can return to Id alone.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AcTenantIdentity",
                table: "FND_AcTenantIdentity");

            // FND_AcTenant's key is removed so it can return to Id alone.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AcTenant",
                table: "FND_AcTenant");

            // The identity key is removed so it can return to Id alone.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AcIdentity",
                table: "FND_AcIdentity");

            // The geographic unit key is removed so it can return to Id alone.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_GeoUnit",
                table: "FND_GeoUnit");

            // The import-run key is removed so it can return to Id alone.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_GeoImportRun",
                table: "FND_GeoImportRun");

            // The credential key is removed so it can return to Id alone.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AcUserCredential",
                table: "FND_AcUserCredential");

            // FND_Billing's key is removed so it can return to Id alone.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_Billing",
                table: "FND_Billing");

            // The password-policy key is removed so it can return to Id alone.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_TenantPasswordPolicy",
                table: "FND_TenantPasswordPolicy");

            // The (Id, JallavanTenantId) key is removed so it can return to Id alone.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_GovernmentCode",
                table: "FND_GovernmentCode");

            // The last composite key is dropped. None of the listed tables has a primary key until
            // the AddPrimaryKey calls below.
            migrationBuilder.DropPrimaryKey(
                name: "PK_FND_AcSessionMfaChallenge",
                table: "FND_AcSessionMfaChallenge");

            // Dropping these columns discards any MemberType and tenant-profile identifying values
            // written since Up ran.
            migrationBuilder.DropColumn(
                name: "MemberType",
                table: "IA_TenancyLease");

            // If Up runs again, SourceEventId comes back as a nullable column with null in every
            // row.
            migrationBuilder.DropColumn(
                name: "SourceEventId",
                table: "FND_Tenant");

            // Like SourceEventId, SourceSystem returns empty (null) if Up runs again.
            migrationBuilder.DropColumn(
                name: "SourceSystem",
                table: "FND_Tenant");

            // Dropping TenantCode loses its values; a fresh Up would restore only the empty
            // column.
            migrationBuilder.DropColumn(
                name: "TenantCode",
                table: "FND_Tenant");

            // TenantEmail values are lost with the column.
            migrationBuilder.DropColumn(
                name: "TenantEmail",
                table: "FND_Tenant");

            // This is the last of the five profile columns Up added to FND_Tenant.
            migrationBuilder.DropColumn(
                name: "TenantNumber",
                table: "FND_Tenant");

            // The column is renamed back before the single-column foreign keys are re-created,
            // because the restored foreign key refers to RepairIntakeId by name.
            migrationBuilder.RenameColumn(
                name: "SourceIntakeId",
                table: "IA_RepairCase",
                newName: "RepairIntakeId");

            // The index names return to the RepairIntakeId form so they match the column name
            // again.
            migrationBuilder.RenameIndex(
                name: "IX_IA_RepairCase_TenantId_SourceIntakeId",
                table: "IA_RepairCase",
                newName: "IX_IA_RepairCase_TenantId_RepairIntakeId");

            // The second index is renamed back in the same way.
            migrationBuilder.RenameIndex(
                name: "IX_IA_RepairCase_SourceIntakeId",
                table: "IA_RepairCase",
                newName: "IX_IA_RepairCase_RepairIntakeId");

            // Single-column keys fail to apply if, after Up, two tenants have stored rows with the
            // same Id.
            migrationBuilder.AddPrimaryKey(
                name: "PK_IA_TenancyLease",
                table: "IA_TenancyLease",
                column: "Id");

            // The lease key returns to Id alone. It fails if leases in different tenants share an
            // Id.
            migrationBuilder.AddPrimaryKey(
                name: "PK_IA_Tenant",
                table: "IA_Tenant",
                column: "Id");

            // The repair case key returns to Id alone, which the restored intake link below does
            // not need but the table's old shape had.
            migrationBuilder.AddPrimaryKey(
                name: "PK_IA_RepairCase",
                table: "IA_RepairCase",
                column: "Id");

            // IA_Intake must regain its single-column key before the restored RepairIntakeId link
            // is added at the end of Down.
            migrationBuilder.AddPrimaryKey(
                name: "PK_IA_Intake",
                table: "IA_Intake",
                column: "Id");

            // IA_Unit must regain its single-column key before the restored UnitId link.
            migrationBuilder.AddPrimaryKey(
                name: "PK_IA_Unit",
                table: "IA_Unit",
                column: "Id");

            // IA_Site returns to a key on Id alone.
            migrationBuilder.AddPrimaryKey(
                name: "PK_IA_Site",
                table: "IA_Site",
                column: "Id");

            // Memberships return to a key on Id alone.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AcTenantMembership",
                table: "FND_AcTenantMembership",
                column: "Id");

            // Roles return to a key on Id alone.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AcRole",
                table: "FND_AcRole",
                column: "Id");

            // Effective permissions return to a key on Id alone.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AcEffectivePermission",
                table: "FND_AcEffectivePermission",
                column: "Id");

            // FND_AcPrincipalRole returns to a key on Id alone.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AcPrincipalRole",
                table: "FND_AcPrincipalRole",
                column: "Id");

            // Permission grants return to a key on Id alone.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AcPermissionGrant",
                table: "FND_AcPermissionGrant",
                column: "Id");

            // FND_AcPermission returns to a key on Id alone.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AcPermission",
                table: "FND_AcPermission",
                column: "Id");

            // FND_Role returns to a key on Id alone.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_Role",
                table: "FND_Role",
                column: "Id");

            // FND_Tenant returns to a key on Id alone.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_Tenant",
                table: "FND_Tenant",
                column: "Id");

            // The audit log returns to a key on Id alone, and fails if two tenants logged rows
            // with the same Id after Up.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AuditLog",
                table: "FND_AuditLog",
                column: "Id");

            // Notifications return to a key on Id alone.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_Notification",
                table: "FND_Notification",
                column: "Id");

            // FND_AcTenantIdentity returns to a key on Id alone.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AcTenantIdentity",
                table: "FND_AcTenantIdentity",
                column: "Id");

            // FND_AcTenant returns to a key on Id alone.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AcTenant",
                table: "FND_AcTenant",
                column: "Id");

            // Identities return to a key on Id alone.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AcIdentity",
                table: "FND_AcIdentity",
                column: "Id");

            // Geographic units return to a key on Id alone.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_GeoUnit",
                table: "FND_GeoUnit",
                column: "Id");

            // Import runs return to a key on Id alone.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_GeoImportRun",
                table: "FND_GeoImportRun",
                column: "Id");

            // Credentials return to a key on Id alone.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AcUserCredential",
                table: "FND_AcUserCredential",
                column: "Id");

            // FND_Billing returns to a key on Id alone.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_Billing",
                table: "FND_Billing",
                column: "Id");

            // Password policies return to a key on Id alone.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_TenantPasswordPolicy",
                table: "FND_TenantPasswordPolicy",
                column: "Id");

            // FND_GovernmentCode drops JallavanTenantId from its key and returns to Id alone.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_GovernmentCode",
                table: "FND_GovernmentCode",
                column: "Id");

            // The MFA challenge table is the last to regain a single-column key.
            migrationBuilder.AddPrimaryKey(
                name: "PK_FND_AcSessionMfaChallenge",
                table: "FND_AcSessionMfaChallenge",
                column: "Id");

            // The restored foreign keys reference Id alone, so they can only be added once the
            // single-column primary keys exist again.
            migrationBuilder.AddForeignKey(
                name: "FK_IA_RepairCase_Intake_Intake_RepairIntakeId",
                table: "IA_RepairCase",
                column: "RepairIntakeId",
                principalTable: "IA_Intake",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            // The lease's TenantId once again references IA_Tenant by Id alone, as it did before
            // Up, with Restrict on delete.
            migrationBuilder.AddForeignKey(
                name: "FK_IA_TenancyLease_Tenant_TenantId",
                table: "IA_TenancyLease",
                column: "TenantId",
                principalTable: "IA_Tenant",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // The lease's UnitId once again references IA_Unit by Id alone. Restrict still blocks
            // deleting a unit that leases reference.
            migrationBuilder.AddForeignKey(
                name: "FK_IA_TenancyLease_Unit_UnitId",
                table: "IA_TenancyLease",
                column: "UnitId",
                principalTable: "IA_Unit",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // The statements below describe the model snapshot after this migration. EF Core
            // compares it with the next model change to work out the following migration.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.8")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Effective permission rows hold three application flags, source-grant and
            // scope-target lists as TEXT, and rebuild bookkeeping, keyed by Id and TenantId.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationAccounts.AcEffectivePermissionRecord", b =>
                {
                    // ValueGeneratedOnAdd tells EF Core the store supplies Id on insert when the
                    // entity leaves it at its default.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // The three Applies flags are stored as INTEGER columns, since bool maps to
                    // INTEGER in this model.
                    b.Property<bool>("AppliesToAdministration")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("AppliesToOperationalApplication")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("AppliesToTenantPortal")
                        .HasColumnType("INTEGER");

                    // ComputedVersion is a long with no check constraint, so any 64-bit value is
                    // accepted.
                    b.Property<long>("ComputedVersion")
                        .HasColumnType("INTEGER");

                    // LastRebuildError is optional and capped at 4000 characters.
                    b.Property<string>("LastRebuildError")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    // DateTime values are stored as TEXT throughout this model. The rebuild
                    // request time is non-nullable, while LastRebuiltUtc below may be null.
                    b.Property<DateTime>("LastRebuildRequestedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastRebuiltUtc")
                        .HasColumnType("TEXT");

                    // Modules is required but has no maximum length in the model.
                    b.Property<string>("Modules")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("PermissionId")
                        .HasColumnType("INTEGER");

                    // RevokedUtc is nullable, so a row may carry no revocation time at all.
                    b.Property<DateTime?>("RevokedUtc")
                        .HasColumnType("TEXT");

                    // ScopeTargetIds is required with no length cap here, unlike the
                    // 4000-character cap on the grant table's column of the same name.
                    b.Property<string>("ScopeTargetIds")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Here ScopeTargetType is a string of up to 128 characters, while the grant
                    // table stores a field of the same name as an integer.
                    b.Property<string>("ScopeTargetType")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceGrantIds")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // TenantId is an int and the second half of the composite key.
                    b.Property<int>("TenantId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("UserId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id", "TenantId");

                    // Passing null for the schema keeps the table in the connection's default
                    // schema.
                    b.ToTable("FND_AcEffectivePermission", null, t =>
                        {
                            // An effective permission must come from at least one grant, so the
                            // literal empty JSON array is rejected.
                            t.HasCheckConstraint("CK_FND_AcEffectivePermission_Source", "SourceGrantIds <> '[]'");
                        });
                });

            // Identity rows combine profile data, approval state, stored password material and an
            // optimistic concurrency token, keyed by Id and TenantId.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationAccounts.AcIdentityRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // AccessScope, AccountStatus, ApprovalStatus and similar fields are stored as
                    // plain INTEGER values with no range check in this model.
                    b.Property<int>("AccessScope")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AccountStatus")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ApprovalStatus")
                        .HasColumnType("INTEGER");

                    // CanBackdateEvidence is a bool stored as INTEGER.
                    b.Property<bool>("CanBackdateEvidence")
                        .HasColumnType("INTEGER");

                    // CompanyName is optional and capped at 128 characters.
                    b.Property<string>("CompanyName")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("CreatedVia")
                        .HasColumnType("INTEGER");

                    // DecisionReason is optional and capped at 300 characters.
                    b.Property<string>("DecisionReason")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    // DisplayName is required, up to 128 characters.
                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<bool>("EmployeeMustChangePassword")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Email")
                        .IsRequired()
                        .HasMaxLength(254)
                        .HasColumnType("TEXT");

                    // EmailVerifiedUtc stays null until a verification time is written.
                    b.Property<DateTime?>("EmailVerifiedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("IdentityType")
                        .HasColumnType("INTEGER");

                    // LanguagePref is required and capped at 12 characters.
                    b.Property<string>("LanguagePref")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnType("TEXT");

                    b.Property<bool>("MfaRequired")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("OrgApprovedUtc")
                        .HasColumnType("TEXT");

                    // OrgApprovedUserId is nullable, so the approver check on this table passes
                    // whenever it is null.
                    b.Property<int?>("OrgApprovedUserId")
                        .HasColumnType("INTEGER");

                    // Two nullable version fields exist for password data,
                    // PasswordAlgorithmVersion and PasswordHashAlgorithmVersion, and neither is
                    // checked.
                    b.Property<int?>("PasswordAlgorithmVersion")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("PasswordChangedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int?>("PasswordHashAlgorithmVersion")
                        .HasColumnType("INTEGER");

                    // A 328-character Base64 string decodes to at most 246 bytes (328 / 4 × 3).
                    b.Property<string>("PasswordHashBase64")
                        .HasMaxLength(328)
                        .HasColumnType("TEXT");

                    // An 88-character Base64 string decodes to at most 66 bytes (88 / 4 × 3).
                    b.Property<string>("PasswordSaltBase64")
                        .HasMaxLength(88)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("PlatformApprovedUtc")
                        .HasColumnType("TEXT");

                    // PlatformApprovedUserId is the second approver id compared by the
                    // distinct-approver check. For example, 14 and 14 fail, while 14 and 15 pass.
                    b.Property<int?>("PlatformApprovedUserId")
                        .HasColumnType("INTEGER");

                    // RegistrationIdempotencyKey is optional and capped at 96 characters.
                    b.Property<string>("RegistrationIdempotencyKey")
                        .HasMaxLength(96)
                        .HasColumnType("TEXT");

                    // As a concurrency token generated on add or update, RowVersion is sent in the
                    // WHERE clause of EF Core updates and deletes. If it no longer matches, the
                    // write affects no row and EF Core raises a concurrency exception.
                    b.Property<byte[]>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("BLOB");

                    b.Property<int>("TenantId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id", "TenantId");

                    // The check constraint is attached through the ToTable overload, whose third
                    // argument configures the table.
                    b.ToTable("FND_AcIdentity", null, t =>
                        {
                            // When both approver ids are set, they must be different users. If
                            // either is null, the row passes.
                            t.HasCheckConstraint("CK_FND_AcIdentity_Approver_Distinct", "OrgApprovedUserId IS NULL OR PlatformApprovedUserId IS NULL OR OrgApprovedUserId <> PlatformApprovedUserId");
                        });
                });

            // Permission grants name a grantee, the permission, a scope and a version, keyed by Id
            // and TenantId.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationAccounts.AcPermissionGrantRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // GranteeTenantId is separate from the key's TenantId, and no check in this
                    // model ties the two together.
                    b.Property<int>("GranteeTenantId")
                        .HasColumnType("INTEGER");

                    // GranteeType must be 1 or 2 under the grantee check. Any other value,
                    // including 0, fails regardless of GranteeUserId.
                    b.Property<int>("GranteeType")
                        .HasColumnType("INTEGER");

                    // For example, GranteeType 1 with GranteeUserId 42 passes, GranteeType 1 with
                    // 0 fails, and GranteeType 2 with 42 fails.
                    b.Property<int>("GranteeUserId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("GrantedUtc")
                        .HasColumnType("TEXT");

                    // GrantKind is an unchecked integer.
                    b.Property<int>("GrantKind")
                        .HasColumnType("INTEGER");

                    // GrantVersion is a long, stored as INTEGER.
                    b.Property<long>("GrantVersion")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PermissionId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("RevokedUtc")
                        .HasColumnType("TEXT");

                    // The 4000-character cap and the bracket pattern check both apply. For
                    // example, "[3,4]" passes, while "3,4" fails because it does not start with
                    // '['.
                    b.Property<string>("ScopeTargetIds")
                        .IsRequired()
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    // In this table ScopeTargetType is an integer, unlike the string field of the
                    // same name on effective permissions.
                    b.Property<int>("ScopeTargetType")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TenantId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id", "TenantId");

                    b.ToTable("FND_AcPermissionGrant", null, t =>
                        {
                            // A grantee of type 1 needs a positive user id. A grantee of type 2
                            // must have user id 0. Any other GranteeType value fails the check.
                            t.HasCheckConstraint("CK_FND_AcPermissionGrant_Grantee_UA_OR_Role", "(GranteeType = 1 AND GranteeUserId > 0) OR (GranteeType = 2 AND GranteeUserId = 0)");

                            // The pattern only checks that the value starts with '[' and ends with
                            // ']'. It does not validate the JSON inside.
                            t.HasCheckConstraint("CK_FND_AcPermissionGrant_ScopeTargetIds", "ScopeTargetIds LIKE '[%]'");
                        });
                });

            // Principal-role rows link a user to a role with assignment and revocation times and a
            // RoleVersion text, keyed by Id and TenantId.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationAccounts.AcPrincipalRoleRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // AssignedByUserId is required and has no positivity check here.
                    b.Property<int>("AssignedByUserId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("AssignedUtc")
                        .HasColumnType("TEXT");

                    // RevokedUtc is nullable.
                    b.Property<DateTime?>("RevokedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("RoleId")
                        .HasColumnType("INTEGER");

                    // RoleVersion is required with no declared max length. The check fixes its
                    // length at exactly 64, so a 63-character value fails even when every
                    // character is a valid lowercase hex digit.
                    b.Property<string>("RoleVersion")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("TenantId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("UserId")
                        .HasColumnType("INTEGER");

                    // The key is Id and TenantId. No unique index on UserId and RoleId is
                    // declared, so the same pair can appear in several rows.
                    b.HasKey("Id", "TenantId");

                    b.ToTable("FND_AcPrincipalRole", null, t =>
                        {
                            // RoleVersion must be exactly 64 characters, all lowercase hex.
                            // Uppercase hex is rejected by the GLOB character class.
                            t.HasCheckConstraint("CK_FND_AcPrincipalRole_RoleVersion_Hex64", "length(RoleVersion) = 64 AND RoleVersion NOT GLOB '*[^0-9a-f]*'");
                        });
                });

            // Role rows carry codes, names, a kind, scope limits and a generated row version,
            // keyed by Id and TenantId.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationAccounts.AcRoleRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AccessScope")
                        .HasColumnType("INTEGER");

                    // For example, Kind 3 with null passes both checks below, Kind 1 with null
                    // fails the Required check, and Kind 1 with 5 fails the NonPlatformMax check.
                    b.Property<int?>("AssignableUpToScopeTargetType")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    // CreatedViaRegistrationRequestId is nullable and unchecked.
                    b.Property<int?>("CreatedViaRegistrationRequestId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Description")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    // IsActive is stored as INTEGER.
                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    // Kind is an integer. Only the value 3 is singled out by a check.
                    b.Property<int>("Kind")
                        .HasColumnType("INTEGER");

                    // ProposedTypeIfMatched is nullable and unchecked.
                    b.Property<int?>("ProposedTypeIfMatched")
                        .HasColumnType("INTEGER");

                    // RoleCode is required, up to 64 characters, and has no uniqueness index here.
                    b.Property<string>("RoleCode")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // RoleName is required, up to 128 characters.
                    b.Property<string>("RoleName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    // The generated RowVersion guards role updates in the same way it guards
                    // identity rows.
                    b.Property<byte[]>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("BLOB");

                    b.Property<int>("TenantId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id", "TenantId");

                    // Both checks on this table constrain AssignableUpToScopeTargetType, one by
                    // value and one by Kind.
                    b.ToTable("FND_AcRole", null, t =>
                        {
                            // When the value is set, it must be 2, 3 or 4.
                            t.HasCheckConstraint("CK_FND_AcRole_AassignableUpToScopeTargetType_NonPlatformMax", "AssignableUpToScopeTargetType IS NULL OR AssignableUpToScopeTargetType IN (2,3,4)");

                            // Only Kind 3 may leave AssignableUpToScopeTargetType null. Every
                            // other kind must set it.
                            t.HasCheckConstraint("CK_FND_AcRole_AssignableUpToScopeTargetType_Required_When_Organizational", "Kind = 3 OR AssignableUpToScopeTargetType IS NOT NULL");
                        });
                });

            // MFA challenge rows record who is targeted, how and where the challenge was created,
            // revoke-generation snapshots and optional tenant selection. Many check constraints
            // tie these columns together.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationAccounts.AcSessionMfaChallengeRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // ChallengeHash is an optional BLOB, while NonceHash below is required.
                    b.Property<byte[]>("ChallengeHash")
                        .HasColumnType("BLOB");

                    // ConsumedUtc is a non-nullable DateTime, so every row holds some consumed
                    // time value.
                    b.Property<DateTime>("ConsumedUtc")
                        .HasColumnType("TEXT");

                    // CreatedEnvironmentProfile 0 on its own satisfies the Mode_Profile check.
                    b.Property<int>("CreatedEnvironmentProfile")
                        .HasColumnType("INTEGER");

                    // CreatedHost is required and capped at 256 characters. It is compared against
                    // one literal in the Mode_Profile check.
                    b.Property<string>("CreatedHost")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    // CreatedMode is limited to 1 or 2 by the Valid check, and 1 alone satisfies
                    // Mode_Profile.
                    b.Property<int>("CreatedMode")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    // DisclosedTenantCount is bounded to 0 through 2, so "more than one" in the
                    // multi-tenant check means exactly 2.
                    b.Property<int>("DisclosedTenantCount")
                        .HasColumnType("INTEGER");

                    // ExpiresAtUtc is required and has no check against CreatedUtc.
                    b.Property<DateTime>("ExpiresAtUtc")
                        .HasColumnType("TEXT");

                    // LastPresentationFailureUtc is nullable.
                    b.Property<DateTime?>("LastPresentationFailureUtc")
                        .HasColumnType("TEXT");

                    // MfaFactorType is limited to 0 or 1, and 1 is the value that triggers the
                    // selected-code requirement.
                    b.Property<int>("MfaFactorType")
                        .HasColumnType("INTEGER");

                    // ModeAtIssuance selects which tail-generation checks apply. With 0, both
                    // generations must lie in 0..2147483647. With 1, both must be exactly 0. With
                    // any other value, such as 2, both rules apply, so both must be 0.
                    b.Property<int>("ModeAtIssuance")
                        .HasColumnType("INTEGER");

                    // NonceHash is required, but its length is not fixed by any check.
                    b.Property<byte[]>("NonceHash")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    // ReplacedUtc is nullable.
                    b.Property<DateTime?>("ReplacedUtc")
                        .HasColumnType("TEXT");

                    // RowVersion is a generated BLOB concurrency token.
                    b.Property<byte[]>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("BLOB");

                    // Both tail-generation fields are int, so the upper bound in their check can
                    // never be exceeded, and only the non-negative part can fail.
                    b.Property<int>("RtaTailSessionRevokeGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RtaTailUserRevokeGeneration")
                        .HasColumnType("INTEGER");

                    // The selected code may be null. When set, it is capped at 64 characters and
                    // must satisfy the lowercase and trimmed check.
                    b.Property<string>("SelectedTenantCodeNormalized")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // SelectedTenantId must be null exactly when SelectedTenantCodeNormalized is
                    // null.
                    b.Property<int?>("SelectedTenantId")
                        .HasColumnType("INTEGER");

                    // TargetTenantId must be at least 1 under the TargetTenantId_Positive check.
                    b.Property<int>("TargetTenantId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TargetUserId")
                        .HasColumnType("INTEGER");

                    // UserRevokeGenerationAtIssuance is a long with no check constraint.
                    b.Property<long>("UserRevokeGenerationAtIssuance")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id", "TenantId");

                    // The checks below are evaluated together on each insert and update, and a row
                    // is rejected if any one of them is false.
                    b.ToTable("FND_AcSessionMfaChallenge", null, t =>
                        {
                            // CreatedMode 0 or 3 fails. Only 1 and 2 pass.
                            t.HasCheckConstraint("CK_FND_AcSessionMfaChallenge_CreatedMode_Valid", "CreatedMode IN (1,2)");

                            // BETWEEN includes both ends, so 0, 1 and 2 pass and 3 fails.
                            t.HasCheckConstraint("CK_FND_AcSessionMfaChallenge_DisclosedTenantCount_Valid", "DisclosedTenantCount BETWEEN 0 AND 2");

                            // MfaFactorType 2 fails. Only 0 and 1 pass.
                            t.HasCheckConstraint("CK_FND_AcSessionMfaChallenge_MfaFactorType_Valid", "MfaFactorType IN (0,1)");

                            // At least one of the four conditions must hold. A row with
                            // CreatedMode 2, ModeAtIssuance other than 1 and a non-zero
                            // environment profile is only accepted for the one listed host.
                            t.HasCheckConstraint("CK_FND_AcSessionMfaChallenge_Mode_Profile", "CreatedMode = 1 OR ModeAtIssuance = 1 OR CreatedEnvironmentProfile = 0 OR CreatedHost = 'jallavan.example'");

                            // When more than one tenant is disclosed and the factor type is 1, a
                            // selected tenant code is required.
                            t.HasCheckConstraint("CK_FND_AcSessionMfaChallenge_MultiTenant_Requires_NonEmailOtp", "SelectedTenantCodeNormalized IS NOT NULL OR DisclosedTenantCount < 2 OR MfaFactorType <> 1");

                            // The upper bound 2147483647 is the int maximum. These checks apply
                            // only when ModeAtIssuance is not 1.
                            t.HasCheckConstraint("CK_FND_AcSessionMfaChallenge_RtaHosted_TailGenerations_NonnegativeBounded", "ModeAtIssuance = 1 OR (RtaTailSessionRevokeGeneration >= 0 AND RtaTailUserRevokeGeneration >= 0 AND RtaTailSessionRevokeGeneration <= 2147483647 AND RtaTailUserRevokeGeneration <= 2147483647)");

                            // When ModeAtIssuance is not 0, both tail generations must be exactly
                            // 0.
                            t.HasCheckConstraint("CK_FND_AcSessionMfaChallenge_RtaHosted_TailGenerations_ZeroForConsole", "ModeAtIssuance = 0 OR (RtaTailSessionRevokeGeneration = 0 AND RtaTailUserRevokeGeneration = 0)");

                            // A selected code must be non-empty, already lowercase and free of
                            // leading or trailing whitespace. Normalize it before saving.
                            t.HasCheckConstraint("CK_FND_AcSessionMfaChallenge_SelectedTenantCodeNormalized_Lower_Trimmed", "SelectedTenantCodeNormalized IS NULL OR (SelectedTenantCodeNormalized <> '' AND lower(SelectedTenantCodeNormalized) = SelectedTenantCodeNormalized AND trim(SelectedTenantCodeNormalized) = SelectedTenantCodeNormalized)");

                            // SelectedTenantId and SelectedTenantCodeNormalized are either both
                            // null or both set. When set, the selected tenant must equal
                            // TargetTenantId.
                            t.HasCheckConstraint("CK_FND_AcSessionMfaChallenge_SelectedTenantId_Provenance", "(SelectedTenantId IS NULL AND SelectedTenantCodeNormalized IS NULL) OR (SelectedTenantId IS NOT NULL AND SelectedTenantId = TargetTenantId AND SelectedTenantCodeNormalized IS NOT NULL)");

                            // TenantId 0 skips the match with TargetTenantId. Any other TenantId
                            // must equal TargetTenantId.
                            t.HasCheckConstraint("CK_FND_AcSessionMfaChallenge_TargetTenantId_Positive", "TargetTenantId > 0 AND (TenantId = 0 OR TargetTenantId = TenantId)");

                            // TargetUserId must be 1 or greater. 0 and negative values fail.
                            t.HasCheckConstraint("CK_FND_AcSessionMfaChallenge_TargetUserId_Positive", "TargetUserId > 0");
                        });
                });

            // Calling Entity with the same type name returns the builder for the same entity, so
            // this block repeats the settings above and ends with a discriminator annotation.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationAccounts.AcSessionMfaChallengeRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // The property settings from here down to the key match the first block line
                    // for line.
                    b.Property<byte[]>("ChallengeHash")
                        .HasColumnType("BLOB");

                    b.Property<DateTime>("ConsumedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("CreatedEnvironmentProfile")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CreatedHost")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<int>("CreatedMode")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("DisclosedTenantCount")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("ExpiresAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastPresentationFailureUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("MfaFactorType")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ModeAtIssuance")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("NonceHash")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<DateTime?>("ReplacedUtc")
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("BLOB");

                    b.Property<int>("RtaTailSessionRevokeGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RtaTailUserRevokeGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SelectedTenantCodeNormalized")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<int?>("SelectedTenantId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TargetTenantId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TargetUserId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("UserRevokeGenerationAtIssuance")
                        .HasColumnType("INTEGER");

                    // The key declaration matches the first block.
                    b.HasKey("Id", "TenantId");

                    b.ToTable("FND_AcSessionMfaChallenge", null, t =>
                        {
                            t.HasCheckConstraint("CK_FND_AcSessionMfaChallenge_CreatedMode_Valid", "CreatedMode IN (1,2)");

                            t.HasCheckConstraint("CK_FND_AcSessionMfaChallenge_DisclosedTenantCount_Valid", "DisclosedTenantCount BETWEEN 0 AND 2");

                            t.HasCheckConstraint("CK_FND_AcSessionMfaChallenge_MfaFactorType_Valid", "MfaFactorType IN (0,1)");

                            // For example, CreatedMode 2, ModeAtIssuance 0,
                            // CreatedEnvironmentProfile 1 and any other host fails. Changing only
                            // CreatedEnvironmentProfile to 0 makes it pass.
                            t.HasCheckConstraint("CK_FND_AcSessionMfaChallenge_Mode_Profile", "CreatedMode = 1 OR ModeAtIssuance = 1 OR CreatedEnvironmentProfile = 0 OR CreatedHost = 'jallavan.example'");

                            // For example, DisclosedTenantCount 2 with MfaFactorType 1 and a null
                            // code fails. The same row with MfaFactorType 0, or with a code set,
                            // passes.
                            t.HasCheckConstraint("CK_FND_AcSessionMfaChallenge_MultiTenant_Requires_NonEmailOtp", "SelectedTenantCodeNormalized IS NOT NULL OR DisclosedTenantCount < 2 OR MfaFactorType <> 1");

                            // Because both columns are int, 2147483647 is already the largest
                            // value they can hold, so only a negative generation can break this
                            // check.
                            t.HasCheckConstraint("CK_FND_AcSessionMfaChallenge_RtaHosted_TailGenerations_NonnegativeBounded", "ModeAtIssuance = 1 OR (RtaTailSessionRevokeGeneration >= 0 AND RtaTailUserRevokeGeneration >= 0 AND RtaTailSessionRevokeGeneration <= 2147483647 AND RtaTailUserRevokeGeneration <= 2147483647)");

                            t.HasCheckConstraint("CK_FND_AcSessionMfaChallenge_RtaHosted_TailGenerations_ZeroForConsole", "ModeAtIssuance = 0 OR (RtaTailSessionRevokeGeneration = 0 AND RtaTailUserRevokeGeneration = 0)");

                            // For example, "abc" passes, while "ABC", " abc" and "" each fail.
                            t.HasCheckConstraint("CK_FND_AcSessionMfaChallenge_SelectedTenantCodeNormalized_Lower_Trimmed", "SelectedTenantCodeNormalized IS NULL OR (SelectedTenantCodeNormalized <> '' AND lower(SelectedTenantCodeNormalized) = SelectedTenantCodeNormalized AND trim(SelectedTenantCodeNormalized) = SelectedTenantCodeNormalized)");

                            // For example, SelectedTenantId 5 with TargetTenantId 5 and a code set
                            // passes. SelectedTenantId 5 with a null code fails, and
                            // SelectedTenantId 6 with TargetTenantId 5 fails.
                            t.HasCheckConstraint("CK_FND_AcSessionMfaChallenge_SelectedTenantId_Provenance", "(SelectedTenantId IS NULL AND SelectedTenantCodeNormalized IS NULL) OR (SelectedTenantId IS NOT NULL AND SelectedTenantId = TargetTenantId AND SelectedTenantCodeNormalized IS NOT NULL)");

                            // For example, TenantId 0 with TargetTenantId 9 passes, TenantId 4
                            // with TargetTenantId 9 fails, and TargetTenantId 0 fails whatever
                            // TenantId holds.
                            t.HasCheckConstraint("CK_FND_AcSessionMfaChallenge_TargetTenantId_Positive", "TargetTenantId > 0 AND (TenantId = 0 OR TargetTenantId = TenantId)");

                            t.HasCheckConstraint("CK_FND_AcSessionMfaChallenge_TargetUserId_Positive", "TargetUserId > 0");
                        });

                    // Registers "Discriminator" as the discriminator property name for this
                    // entity's table mapping.
                    b.HasAnnotation("Relational:DiscriminatorProperty", "Discriminator");
                });

            // Tenant-identity rows hold an owning tenant, a status and an approval pair for the
            // NonIconsoleAdmin fields, with their own concurrency token.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationAccounts.AcTenantIdentityRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    // NonIconsoleAdminApprovedUtc is nullable and is not checked against
                    // CreatedUtc.
                    b.Property<DateTime?>("NonIconsoleAdminApprovedUtc")
                        .HasColumnType("TEXT");

                    // For example, approved user 12 and target user 12 fail the approver check,
                    // while a null approver passes.
                    b.Property<int?>("NonIconsoleAdminApprovedUserId")
                        .HasColumnType("INTEGER");

                    // The target user id is required, so the approver check always has a value to
                    // compare against.
                    b.Property<int>("NonIconsoleAdminTargetUserId")
                        .HasColumnType("INTEGER");

                    // OwningTenantId is separate from the key's tenant column, and no check links
                    // them.
                    b.Property<int>("OwningTenantId")
                        .HasColumnType("INTEGER");

                    // Status is an unchecked integer.
                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    // The concurrency token here is named UserRowVersion, and it is generated on
                    // add or update like RowVersion elsewhere.
                    b.Property<byte[]>("UserRowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("BLOB");

                    b.HasKey("Id", "TenantId");

                    b.ToTable("FND_AcTenantIdentity", null, t =>
                        {
                            // The approving user may not be the user the approval targets.
                            t.HasCheckConstraint("CK_FND_AcTenantIdentity_Approver_NonTargetIdentity", "NonIconsoleAdminApprovedUserId IS NULL OR NonIconsoleAdminApprovedUserId <> NonIconsoleAdminTargetUserId");
                        });
                });

            // Membership rows hold contact details, invitation tracking, a status hint and a
            // combined concurrency token, keyed by Id and TenantId.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationAccounts.AcTenantMembershipRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    // DisplayName is optional, up to 128 characters.
                    b.Property<string>("DisplayName")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    // DisplayPhone is optional, up to 32 characters.
                    b.Property<string>("DisplayPhone")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    // Email is required, up to 254 characters.
                    b.Property<string>("Email")
                        .IsRequired()
                        .HasMaxLength(254)
                        .HasColumnType("TEXT");

                    // LastInvitationSentUtc and LastInvitedByAdminUserId are both nullable, so a
                    // membership need not record any invitation.
                    b.Property<DateTime?>("LastInvitationSentUtc")
                        .HasColumnType("TEXT");

                    b.Property<int?>("LastInvitedByAdminUserId")
                        .HasColumnType("INTEGER");

                    // ProfileRevokedUtc is nullable.
                    b.Property<DateTime?>("ProfileRevokedUtc")
                        .HasColumnType("TEXT");

                    // SourceType is an unchecked integer.
                    b.Property<int>("SourceType")
                        .HasColumnType("INTEGER");

                    // For example, StatusReasonHint 3 with a null TenantId passes, while hint 0 or
                    // 6 with a null TenantId fails. Any hint passes once TenantId is set.
                    b.Property<int>("StatusReasonHint")
                        .HasColumnType("INTEGER");

                    // TenantAndUserRowVersion is a generated BLOB used as the concurrency token
                    // for this table.
                    b.Property<byte[]>("TenantAndUserRowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("BLOB");

                    // TenantId is declared as int?, which is what lets the TenantRequired check
                    // accept a null for hints 1 through 5.
                    b.Property<int?>("TenantId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    // UserId is nullable and unchecked.
                    b.Property<int?>("UserId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id", "TenantId");

                    b.ToTable("FND_AcTenantMembership", null, t =>
                        {
                            // A null TenantId is accepted only with StatusReasonHint 1 to 5.
                            t.HasCheckConstraint("CK_FND_AcTenantMembership_Status_TenantRequired", "StatusReasonHint IN (1,2,3,4,5) OR TenantId IS NOT NULL");
                        });
                });

            // Registration mailbox attempts record hashed submitter data, eligibility flags,
            // violation counters, a proof state and a Webilalzi outcome. The table is keyed by Id
            // alone.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationAccounts.WebilalziRegistrationMailboxAttempt", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // EligibilityReason is required text of up to 32 characters with no value
                    // list.
                    b.Property<string>("EligibilityReason")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    // EmailDomainIsAllowed, IdentityCheckPassed and IsEligibleForMailbox are
                    // stored as INTEGER flags.
                    b.Property<bool>("EmailDomainIsAllowed")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("ExpiresAtUtc")
                        .HasColumnType("TEXT");

                    // HostGroupHash is required and capped at 64 characters.
                    b.Property<string>("HostGroupHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IdentityCheckPassed")
                        .HasColumnType("INTEGER");

                    // IdempotencyHash is required and capped at 64 characters. No unique index is
                    // declared for it here.
                    b.Property<string>("IdempotencyHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsEligibleForMailbox")
                        .HasColumnType("INTEGER");

                    // PreAllocatedUserId is nullable and unchecked.
                    b.Property<int?>("PreAllocatedUserId")
                        .HasColumnType("INTEGER");

                    // ProofState is required, capped at 32 characters, and limited to the three
                    // listed literals.
                    b.Property<string>("ProofState")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    // For example, ProofState 'materialized' with SignupTenantId 0 fails, and with
                    // SignupTenantId 3 and SignupUserId 8 it passes. Other states accept null ids.
                    b.Property<int?>("SignupTenantId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("SignupUserId")
                        .HasColumnType("INTEGER");

                    // SubmittedAtUtc and UpdatedAtUtc are both required times.
                    b.Property<DateTime>("SubmittedAtUtc")
                        .HasColumnType("TEXT");

                    // Both submitter hashes are required BLOBs with no fixed length.
                    b.Property<byte[]>("SubmitterIdentityHash")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<byte[]>("SubmitterIdentifierHash")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<DateTime>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    // The three violation fields are unchecked. Two are counts and one is a flag.
                    b.Property<int>("ViolationHostGroupActiveRTACount")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ViolationHostGroupBlackhole")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ViolationRtaSingleAccountPlatformActiveCount")
                        .HasColumnType("INTEGER");

                    // WebilalziOutcome is required and capped at 32 characters, and its check
                    // below allows three lowercase literals.
                    b.Property<string>("WebilalziOutcome")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    // Unlike most entities in this model, the key is Id alone, with no tenant
                    // column.
                    b.HasKey("Id");

                    b.ToTable("WebilalziRegistrationMailboxAttempt", null, t =>
                        {
                            // Reaching the 'materialized' proof state requires both signup ids to
                            // be present and positive.
                            t.HasCheckConstraint("CK_WebilalziRegistrationMailboxAttempt_proof_materialized", "NOT (ProofState = 'materialized') OR ((SignupTenantId IS NOT NULL AND SignupTenantId > 0) AND (SignupUserId IS NOT NULL AND SignupUserId > 0))");

                            // The state and outcome columns hold lowercase string literals. Values
                            // outside these lists are rejected, so any new state needs a matching
                            // check change.
                            t.HasCheckConstraint("CK_WebilalziRegistrationMailboxAttempt_proof_state_enum", "ProofState IN ('evaluated_only','materialized','not_applicable')");

                            // 'eligible', 'violation' and 'not_applicable' are the only accepted
                            // outcomes. Mixed case such as 'Eligible' fails.
                            t.HasCheckConstraint("CK_WebilalziRegistrationMailboxAttempt_webilalzi_outcome_enum", "WebilalziOutcome IN ('eligible','violation','not_applicable')");
                        });
                });

            // Billing rows track packages, usage history, currency, export and deletion requests,
            // PII key rotation and two release workflows, one row per TenantId.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationBilling.BillingRecord", b =>
                {
                    // TenantId is the key here and is marked as generated on add.
                    b.Property<int>("TenantId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // ActivePackageCount must be zero or more by the check at the end of this
                    // entity.
                    b.Property<int>("ActivePackageCount")
                        .HasColumnType("INTEGER");

                    // ActiveUsageHistory is required text with no length cap.
                    b.Property<string>("ActiveUsageHistory")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("AllPackagesReadOnly")
                        .HasColumnType("INTEGER");

                    // Currency is required and capped at 3 characters.
                    b.Property<string>("Currency")
                        .IsRequired()
                        .HasMaxLength(3)
                        .HasColumnType("TEXT");

                    // The three export fields are nullable and unchecked.
                    b.Property<DateTime?>("DataExportEligibleUtc")
                        .HasColumnType("TEXT");

                    b.Property<int?>("ExportRequestedByUserId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("ExportRequestedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("GraceEndUtc")
                        .HasColumnType("TEXT");

                    // Id is a required BLOB generated on add, and it is not part of this entity's
                    // key.
                    b.Property<byte[]>("Id")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("BLOB");

                    b.Property<bool>("IsReference")
                        .HasColumnType("INTEGER");

                    // LifecycleState has no value check on this table, unlike FND_Tenant's.
                    b.Property<int>("LifecycleState")
                        .HasColumnType("INTEGER");

                    // The manual-deletion group has request and approval times, requester and
                    // approver ids, and a 500-character reason. All are nullable, and no check
                    // links them.
                    b.Property<DateTime?>("ManualDeletionApprovedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int?>("ManualDeletionApproverUserId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ManualDeletionRequestReason")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ManualDeletionRequestedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int?>("ManualDeletionRequesterUserId")
                        .HasColumnType("INTEGER");

                    // PIIApiKeyHash256 is optional and capped at 71 characters.
                    b.Property<string>("PIIApiKeyHash256")
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    // PIIApiKeyRotationPending is a flag stored as INTEGER.
                    b.Property<bool>("PIIApiKeyRotationPending")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("PIIApiKeyRotationScheduledUtc")
                        .HasColumnType("TEXT");

                    // PIIKeyRelinquishedUtc and PIIKeyScheduledDeathUtc are nullable times.
                    b.Property<DateTime?>("PIIKeyRelinquishedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("PIIKeyScheduledDeathUtc")
                        .HasColumnType("TEXT");

                    // PIIKeySuccessorDatabaseUri is required and capped at 65536 characters.
                    b.Property<string>("PIIKeySuccessorDatabaseUri")
                        .IsRequired()
                        .HasMaxLength(65536)
                        .HasColumnType("TEXT");

                    // PIIKeySuccessorHash256 is required, also capped at 71 characters.
                    b.Property<string>("PIIKeySuccessorHash256")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("PIIKeySuccessorVerifiedUtc")
                        .HasColumnType("TEXT");

                    // The platform-release group mirrors the tenant-release group further down:
                    // requester, approver, request and approval times, and a reason, all nullable.
                    b.Property<int?>("PlatformReleaseApproverUserId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("PlatformReleaseApprovedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("PlatformReleaseRequestedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("PlatformReleaseRequestReason")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<int?>("PlatformReleaseRequesterUserId")
                        .HasColumnType("INTEGER");

                    // RowVersion is the generated concurrency token for billing updates.
                    b.Property<byte[]>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("BLOB");

                    // No check here requires the tenant-release approver to differ from the
                    // requester.
                    b.Property<int?>("TenantReleaseApproverUserId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("TenantReleaseApprovedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("TenantReleaseRequestedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("TenantReleaseRequestReason")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<int?>("TenantReleaseRequesterUserId")
                        .HasColumnType("INTEGER");

                    // This table is keyed by TenantId alone, so it holds one billing row per
                    // tenant.
                    b.HasKey("TenantId");

                    // A single check constraint is declared for FND_Billing.
                    b.ToTable("FND_Billing", null, t =>
                        {
                            // A negative ActivePackageCount is rejected, and 0 is allowed.
                            t.HasCheckConstraint("CK_FND_Billing_ActivePackage_Nonnegative", "ActivePackageCount >= 0");
                        });
                });

            // Government code rows store a hashed value with the pepper version used, a kind and
            // optional notes.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationBilling.GovernmentCodeRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    // HashPepperVersion is required, up to 128 characters.
                    b.Property<string>("HashPepperVersion")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    // Kind allows up to 64 characters, but the check admits only two literals.
                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // Notes is optional, up to 500 characters.
                    b.Property<string>("Notes")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    // ValueHash is a required BLOB capped at 255 bytes.
                    b.Property<byte[]>("ValueHash")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("BLOB");

                    // JallavanTenantId is an int that serves as this table's tenant column.
                    b.Property<int>("JallavanTenantId")
                        .HasColumnType("INTEGER");

                    // This table's tenant column is named JallavanTenantId rather than TenantId.
                    b.HasKey("Id", "JallavanTenantId");

                    // One check, on Kind, is declared for this table.
                    b.ToTable("FND_GovernmentCode", null, t =>
                        {
                            // Kind is compared case-sensitively against the two listed literals.
                            t.HasCheckConstraint("CK_FND_GovernmentCode_Kind_Canonical", "Kind IN ('entitlement', 'tax_card')");
                        });
                });

            // Geo import runs record start and finish times, per-outcome counts, a JSON report and
            // a version id.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationGeo.TenantGeoImportRunRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // The four outcome counts are covered by the non-negative check below.
                    b.Property<int>("ConflictCount")
                        .HasColumnType("INTEGER");

                    // FinishedUtc is nullable, while StartedUtc is required.
                    b.Property<DateTime?>("FinishedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("InsertedCount")
                        .HasColumnType("INTEGER");

                    // ReportJson is required and capped at 200000 characters.
                    b.Property<string>("ReportJson")
                        .IsRequired()
                        .HasMaxLength(200000)
                        .HasColumnType("TEXT");

                    // RowsMaterialized is not part of the non-negative check, so a negative value
                    // is accepted.
                    b.Property<int>("RowsMaterialized")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SkippedCount")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("StartedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("TenantId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("UpdatedCount")
                        .HasColumnType("INTEGER");

                    // VersionId is required, up to 128 characters.
                    b.Property<string>("VersionId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.HasKey("Id", "TenantId");

                    b.ToTable("FND_GeoImportRun", null, t =>
                        {
                            // For example, InsertedCount 0 with SkippedCount -1 fails, because all
                            // four counts must be zero or more.
                            t.HasCheckConstraint("CK_FND_GeoImportRun_Counts_Nonnegative", "InsertedCount >= 0 AND UpdatedCount >= 0 AND SkippedCount >= 0 AND ConflictCount >= 0");
                        });
                });

            // Geographic units combine a country code, a type, an optional district and a code,
            // with a generated row version.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationGeo.TenantGeoUnitRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Code is required, up to 64 characters.
                    b.Property<string>("Code")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // CountryCode is capped at 2 characters, and its check demands exactly 2
                    // uppercase characters.
                    b.Property<string>("CountryCode")
                        .IsRequired()
                        .HasMaxLength(2)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    // DistrictCode is optional, up to 64 characters, and its presence depends on
                    // Type.
                    b.Property<string>("DistrictCode")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // RowVersion is the generated concurrency token for geographic units.
                    b.Property<byte[]>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("BLOB");

                    b.Property<int>("TenantId")
                        .HasColumnType("INTEGER");

                    // Type is limited to 1, 2 or 3, and it drives the district and key checks.
                    b.Property<int>("Type")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id", "TenantId");

                    b.ToTable("FND_GeoUnit", null, t =>
                        {
                            // CountryCode must be two uppercase characters. Lowercase input fails
                            // the check.
                            t.HasCheckConstraint("CK_FND_GeoUnit_CountryCode_ISO", "length(CountryCode) = 2 AND upper(CountryCode) = CountryCode");

                            // Types 1 and 2 must have no district. Type 3 must have one.
                            t.HasCheckConstraint("CK_FND_GeoUnit_DistrictRequiresWhenType2or3", "(Type <= 2 AND DistrictCode IS NULL) OR (Type >= 3 AND DistrictCode IS NOT NULL)");

                            // The concatenated key must equal the per-type form. For example, Type
                            // 2 with CountryCode 'DE' and Code 'X' gives 'DE#2#X' on both sides.
                            t.HasCheckConstraint("CK_FND_GeoUnit_Key_Consistent", "CountryCode || '#' || Type || '#' || Code = (CASE WHEN Type = 1 THEN CountryCode WHEN Type = 2 THEN CountryCode || '#2#' || Code WHEN Type = 3 THEN CountryCode || '#3#' || DistrictCode || '#' || Code ELSE NULL END)");

                            // Type 0 or 4 fails. Together with the district check, a Type of 3 or
                            // more can only be exactly 3.
                            t.HasCheckConstraint("CK_FND_GeoUnit_Type_In_1_2_3", "Type IN (1, 2, 3)");
                        });
                });

            // Audit log rows record an action, an actor, cross-scope information, JSON details and
            // an optional entity reference, keyed by Id and TenantId.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationIdentity.TenantAuditLogRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Action is required, up to 128 characters.
                    b.Property<string>("Action")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    // ActorId is a nullable long.
                    b.Property<long?>("ActorId")
                        .HasColumnType("INTEGER");

                    // ActorKind is required text with no length cap. The value 'council' triggers
                    // the cross-scope check.
                    b.Property<string>("ActorKind")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    // CrossScope is required text. 'PlatformAdmin' is the value that exempts a
                    // council actor from the reason requirement.
                    b.Property<string>("CrossScope")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // CrossScopeReason is required, up to 400 characters.
                    b.Property<string>("CrossScopeReason")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    // DetailsJson is required text with no length cap.
                    b.Property<string>("DetailsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // EntityId and EntityKind are optional, up to 128 characters each.
                    b.Property<string>("EntityId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("EntityKind")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    // SourceSystem is required, up to 64 characters.
                    b.Property<string>("SourceSystem")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<int>("TenantId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id", "TenantId");

                    b.ToTable("FND_AuditLog", null, t =>
                        {
                            // A 'council' actor needs either the PlatformAdmin cross scope or a
                            // non-null reason.
                            t.HasCheckConstraint("CK_FND_AuditLog_CrossScopeReason_WhenActorKindCouncil", "ActorKind != 'council' OR CrossScope = 'PlatformAdmin' OR CrossScopeReason IS NOT NULL");
                        });
                });

            // Notifications hold a channel, message and subject, optional user targeting and read
            // state, and delivery fields for claiming and retrying.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationIdentity.TenantNotificationRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Channel is required, up to 64 characters.
                    b.Property<string>("Channel")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    // DeliveryAttemptCount is nullable and unchecked.
                    b.Property<int?>("DeliveryAttemptCount")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("DeliveryLastAttemptUtc")
                        .HasColumnType("TEXT");

                    // DeliveryLeaseExpiresUtc is not part of the claim-group check, so it may be
                    // set or null in any state.
                    b.Property<DateTime?>("DeliveryLeaseExpiresUtc")
                        .HasColumnType("TEXT");

                    // DeliveryNextAttemptUtc is nullable and unchecked.
                    b.Property<DateTime?>("DeliveryNextAttemptUtc")
                        .HasColumnType("TEXT");

                    // DeliveryOutcome is a nullable integer. Any non-null value puts the row in
                    // the finished group of the coherence check.
                    b.Property<int?>("DeliveryOutcome")
                        .HasColumnType("INTEGER");

                    // DeliveryWorkerToken is optional, up to 128 characters.
                    b.Property<string>("DeliveryWorkerToken")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    // Message is required, up to 2000 characters.
                    b.Property<string>("Message")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("RelatedEntityId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("RelatedEntityKind")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    // Subject is optional, up to 300 characters.
                    b.Property<string>("Subject")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<int>("TenantId")
                        .HasColumnType("INTEGER");

                    // UserId is nullable.
                    b.Property<int?>("UserId")
                        .HasColumnType("INTEGER");

                    // UserReadUtc is nullable.
                    b.Property<DateTime?>("UserReadUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id", "TenantId");

                    // For example, outcome 2 with a token set fails, outcome null with a token but
                    // no last-attempt time fails, and outcome null with both null passes.
                    b.ToTable("FND_Notification", null, t =>
                        {
                            // An outcome can only be recorded with the worker token and
                            // last-attempt time cleared. While no outcome exists, token and time
                            // are either both set (claimed) or both null (unclaimed).
                            t.HasCheckConstraint("CK_FND_Notification_DeliveryClaimGroup_Coherent", "(DeliveryOutcome IS NOT NULL AND DeliveryWorkerToken IS NULL AND DeliveryLastAttemptUtc IS NULL) OR (DeliveryOutcome IS NULL AND ((DeliveryWorkerToken IS NULL AND DeliveryLastAttemptUtc IS NULL) OR (DeliveryWorkerToken IS NOT NULL AND DeliveryLastAttemptUtc IS NOT NULL)))");
                        });
                });

            // Tenant profiles are mapped to FND_Tenant with the discriminator value TenantProfile
            // and carry catalog JSON, domain, lifecycle and several concurrency tokens.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationIdentity.TenantProfileRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // ApiAccessEnabled is stored as INTEGER.
                    b.Property<bool>("ApiAccessEnabled")
                        .HasColumnType("INTEGER");

                    // CatalogJson is required and capped at 200000 characters.
                    b.Property<string>("CatalogJson")
                        .IsRequired()
                        .HasMaxLength(200000)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    // CustomDomain is optional and capped at 253 characters, the longest text form
                    // a DNS name can have.
                    b.Property<string>("CustomDomain")
                        .HasMaxLength(253)
                        .HasColumnType("TEXT");

                    // CustomDomainConcurrency is a second generated token, so EF Core checks it
                    // alongside RowVersion on updates.
                    b.Property<byte[]>("CustomDomainConcurrency")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("BLOB");

                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    // EnabledApplications is an unchecked integer.
                    b.Property<int>("EnabledApplications")
                        .HasColumnType("INTEGER");

                    // LeaseVersion and SettingsGeneration are concurrency tokens the application
                    // sets itself. Writers must increment them, or concurrent updates will not be
                    // detected.
                    b.Property<long>("LeaseVersion")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    // LifecycleState is limited to 1 through 5 by the Enumerated check.
                    b.Property<int>("LifecycleState")
                        .HasColumnType("INTEGER");

                    // LogoutRedirectUri is optional, up to 2048 characters.
                    b.Property<string>("LogoutRedirectUri")
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("BLOB");

                    b.Property<int>("SettingsGeneration")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    // SourceSystem is required in the model, up to 64 characters.
                    b.Property<string>("SourceSystem")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // TenantId is the second part of the composite key.
                    b.Property<int>("TenantId")
                        .HasColumnType("INTEGER");

                    // TenantKind is limited to 1, 2 or 3.
                    b.Property<int>("TenantKind")
                        .HasColumnType("INTEGER");

                    // TenantOrigin is required, up to 2048 characters.
                    b.Property<string>("TenantOrigin")
                        .IsRequired()
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id", "TenantId");

                    b.ToTable("FND_Tenant", null, t =>
                        {
                            // LifecycleState 0 or 6 fails.
                            t.HasCheckConstraint("CK_FND_Tenant_LifecycleState_Enumerated", "LifecycleState IN (1,2,3,4,5)");

                            // A redirect URI that is set must be non-empty and have no leading or
                            // trailing whitespace.
                            t.HasCheckConstraint("CK_FND_Tenant_LogoutRedirectUri_Format", "LogoutRedirectUri IS NULL OR (length(trim(LogoutRedirectUri)) = length(LogoutRedirectUri) AND length(LogoutRedirectUri) > 0)");

                            // TenantKind 0 or 4 fails.
                            t.HasCheckConstraint("CK_FND_Tenant_TenantKind_Enumerated", "TenantKind IN (1,2,3)");
                        });

                    // The discriminator annotations let several entity types share FND_Tenant,
                    // told apart by a Discriminator column.
                    b.HasAnnotation("Relational:DiscriminatorProperty", "Discriminator");

                    // Rows of this entity carry "TenantProfile" as their discriminator value.
                    b.HasAnnotation("Relational:DiscriminatorValue", "TenantProfile");
                });

            // This second block for the same entity type name configures the same entity again
            // with matching properties, key and checks.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationIdentity.TenantProfileRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ApiAccessEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CatalogJson")
                        .IsRequired()
                        .HasMaxLength(200000)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("CustomDomain")
                        .HasMaxLength(253)
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("CustomDomainConcurrency")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("BLOB");

                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<int>("EnabledApplications")
                        .HasColumnType("INTEGER");

                    // LeaseVersion here is the same application-managed concurrency token as in
                    // the first block.
                    b.Property<long>("LeaseVersion")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<int>("LifecycleState")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LogoutRedirectUri")
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("BLOB");

                    b.Property<int>("SettingsGeneration")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<string>("SourceSystem")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<int>("TenantId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TenantKind")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TenantOrigin")
                        .IsRequired()
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id", "TenantId");

                    // The same three checks as the first block are declared again.
                    b.ToTable("FND_Tenant", null, t =>
                        {
                            t.HasCheckConstraint("CK_FND_Tenant_LifecycleState_Enumerated", "LifecycleState IN (1,2,3,4,5)");

                            t.HasCheckConstraint("CK_FND_Tenant_LogoutRedirectUri_Format", "LogoutRedirectUri IS NULL OR (length(trim(LogoutRedirectUri)) = length(LogoutRedirectUri) AND length(LogoutRedirectUri) > 0)");

                            t.HasCheckConstraint("CK_FND_Tenant_TenantKind_Enumerated", "TenantKind IN (1,2,3)");
                        });

                    // This block sets the discriminator property but no discriminator value.
                    b.HasAnnotation("Relational:DiscriminatorProperty", "Discriminator");
                });

            // User credentials store a hashed password with wrapped salt material, expiry and
            // revocation state, and tenant-visibility timestamps, with one row per user.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationSecurity.AcUserCredentialRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Algorithm must be 1 under the check.
                    b.Property<int>("Algorithm")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AlgorithmVersion")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    // HardExpiresUtc is nullable here, while the password history table requires
                    // it.
                    b.Property<DateTime?>("HardExpiresUtc")
                        .HasColumnType("TEXT");

                    // HashBase64 is required and capped at 328 characters, the same cap as the
                    // identity table's password hash.
                    b.Property<string>("HashBase64")
                        .IsRequired()
                        .HasMaxLength(328)
                        .HasColumnType("TEXT");

                    // IsHardRevoked is stored as INTEGER.
                    b.Property<bool>("IsHardRevoked")
                        .HasColumnType("INTEGER");

                    // SaltGeneratedUtc is a required time.
                    b.Property<DateTime>("SaltGeneratedUtc")
                        .HasColumnType("TEXT");

                    // SaltProtectionKeyId is required, up to 64 characters.
                    b.Property<string>("SaltProtectionKeyId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("SaltProtectionScheme")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    // SaltWrappedBase64 is capped at 88 characters, but the GLOB check below
                    // demands one exact shorter length.
                    b.Property<string>("SaltWrappedBase64")
                        .IsRequired()
                        .HasMaxLength(88)
                        .HasColumnType("TEXT");

                    b.Property<int>("TenantId")
                        .HasColumnType("INTEGER");

                    // For example, set at 10:00 and cleared at 09:00 fails, while clearing at
                    // 10:00 or later passes.
                    b.Property<DateTime?>("TenantVisibleClearedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("TenantVisibleSetUtc")
                        .HasColumnType("TEXT");

                    // TenantVisibleSetByUserId is nullable and unchecked.
                    b.Property<int?>("TenantVisibleSetByUserId")
                        .HasColumnType("INTEGER");

                    // UserId is required and backs the unique index below.
                    b.Property<int>("UserId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id", "TenantId");

                    // The unique index on UserId allows one credential row per user, whichever
                    // tenant it belongs to.
                    b.HasIndex("UserId")
                        .IsUnique();

                    b.ToTable("FND_AcUserCredential", null, t =>
                        {
                            // Only algorithm 1 at version 1 and the single listed salt protection
                            // scheme are accepted. Adding another value needs a change to these
                            // checks.
                            t.HasCheckConstraint("CK_FND_AcUserCredential_Algorithm", "Algorithm = 1");

                            // AlgorithmVersion must be 1.
                            t.HasCheckConstraint("CK_FND_AcUserCredential_AlgorithmVersion", "AlgorithmVersion = 1");

                            // Any SaltProtectionScheme value other than the single listed literal
                            // fails.
                            t.HasCheckConstraint("CK_FND_AcUserCredential_SaltProtectionScheme", "SaltProtectionScheme = 'DpapiCurrentUserScope'");

                            // The GLOB pattern of '?' characters fixes the exact length of the
                            // wrapped salt.
                            t.HasCheckConstraint("CK_FND_AcUserCredential_SaltWrappedBase64_Format", "SaltWrappedBase64 GLOB '????????????????????????????????????????????'");

                            // When both timestamps are set, the clear time must not be earlier
                            // than the set time.
                            t.HasCheckConstraint("CK_FND_AcUserCredential_TenantVisible_Timestamps", "(TenantVisibleSetUtc IS NULL OR TenantVisibleClearedUtc IS NULL OR TenantVisibleSetUtc <= TenantVisibleClearedUtc)");
                        });
                });

            // Activation proofs record a token verifier, pepper version, lifecycle snapshot and
            // outcome, and flags for bootstrap, reactivation and retirement.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationSecurity.TenantActivationProofRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // The generation fields snapshot counters at issue time and carry no checks.
                    b.Property<int>("AppAccessGenerationAtIssue")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AuthenticationGenerationAtIssue")
                        .HasColumnType("INTEGER");

                    // ConsumedUtc is non-nullable. The checks treat "(ConsumedUtc > CreatedUtc) =
                    // 0" as not consumed, so a consumed time equal to CreatedUtc counts as
                    // unconsumed.
                    b.Property<DateTime>("ConsumedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    // CurrentRfAttemptId and OtpLockoutAttemptId are nullable and unchecked.
                    b.Property<int?>("CurrentRfAttemptId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("ExpiresAtUtc")
                        .HasColumnType("TEXT");

                    // IsBootstrapInitialActivation, when 1, forces an unconsumed, non-Active,
                    // non-reactivation row issued in state 1 or 4.
                    b.Property<bool>("IsBootstrapInitialActivation")
                        .HasColumnType("INTEGER");

                    // IsReactivation, when 1, requires LifecycleStateAtIssue 5.
                    b.Property<bool>("IsReactivation")
                        .HasColumnType("INTEGER");

                    // IsRetired defaults to false in the database, and its check limits it to 0 or
                    // 1.
                    b.Property<bool>("IsRetired")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<DateTime?>("LastNonrotatingResendUtc")
                        .HasColumnType("TEXT");

                    // LastRtaWebilalziOutcome is optional, up to 32 characters, with no value list
                    // on this table.
                    b.Property<string>("LastRtaWebilalziOutcome")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    // LifecycleOutcome is required and limited to four literals by the Outcome
                    // check.
                    b.Property<string>("LifecycleOutcome")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // LifecycleStateAtIssue is referenced by the reissue checks with the values 1,
                    // 4 and 5.
                    b.Property<int>("LifecycleStateAtIssue")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("OtpLockoutAttemptId")
                        .HasColumnType("INTEGER");

                    // PepperVersionId is a required BLOB fixed at 16 bytes by the OneToOne check.
                    b.Property<byte[]>("PepperVersionId")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    // RelatedEntityId and RelatedEntityKind are required, and a check forbids
                    // empty values.
                    b.Property<string>("RelatedEntityId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("RelatedEntityKind")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    // RowVersion here is a long concurrency token with no generation, so the
                    // application must set a new value on each write for conflicts to be detected.
                    b.Property<long>("RowVersion")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("SoftBounceAlertedUtc")
                        .HasColumnType("TEXT");

                    // TargetEmail is required, up to 254 characters.
                    b.Property<string>("TargetEmail")
                        .IsRequired()
                        .HasMaxLength(254)
                        .HasColumnType("TEXT");

                    b.Property<int>("TenantId")
                        .HasColumnType("INTEGER");

                    // TokenVerifier is a required BLOB fixed at 32 bytes by a check.
                    b.Property<byte[]>("TokenVerifier")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.HasKey("Id", "TenantId");

                    b.ToTable("FND_TenantActivationProof", null, t =>
                        {
                            // The outcome is 'Active' exactly when the token was consumed after
                            // creation and the row is not a bootstrap initial activation.
                            t.HasCheckConstraint("CK_FND_TenantActivationProof_ActiveToken", "(LifecycleOutcome = 'Active') = (ConsumedUtc > CreatedUtc AND IsBootstrapInitialActivation = 0)");

                            // For example, a bootstrap row with LifecycleStateAtIssue 4, outcome
                            // 'Expired', not consumed and IsReactivation 0 passes. Setting
                            // IsReactivation to 1 makes it fail.
                            t.HasCheckConstraint("CK_FND_TenantActivationProof_BootstrapInitialActivation_Exclusive", "IsBootstrapInitialActivation = 0 OR ((ConsumedUtc > CreatedUtc) = 0 AND LifecycleOutcome != 'Active' AND IsReactivation = 0 AND LifecycleStateAtIssue IN (1,4))");

                            // IsRetired 2 fails.
                            t.HasCheckConstraint("CK_FND_TenantActivationProof_IsRetired", "IsRetired IN (0,1)");

                            // Outcomes outside 'Active', 'Expired', 'Revoked' and 'Orphaned' fail,
                            // and the comparison is case-sensitive.
                            t.HasCheckConstraint("CK_FND_TenantActivationProof_Outcome", "LifecycleOutcome IN ('Active','Expired','Revoked','Orphaned')");

                            // A retired row must be unconsumed, with outcome Expired or Orphaned.
                            t.HasCheckConstraint("CK_FND_TenantActivationProof_PendingReissue_Bucket", "IsRetired = 0 OR ((ConsumedUtc > CreatedUtc) = 0 AND LifecycleOutcome IN ('Expired','Orphaned'))");

                            // Any non-empty outcome passes this check, so an empty string fails.
                            t.HasCheckConstraint("CK_FND_TenantActivationProof_Reason", "LifecycleOutcome = 'Active' OR LifecycleOutcome = 'Expired' OR length(LifecycleOutcome) > 0");

                            // A reactivation must have been issued in lifecycle state 5. A
                            // bootstrap initial activation must not be a reactivation and must be
                            // issued in state 1 or 4.
                            t.HasCheckConstraint("CK_FND_TenantActivationProof_Reissue_Discipline", "(IsReactivation = 0 OR LifecycleStateAtIssue = 5) AND (IsBootstrapInitialActivation = 0 OR (IsReactivation = 0 AND LifecycleStateAtIssue IN (1,4)))");

                            t.HasCheckConstraint("CK_FND_TenantActivationProof_RowVersion_16Bytes", "length(RowVersion) = 8");

                            // Both related-entity fields must be at least one character long.
                            t.HasCheckConstraint("CK_FND_TenantActivationProof_SubjectPurpose_Literals", "length(RelatedEntityKind) > 0 AND length(RelatedEntityId) > 0");

                            // Verifier and pepper id lengths are fixed at 32 and 16 bytes. Values
                            // of any other length are rejected.
                            t.HasCheckConstraint("CK_FND_TenantActivationProof_TokenVerifier_OneToOne", "length(TokenVerifier) = 32 AND length(PepperVersionId) = 16");

                            // For example, a row consumed after creation with outcome 'Revoked'
                            // fails, while an unconsumed 'Revoked' row passes.
                            t.HasCheckConstraint("CK_FND_TenantActivationProof_Valid_WhenConsumed", "((ConsumedUtc > CreatedUtc) = 0) OR LifecycleOutcome = 'Active'");
                        });
                });

            // Tenant API keys store a verifier, salt, pepper version, fixed parameter bytes, a
            // prefix, a name and a single allowed scope, with a generated concurrency stamp.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationSecurity.TenantApiKeyRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Argon2idParametersJson is a required BLOB capped at 96 bytes, but the
                    // canonical check fixes its length at 39.
                    b.Property<byte[]>("Argon2idParametersJson")
                        .IsRequired()
                        .HasMaxLength(96)
                        .HasColumnType("BLOB");

                    // ConcurrencyStamp is the generated concurrency token for API key rows.
                    b.Property<byte[]>("ConcurrencyStamp")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("BLOB");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    // CreatedVia is limited to 1 or 2.
                    b.Property<int>("CreatedVia")
                        .HasColumnType("INTEGER");

                    // ExpiresUtc is nullable. When set, it must be later than CreatedUtc.
                    b.Property<DateTime?>("ExpiresUtc")
                        .HasColumnType("TEXT");

                    // KeyPrefix is capped at 16 characters, and the HMAC contract check fixes it
                    // at exactly 8.
                    b.Property<string>("KeyPrefix")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    // LastUsedUtc is nullable and unchecked.
                    b.Property<DateTime?>("LastUsedUtc")
                        .HasColumnType("TEXT");

                    // Name is required, up to 64 characters, and must not begin or end with
                    // whitespace.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // PepperVersionId is capped at 16 bytes, and its own check requires exactly
                    // 16.
                    b.Property<byte[]>("PepperVersionId")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("BLOB");

                    // RevokedUtc is nullable.
                    b.Property<DateTime?>("RevokedUtc")
                        .HasColumnType("TEXT");

                    // Scope defaults to 'site:sync', and the check below allows no other value.
                    b.Property<string>("Scope")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("site:sync");

                    // TenantId is the second part of the key.
                    b.Property<int>("TenantId")
                        .HasColumnType("INTEGER");

                    // TokenVerifier is capped at 32 bytes, and the contract check requires exactly
                    // 32.
                    b.Property<byte[]>("TokenVerifier")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("BLOB");

                    // VerifierSalt is capped at 16 bytes, and the contract check requires exactly
                    // 16.
                    b.Property<byte[]>("VerifierSalt")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("BLOB");

                    b.HasKey("Id", "TenantId");

                    // Seven check constraints are declared for this table.
                    b.ToTable("FND_TenantApiKey", null, t =>
                        {
                            // The parameters are compared byte by byte: the value must be exactly
                            // 39 bytes long, and each position must equal the one fixed byte given
                            // for it, so a single exact byte sequence passes. The \r\n pairs in
                            // the literal are line breaks inside the SQL text.
                            t.HasCheckConstraint("CK_FND_TenantApiKey_Argon2idParameterProfile_Canonical", "length(Argon2idParametersJson) = 39\r\nAND substr(Argon2idParametersJson, 1, 1)  = X'7B'\r\nAND substr(Argon2idParametersJson, 2, 1)  = X'22'\r\nAND substr(Argon2idParametersJson, 3, 1)  = X'41'\r\nAND substr(Argon2idParametersJson, 4, 1)  = X'72'\r\nAND substr(Argon2idParametersJson, 5, 1)  = X'67'\r\nAND substr(Argon2idParametersJson, 6, 1)  = X'6F'\r\nAND substr(Argon2idParametersJson, 7, 1)  = X'6E'\r\nAND substr(Argon2idParametersJson, 8, 1)  = X'32'\r\nAND substr(Argon2idParametersJson, 9, 1)  = X'69'\r\nAND substr(Argon2idParametersJson, 10, 1) = X'64'\r\nAND substr(Argon2idParametersJson, 11, 1) = X'22'\r\nAND substr(Argon2idParametersJson, 12, 1) = X'3A'\r\nAND substr(Argon2idParametersJson, 13, 1) = X'22'\r\nAND substr(Argon2idParametersJson, 14, 1) = X'31'\r\nAND substr(Argon2idParametersJson, 15, 1) = X'2E'\r\nAND substr(Argon2idParametersJson, 16, 1) = X'33'\r\nAND substr(Argon2idParametersJson, 17, 1) = X'22'\r\nAND substr(Argon2idParametersJson, 18, 1) = X'2C'\r\nAND substr(Argon2idParametersJson, 19, 1) = X'22'\r\nAND substr(Argon2idParametersJson, 20, 1) = X'6D'\r\nAND substr(Argon2idParametersJson, 21, 1) = X'22'\r\nAND substr(Argon2idParametersJson, 22, 1) = X'3A'\r\nAND substr(Argon2idParametersJson, 23, 1) = X'31'\r\nAND substr(Argon2idParametersJson, 24, 1) = X'36'\r\nAND substr(Argon2idParametersJson, 25, 1) = X'30'\r\nAND substr(Argon2idParametersJson, 26, 1) = X'30'\r\nAND substr(Argon2idParametersJson, 27, 1) = X'2C'\r\nAND substr(Argon2idParametersJson, 28, 1) = X'22'\r\nAND substr(Argon2idParametersJson, 29, 1) = X'74'\r\nAND substr(Argon2idParametersJson, 30, 1) = X'22'\r\nAND substr(Argon2idParametersJson, 31, 1) = X'3A'\r\nAND substr(Argon2idParametersJson, 32, 1) = X'33'\r\nAND substr(Argon2idParametersJson, 33, 1) = X'2C'\r\nAND substr(Argon2idParametersJson, 34, 1) = X'22'\r\nAND substr(Argon2idParametersJson, 35, 1) = X'70'\r\nAND substr(Argon2idParametersJson, 36, 1) = X'22'\r\nAND substr(Argon2idParametersJson, 37, 1) = X'3A'\r\nAND substr(Argon2idParametersJson, 38, 1) = X'31'\r\nAND substr(Argon2idParametersJson, 39, 1) = X'7D'");

                            // CreatedVia 0 or 3 fails.
                            t.HasCheckConstraint("CK_FND_TenantApiKey_CreatedVia_Valid", "CreatedVia IN (1,2)");

                            // A null expiry means the key does not expire. A set expiry must be
                            // strictly after creation.
                            t.HasCheckConstraint("CK_FND_TenantApiKey_Expires_Post_Created", "ExpiresUtc IS NULL OR ExpiresUtc > CreatedUtc");

                            // This check compares lengths, so " key" fails because trimming
                            // shortens it by one.
                            t.HasCheckConstraint("CK_FND_TenantApiKey_Name_NoLeadingTrailingWs", "length(trim(Name)) = length(Name)");

                            // This check compares the name with its trimmed form under BINARY
                            // collation, so the bytes must match exactly.
                            t.HasCheckConstraint("CK_FND_TenantApiKey_Name_NoOuterWhitespace", "Name = trim(Name) COLLATE BINARY");

                            // A 15-byte or 17-byte PepperVersionId fails.
                            t.HasCheckConstraint("CK_FND_TenantApiKey_PepperVersionId_16Bytes", "length(PepperVersionId) = 16");

                            // Any scope other than 'site:sync', including a different case, fails.
                            t.HasCheckConstraint("CK_FND_TenantApiKey_Scope_SiteSync", "Scope = 'site:sync'");

                            // Stored lengths are fixed: a 32-byte verifier, a 16-byte salt and an
                            // 8-character key prefix. The column max lengths alone do not enforce
                            // the exact size.
                            t.HasCheckConstraint("CK_FND_TenantApiKey_TokenVerifier_HMACContract", "length(TokenVerifier) = 32 AND length(VerifierSalt) = 16 AND length(KeyPrefix) = 8");
                        });
                });

            // Password history rows store past hashes with wrapped salt, change and expiry times,
            // baseline and revoked flags, and a version. They map to FND_AcUserPasswordHistory.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationSecurity.TenantPasswordHistoryRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Algorithm and AlgorithmVersion have no value checks on this table, unlike
                    // the credential table.
                    b.Property<int>("Algorithm")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AlgorithmVersion")
                        .HasColumnType("INTEGER");

                    // ChangedUtc is a required time and the lower bound for HardExpiresUtc.
                    b.Property<DateTime>("ChangedUtc")
                        .HasColumnType("TEXT");

                    // The default is eight zero bytes, which marks a row with no persisted change
                    // time.
                    b.Property<byte[]>("ChangedUtcPersisted")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("BLOB")
                        .HasDefaultValue(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 });

                    // HardExpiresUtc is required here, so every history row has an expiry.
                    b.Property<DateTime>("HardExpiresUtc")
                        .HasColumnType("TEXT");

                    // HashBase64 is required, up to 328 characters.
                    b.Property<string>("HashBase64")
                        .IsRequired()
                        .HasMaxLength(328)
                        .HasColumnType("TEXT");

                    // IsBaseline and IsRevoked are stored as INTEGER.
                    b.Property<bool>("IsBaseline")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsRevoked")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SaltProtectionKeyId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("SaltProtectionScheme")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("SaltWrappedBase64")
                        .IsRequired()
                        .HasMaxLength(88)
                        .HasColumnType("TEXT");

                    b.Property<int>("TenantId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("UserId")
                        .HasColumnType("INTEGER");

                    // Version is an unchecked integer.
                    b.Property<int>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id", "TenantId");

                    // This UserId index is not unique, so a user can have many history rows.
                    b.HasIndex("UserId");

                    b.ToTable("FND_AcUserPasswordHistory", null, t =>
                        {
                            // hex() of an 8-byte value yields 16 hex digits, which passes, while a
                            // 4-byte value yields 8 and fails. The first branch accepts exactly
                            // the column's default value.
                            t.HasCheckConstraint("CK_FND_AcUserPasswordHistory_ChangedUtcPersisted_WhenPresent", "lower(hex(ChangedUtcPersisted)) = '0000000000000000' OR (length(hex(ChangedUtcPersisted)) = 16 AND lower(hex(ChangedUtcPersisted)) NOT GLOB '*[^0-9a-f]*')");

                            // The hard expiry may equal the change time, but may not be earlier
                            // than it.
                            t.HasCheckConstraint("CK_FND_AcUserPasswordHistory_HardExpiresUtc_AfterChanged", "HardExpiresUtc >= ChangedUtc");

                            // The wrapped-salt format check matches the credential table's
                            // pattern.
                            t.HasCheckConstraint("CK_FND_AcUserPasswordHistory_SaltWrappedBase64_Format", "SaltWrappedBase64 GLOB '????????????????????????????????????????????'");
                        });
                });

            // Password policies hold minimum and maximum age in days, a version and an
            // application-managed row version, keyed by Id and TenantId.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationSecurity.TenantPasswordPolicyRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("MaximumAgeDays")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MinimumAgeDays")
                        .HasColumnType("INTEGER");

                    // RowVersion is a long concurrency token that is not generated, so writers
                    // must change it themselves.
                    b.Property<long>("RowVersion")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<int>("TenantId")
                        .HasColumnType("INTEGER");

                    // Version is an unchecked integer.
                    b.Property<int>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id", "TenantId");

                    // This ToTable overload takes no schema argument, unlike the other entities.
                    b.ToTable("FND_TenantPasswordPolicy", t =>
                        {
                            // The age limits are in days. Max must be one of the listed steps and
                            // at least Min. For example, Min 30 allows Max 30 or more, up to 365.
                            t.HasCheckConstraint("CK_FND_TenantPasswordPolicy_MaximumAge_DefaultCap", "MaximumAgeDays <= 365");

                            // For example, Min 45 allows Max 60, 90 and the other listed steps up
                            // to 365. Max 0 passes only when Min is also 0.
                            t.HasCheckConstraint("CK_FND_TenantPasswordPolicy_MaximumAge_Enum", "MaximumAgeDays IN (0, 1, 7, 30, 60, 90, 120, 150, 180, 210, 240, 270, 300, 330, 365)");

                            // Min 30 with Max 7 fails.
                            t.HasCheckConstraint("CK_FND_TenantPasswordPolicy_MaximumAge_NotLessThanMinimumAge", "MaximumAgeDays >= MinimumAgeDays");

                            // A negative minimum fails, and 0 is allowed.
                            t.HasCheckConstraint("CK_FND_TenantPasswordPolicy_MinimumAge_Nonnegative", "MinimumAgeDays >= 0");

                            // TenantId must be positive, so tenant 0 cannot own a password policy.
                            t.HasCheckConstraint("CK_FND_TenantPasswordPolicy_TenantId_Positive", "TenantId > 0");
                        });
                });

            // Salt protection envelopes hold wrapped bytes per tenant, keyed by Id and TenantId.
            modelBuilder.Entity("Jallavan.Infrastructure.FoundationSecurity.TenantSaltProtectionEnvelopeRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("TenantId")
                        .HasColumnType("INTEGER");

                    // WrappedBytes is a required BLOB with no upper limit.
                    b.Property<byte[]>("WrappedBytes")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.HasKey("Id", "TenantId");

                    b.ToTable("FND_TenantSaltProtectionEnvelope", null, t =>
                        {
                            // An empty envelope is rejected. At least one wrapped byte is
                            // required.
                            t.HasCheckConstraint("CK_FND_TenantSaltProtectionEnvelope_Wrapped_NonEmpty", "length(WrappedBytes) > 0");
                        });
                });

            // Foundation roles hold a name, description, activity and system flags and a generated
            // row version, with names unique per tenant.
            modelBuilder.Entity("Jallavan.Infrastructure.Identity.FoundationRole", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    // Description is optional, up to 500 characters.
                    b.Property<string>("Description")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    // IsSystemRole is stored as INTEGER.
                    b.Property<bool>("IsSystemRole")
                        .HasColumnType("INTEGER");

                    // Name is required, up to 128 characters, and must pass both name checks.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    // RowVersion is the generated concurrency token for roles.
                    b.Property<byte[]>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("BLOB");

                    b.Property<int>("TenantId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id", "TenantId");

                    // Role names are unique within a tenant. The same name can exist in different
                    // tenants.
                    b.HasIndex("TenantId", "Name")
                        .IsUnique();

                    b.ToTable("FND_Role", null, t =>
                        {
                            // This check calls a custom SQL function, normalized_catalog_identity.
                            // The database connection must register it, or inserting and updating
                            // roles will fail.
                            t.HasCheckConstraint("CK_FND_Role_Name_ExactTrimmed", "normalized_catalog_identity(Name) = Name");

                            // Under BINARY collation, a name with a leading or trailing space
                            // fails because it differs from its trimmed form.
                            t.HasCheckConstraint("CK_FND_Role_Name_NoOuterWhitespace", "Name = trim(Name) COLLATE BINARY");
                        });
                });

            // Role assignments map to FND_AcPrincipalRole, the same table name used by the
            // principal-role entity above, and declare no check constraints.
            modelBuilder.Entity("Jallavan.Infrastructure.Identity.FoundationRoleAssignment", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // AssignedByUserId is required.
                    b.Property<int>("AssignedByUserId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("AssignedUtc")
                        .HasColumnType("TEXT");

                    // IsPrimary defaults to false at the database level when an insert omits it.
                    b.Property<bool>("IsPrimary")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    // RoleId and UserId are required and unchecked.
                    b.Property<int>("RoleId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TenantId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("UserId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id", "TenantId");

                    // This ToTable call has no table-configuration argument, so no checks are
                    // added for this entity.
                    b.ToTable("FND_AcPrincipalRole");
                });

            // Tenant memberships map to FND_Membership and track email, display name and
            // invitation state, keyed by Id and TenantId.
            modelBuilder.Entity("Jallavan.Infrastructure.Identity.FoundationTenantMembership", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("DisplayName")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("Email")
                        .IsRequired()
                        .HasMaxLength(254)
                        .HasColumnType("TEXT");

                    // InvitationAcceptedUtc and InvitationExpiresUtc are nullable and have no
                    // check between them.
                    b.Property<DateTime?>("InvitationAcceptedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("InvitationExpiresUtc")
                        .HasColumnType("TEXT");

                    // InvitationStatus is an unchecked integer.
                    b.Property<int>("InvitationStatus")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TenantId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    // UserId is required here, while AcTenantMembershipRecord declares its UserId
                    // as nullable.
                    b.Property<int>("UserId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id", "TenantId");

                    // FND_Membership has no check constraints in this model.
                    b.ToTable("FND_Membership");
                });
#pragma warning restore 612, 618
        }
    }
}
