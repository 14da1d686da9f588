/*
 * Reworks the foundation schema in PostgreSQL: Up renames the TenantId column to SubscriberId, and
 * TenantId1 to DirectSubscriberId, across the public foundation tables. It drops five decimal-word
 * columns, creates a public foundation_tenants table whose Id is also a key into
 * foundation_subscribers, and adds six jallavan_foundation tables that reference it. Up keeps a
 * fixed order: constraints and indexes tied to the old names go first, then columns are dropped
 * and renamed, indexes are renamed or rebuilt, and tables are created. Only then are the foreign
 * keys added back against foundation_tenants. Down walks the same steps in reverse to restore the
 * old names.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(FoundationDbContext))]
    [Migration("20260927114147_GlobalTenantCatalogueDistribution")]
    public partial class GlobalTenantCatalogueDistribution : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each foreign key on a column being renamed is dropped here, so the column can change
            // name and the constraint can come back under a SubscriberId name at the end of Up.
            // Down recreates fourteen of these fifteen keys on TenantId or TenantId1 and one on
            // InvitationIdentifier. Names ending in a tilde were cut short because PostgreSQL caps
            // identifiers at 63 bytes. The tilde is part of the stored name, so each string must
            // match the database exactly or the drop fails.
            migrationBuilder.DropForeignKey(
                name: "FK_foundation_audit_entries_foundation_tenants_TenantId",
                schema: "public",
                table: "foundation_audit_entries");

            // EF Core runs a migration's commands in one transaction by default, and PostgreSQL
            // DDL is transactional. If a later step in Up fails, these drops are rolled back along
            // with it instead of leaving the tables without their keys.
            migrationBuilder.DropForeignKey(
                name: "FK_foundation_decimal_word_order_versions_foundation_tenants_TenantId",
                schema: "public",
                table: "foundation_decimal_word_order_versions");

            // The key comes back at the end of Up as
            // FK_foundation_feature_toggles_foundation_tenants_SubscriberId. Any later migration
            // that alters this key has to use that new name.
            migrationBuilder.DropForeignKey(
                name: "FK_foundation_feature_toggles_foundation_tenants_TenantId",
                schema: "public",
                table: "foundation_feature_toggles");

            migrationBuilder.DropForeignKey(
                name: "FK_foundation_tenant_business_categories_foundation_tenants_Ten~",
                schema: "public",
                table: "foundation_tenant_business_categories");

            migrationBuilder.DropForeignKey(
                name: "FK_foundation_tenant_commercial_records_foundation_tenants_Tena~",
                schema: "public",
                table: "foundation_tenant_commercial_records");

            // This key is on InvitationIdentifier, a column that is not renamed. It is still
            // dropped and added back at the end of Up under the same name, this time with cascade
            // delete. Down restores it without an onDelete setting.
            migrationBuilder.DropForeignKey(
                name: "FK_foundation_tenant_invitation_tokens_foundation_tenant_invitat~",
                schema: "public",
                table: "foundation_tenant_invitation_tokens");

            // After Up, foundation_tenant_invitation_tokens again has two keys: this tenant one
            // under a name ending in Subsc~, and the invitation one.
            migrationBuilder.DropForeignKey(
                name: "FK_foundation_tenant_invitation_tokens_foundation_tenants_Tenan~",
                schema: "public",
                table: "foundation_tenant_invitation_tokens");

            migrationBuilder.DropForeignKey(
                name: "FK_foundation_tenant_location_requirements_foundation_tenants_T~",
                schema: "public",
                table: "foundation_tenant_location_requirements");

            migrationBuilder.DropForeignKey(
                name: "FK_foundation_tenant_members_foundation_tenants_TenantId",
                schema: "public",
                table: "foundation_tenant_members");

            migrationBuilder.DropForeignKey(
                name: "FK_foundation_tenant_registration_intents_foundation_tenants_Te~",
                schema: "public",
                table: "foundation_tenant_registration_intents");

            // foundation_tenant_registration_requests carries two keys to the tenants table. The
            // recreation in Down shows that the name ending in T~ belongs on TenantId and the one
            // ending in T~1 on TenantId1.
            migrationBuilder.DropForeignKey(
                name: "FK_foundation_tenant_registration_requests_foundation_tenants_T~",
                schema: "public",
                table: "foundation_tenant_registration_requests");

            // Up re-adds the pair the other way round. The name ending in ~ goes on
            // DirectSubscriberId, the former TenantId1, and the one ending in ~1 goes on
            // SubscriberId, the former TenantId. The numeric suffix therefore does not follow the
            // same column across this migration, which matters to anything that drops these keys
            // by name.
            migrationBuilder.DropForeignKey(
                name: "FK_foundation_tenant_registration_requests_foundation_tenants_T~1",
                schema: "public",
                table: "foundation_tenant_registration_requests");

            migrationBuilder.DropForeignKey(
                name: "FK_foundation_tenant_registration_tasks_foundation_tenants_Tena~",
                schema: "public",
                table: "foundation_tenant_registration_tasks");

            migrationBuilder.DropForeignKey(
                name: "FK_foundation_tenant_settings_foundation_tenants_TenantId",
                schema: "public",
                table: "foundation_tenant_settings");

            migrationBuilder.DropForeignKey(
                name: "FK_foundation_user_registrations_foundation_tenants_TenantId",
                schema: "public",
                table: "foundation_user_registrations");

            // Fifteen indexes on the old column names are dropped here. Nine of them are created
            // again later in Up over the renamed columns. The single-column TenantId indexes on
            // audit entries, tenant settings, registration tasks, registration requests,
            // registration intents and feature toggles get no counterpart in Up, while Down
            // recreates all fifteen.
            migrationBuilder.DropIndex(
                name: "IX_foundation_audit_entries_TenantId",
                schema: "public",
                table: "foundation_audit_entries");

            // Unique over (TenantId, UserId). It is rebuilt later in Up as
            // IX_foundation_user_registrations_SubscriberId_UserId with the same two columns and
            // the same uniqueness.
            migrationBuilder.DropIndex(
                name: "IX_foundation_user_registrations_TenantId_UserId",
                schema: "public",
                table: "foundation_user_registrations");

            // Only the single-column index goes. The composite
            // IX_foundation_tenant_settings_TenantId_Key_ProfileIdentity stays on the table and is
            // merely renamed further down.
            migrationBuilder.DropIndex(
                name: "IX_foundation_tenant_settings_TenantId",
                schema: "public",
                table: "foundation_tenant_settings");

            migrationBuilder.DropIndex(
                name: "IX_foundation_tenant_registration_tasks_TenantId",
                schema: "public",
                table: "foundation_tenant_registration_tasks");

            // Both single-column indexes on registration requests are dropped. Only the one on the
            // former TenantId1 is rebuilt, as
            // IX_foundation_tenant_registration_requests_DirectSubscriberId.
            migrationBuilder.DropIndex(
                name: "IX_foundation_tenant_registration_requests_TenantId",
                schema: "public",
                table: "foundation_tenant_registration_requests");

            migrationBuilder.DropIndex(
                name: "IX_foundation_tenant_registration_requests_TenantId1",
                schema: "public",
                table: "foundation_tenant_registration_requests");

            migrationBuilder.DropIndex(
                name: "IX_foundation_tenant_registration_intents_TenantId",
                schema: "public",
                table: "foundation_tenant_registration_intents");

            // Rebuilt over (SubscriberId, MembershipType) as
            // IX_foundation_tenant_members_SubscriberId_MembershipType, non-unique as before.
            migrationBuilder.DropIndex(
                name: "IX_foundation_tenant_members_TenantId_MembershipType",
                schema: "public",
                table: "foundation_tenant_members");

            // This is the filtered unique index on location requirements. It is rebuilt under a
            // SubscriberId name with the same filter text and uniqueness, so the rule it keeps is
            // the same before and after Up.
            migrationBuilder.DropIndex(
                name: "IX_foundation_tenant_location_requirements_TenantId",
                schema: "public",
                table: "foundation_tenant_location_requirements");

            // In the rollback this name is recreated over InvitationIdentifier alone, even though
            // the name mentions TenantId. Here the index is rebuilt further down, over the same
            // column, under its SubscriberId name.
            migrationBuilder.DropIndex(
                name: "IX_foundation_tenant_invitation_tokens_TenantId_InvitationIdent~",
                schema: "public",
                table: "foundation_tenant_invitation_tokens");

            // Unique over (TenantId, TokenHash). It returns as
            // IX_foundation_tenant_invitation_tokens_SubscriberId_TokenHash once the column
            // carries its new name.
            migrationBuilder.DropIndex(
                name: "IX_foundation_tenant_invitation_tokens_TenantId_TokenHash",
                schema: "public",
                table: "foundation_tenant_invitation_tokens");

            // Returns over (SubscriberId, RecordType), non-unique as in Down.
            migrationBuilder.DropIndex(
                name: "IX_foundation_tenant_commercial_records_TenantId_RecordType",
                schema: "public",
                table: "foundation_tenant_commercial_records");

            // Returns as a unique index over (SubscriberId, BusinessCategoryKey) under a name cut
            // at the 63-byte limit.
            migrationBuilder.DropIndex(
                name: "IX_foundation_tenant_business_categories_TenantId_BusinessCateg~",
                schema: "public",
                table: "foundation_tenant_business_categories");

            migrationBuilder.DropIndex(
                name: "IX_foundation_feature_toggles_TenantId",
                schema: "public",
                table: "foundation_feature_toggles");

            // Returns as IX_foundation_decimal_word_order_versions_SubscriberId over the renamed
            // column. The composite index on Number is only renamed.
            migrationBuilder.DropIndex(
                name: "IX_foundation_decimal_word_order_versions_TenantId",
                schema: "public",
                table: "foundation_decimal_word_order_versions");

            // Dropping a column discards its values for every row. Down adds
            // BuiltInSystemProtected back with a default of false for all rows rather than with
            // the values held before Up.
            migrationBuilder.DropColumn(
                name: "BuiltInSystemProtected",
                schema: "public",
                table: "foundation_decimal_word_order_versions");

            // The four connector columns dropped here are added back by Down with the defaults
            // listed there. A rollback restores the shape of foundation_decimal_word_connectors
            // but not the data these columns held.
            migrationBuilder.DropColumn(
                name: "EdgeKey",
                schema: "public",
                table: "foundation_decimal_word_connectors");

            migrationBuilder.DropColumn(
                name: "FromAssignmentRole",
                schema: "public",
                table: "foundation_decimal_word_connectors");

            migrationBuilder.DropColumn(
                name: "ReverseDeclarationAllowed",
                schema: "public",
                table: "foundation_decimal_word_connectors");

            migrationBuilder.DropColumn(
                name: "ToAssignmentRole",
                schema: "public",
                table: "foundation_decimal_word_connectors");

            // The schema has to exist before the new jallavan_foundation tables are created below.
            // EnsureSchema creates it only when it is missing, so running it on a database that
            // already has the schema does not fail.
            migrationBuilder.EnsureSchema(
                name: "jallavan_foundation");

            // In PostgreSQL, renaming a column keeps its data, type, nullability and any index
            // built on it. That is why indexes that were not dropped above keep working over
            // SubscriberId and need only a RenameIndex further down.
            migrationBuilder.RenameColumn(
                name: "TenantId",
                schema: "public",
                table: "foundation_user_registrations",
                newName: "SubscriberId");

            migrationBuilder.RenameColumn(
                name: "TenantId",
                schema: "public",
                table: "foundation_tenant_settings",
                newName: "SubscriberId");

            migrationBuilder.RenameColumn(
                name: "TenantId",
                schema: "public",
                table: "foundation_tenant_registration_tasks",
                newName: "SubscriberId");

            migrationBuilder.RenameColumn(
                name: "TenantId",
                schema: "public",
                table: "foundation_tenant_registration_requests",
                newName: "SubscriberId");

            // Both tenant columns of registration requests are renamed. The rename must come
            // before the DirectSubscriberId index and key are created near the end of Up, since
            // both refer to the column by its new name.
            migrationBuilder.RenameColumn(
                name: "TenantId1",
                schema: "public",
                table: "foundation_tenant_registration_requests",
                newName: "DirectSubscriberId");

            migrationBuilder.RenameColumn(
                name: "TenantId",
                schema: "public",
                table: "foundation_tenant_registration_intents",
                newName: "SubscriberId");

            // No foreign key on this column is dropped or added in this migration. Only its
            // composite index, IX_foundation_tenant_member_role_assignments_TenantId_MemberId_~,
            // is renamed to follow the column.
            migrationBuilder.RenameColumn(
                name: "TenantId",
                schema: "public",
                table: "foundation_tenant_member_role_assignments",
                newName: "SubscriberId");

            migrationBuilder.RenameColumn(
                name: "TenantId",
                schema: "public",
                table: "foundation_tenant_location_requirements",
                newName: "SubscriberId");

            // This rename has to run before the unique index over (SubscriberId, TokenHash) is
            // created. CreateIndex names the column by its new name and would fail against
            // TenantId.
            migrationBuilder.RenameColumn(
                name: "TenantId",
                schema: "public",
                table: "foundation_tenant_invitation_tokens",
                newName: "SubscriberId");

            migrationBuilder.RenameColumn(
                name: "TenantId",
                schema: "public",
                table: "foundation_tenant_commercial_records",
                newName: "SubscriberId");

            migrationBuilder.RenameColumn(
                name: "TenantId",
                schema: "public",
                table: "foundation_tenant_business_categories",
                newName: "SubscriberId");

            migrationBuilder.RenameColumn(
                name: "TenantId",
                schema: "public",
                table: "foundation_feature_toggles",
                newName: "SubscriberId");

            migrationBuilder.RenameColumn(
                name: "TenantId",
                schema: "public",
                table: "foundation_decimal_word_order_versions",
                newName: "SubscriberId");

            // The audit table keeps its composite index on the occurrence time, which is only
            // renamed below. Its single-column TenantId index was dropped and is not rebuilt in
            // Up.
            migrationBuilder.RenameColumn(
                name: "TenantId",
                schema: "public",
                table: "foundation_audit_entries",
                newName: "SubscriberId");

            // The renames here keep each index's columns, uniqueness and filter and change only
            // the name; four of the indexes dropped above are rebuilt among them. The new names must
            // match what the model expects, or later migrations will refer to names that do not exist.
            migrationBuilder.RenameIndex(
                name: "IX_foundation_user_registrations_TenantId",
                schema: "public",
                table: "foundation_user_registrations",
                newName: "IX_foundation_user_registrations_SubscriberId");

            // The new name ends in ProfileIdenti~ because the full name would exceed PostgreSQL's
            // 63-byte identifier limit. Later migrations must use the truncated form.
            migrationBuilder.RenameIndex(
                name: "IX_foundation_tenant_settings_TenantId_Key_ProfileIdentity",
                schema: "public",
                table: "foundation_tenant_settings",
                newName: "IX_foundation_tenant_settings_SubscriberId_Key_ProfileIdenti~");

            // Both the old and the new names are truncated forms, so the exact strings here must
            // match the database for the rename to find the index.
            migrationBuilder.RenameIndex(
                name: "IX_foundation_tenant_registration_requests_TenantId_LatestGovern~",
                schema: "public",
                table: "foundation_tenant_registration_requests",
                newName: "IX_foundation_tenant_registration_requests_SubscriberId_Lates~");

            migrationBuilder.RenameIndex(
                name: "IX_foundation_tenant_registration_intents_TenantId_IntentType",
                schema: "public",
                table: "foundation_tenant_registration_intents",
                newName: "IX_foundation_tenant_registration_intents_SubscriberId_Intent~");

            migrationBuilder.RenameIndex(
                name: "IX_foundation_tenant_member_role_assignments_TenantId_MemberId_~",
                schema: "public",
                table: "foundation_tenant_member_role_assignments",
                newName: "IX_foundation_tenant_member_role_assignments_SubscriberId_Mem~");

            // Created non-unique over InvitationIdentifier alone, so one invitation may have any
            // number of token rows. It sits alongside the InvitationIdentifier key that is added
            // back at the end of Up.
            migrationBuilder.CreateIndex(
                name: "IX_foundation_tenant_invitation_tokens_SubscriberId_Invitatio~",
                schema: "public",
                table: "foundation_tenant_invitation_tokens",
                column: "InvitationIdentifier");

            // Uniqueness is per subscriber. A row ('S1', hash H) and a row ('S2', hash H) can both
            // exist, but a second ('S1', hash H) is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_foundation_tenant_invitation_tokens_SubscriberId_TokenHash",
                schema: "public",
                table: "foundation_tenant_invitation_tokens",
                columns: new[] { "SubscriberId", "TokenHash" },
                unique: true);

            // Non-unique, so one subscriber may hold several commercial records of the same
            // RecordType.
            migrationBuilder.CreateIndex(
                name: "IX_foundation_tenant_commercial_records_SubscriberId_RecordType",
                schema: "public",
                table: "foundation_tenant_commercial_records",
                columns: new[] { "SubscriberId", "RecordType" });

            // Each subscriber can hold a given BusinessCategoryKey once. For example, ('S1', K)
            // twice fails, while ('S1', K) and ('S2', K) are both accepted.
            migrationBuilder.CreateIndex(
                name: "IX_foundation_tenant_business_categories_SubscriberId_Busines~",
                schema: "public",
                table: "foundation_tenant_business_categories",
                columns: new[] { "SubscriberId", "BusinessCategoryKey" },
                unique: true);

            // A rename keeps the index's columns and any uniqueness it already had, so
            // feature-toggle lookups keep the same index under its SubscriberId name.
            migrationBuilder.RenameIndex(
                name: "IX_foundation_feature_toggles_TenantId_FeatureKey",
                schema: "public",
                table: "foundation_feature_toggles",
                newName: "IX_foundation_feature_toggles_SubscriberId_FeatureKey");

            // The index on (SubscriberId, Number) is carried over unchanged apart from its name.
            migrationBuilder.RenameIndex(
                name: "IX_foundation_decimal_word_order_versions_TenantId_Number",
                schema: "public",
                table: "foundation_decimal_word_order_versions",
                newName: "IX_foundation_decimal_word_order_versions_SubscriberId_Number");

            // Only the name changes; the audit entries keep the same ordering index on the renamed
            // column.
            migrationBuilder.RenameIndex(
                name: "IX_foundation_audit_entries_TenantId_OccurredAtUtc",
                schema: "public",
                table: "foundation_audit_entries",
                newName: "IX_foundation_audit_entries_SubscriberId_OccurredAtUtc");

            // The table must exist before the jallavan_foundation tables and the AddForeignKey
            // calls at the end of Up, all of which name it as the principal. CommercialCode is
            // given an explicit type of text, and EF Core emits that type as written, so the
            // recorded 48 does not become a length limit in PostgreSQL. SuspendedAtUtc is the only
            // non-nullable one of the three status timestamps.
            migrationBuilder.CreateTable(
                name: "foundation_tenants",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Country = table.Column<string>(type: "text", nullable: false),
                    CurrencyCode = table.Column<string>(type: "text", nullable: false),
                    CommercialCode = table.Column<string>(type: "text", maxLength: 48, nullable: false),
                    GovernedRecordReference = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    SetupPhase = table.Column<string>(type: "text", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ApprovedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ActivatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    SuspendedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Id is both the primary key and the foreign key into foundation_subscribers.
                    // There is at most one tenant row per subscriber Id, and inserting a row whose
                    // Id has no subscriber fails.
                    table.PrimaryKey("PK_foundation_tenants", x => x.Id);
                    // Cascade means deleting a subscriber deletes its tenant row. That delete then
                    // cascades into the jallavan_foundation tables below, whose keys are also set
                    // to cascade.
                    table.ForeignKey(
                        name: "FK_foundation_tenants_foundation_subscribers_Id",
                        column: x => x.Id,
                        principalSchema: "public",
                        principalTable: "foundation_subscribers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The primary key is SubscriberId, so each tenant has at most one row of these six
            // integer settings. Every column is required, so an insert has to supply all six.
            migrationBuilder.CreateTable(
                name: "jallavan_foundation_catalogue_version_references",
                schema: "jallavan_foundation",
                columns: table => new
                {
                    SubscriberId = table.Column<string>(type: "text", nullable: false),
                    InventorySchema = table.Column<int>(type: "integer", nullable: false),
                    UomPolicy = table.Column<int>(type: "integer", nullable: false),
                    StructureSchema = table.Column<int>(type: "integer", nullable: false),
                    WordSchema = table.Column<int>(type: "integer", nullable: false),
                    HierarchyConstraint = table.Column<int>(type: "integer", nullable: false),
                    ThreeDVisuals = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // The key doubles as the foreign key below, which makes the row one-to-one
                    // with a foundation_tenants row of the same Id.
                    table.PrimaryKey("PK_jallavan_foundation_catalogue_version_references", x => x.SubscriberId);
                    table.ForeignKey(
                        name: "FK_jallavan_foundation_catalogue_version_references_foundation~",
                        column: x => x.SubscriberId,
                        principalSchema: "public",
                        principalTable: "foundation_tenants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Holds per-feature state for a tenant; every column except the key pair is required
            // text or a timestamp.
            migrationBuilder.CreateTable(
                name: "jallavan_foundation_tenant_feature_records",
                schema: "jallavan_foundation",
                columns: table => new
                {
                    SubscriberId = table.Column<string>(type: "text", nullable: false),
                    FeatureKey = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    ModeVersionReference = table.Column<string>(type: "text", nullable: false),
                    ConfigurationReference = table.Column<string>(type: "text", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Composite key: ('S1', 'F') can appear once, while ('S1', 'F') and ('S2',
                    // 'F') may both exist. A tenant therefore has at most one record per
                    // FeatureKey.
                    table.PrimaryKey("PK_jallavan_foundation_tenant_feature_records", x => new { x.SubscriberId, x.FeatureKey });
                    table.ForeignKey(
                        name: "FK_jallavan_foundation_tenant_feature_records_foundation_tenant~",
                        column: x => x.SubscriberId,
                        principalSchema: "public",
                        principalTable: "foundation_tenants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This table names its key column TenantId instead of SubscriberId. It still
            // references the same foundation_tenants.Id as the other jallavan_foundation tables,
            // and code mapping it has to use this column name.
            migrationBuilder.CreateTable(
                name: "jallavan_foundation_tenant_governance",
                schema: "jallavan_foundation",
                columns: table => new
                {
                    TenantId = table.Column<string>(type: "text", nullable: false),
                    LatestRequestId = table.Column<string>(type: "text", nullable: false),
                    Decision = table.Column<string>(type: "text", nullable: false),
                    ReviewedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    AuthorizedAdministratorIAMId = table.Column<string>(type: "text", nullable: false),
                    ResponsiblePersonIAMId = table.Column<string>(type: "text", nullable: false),
                    AccessMode = table.Column<string>(type: "text", nullable: false),
                    OriginalCheckReference = table.Column<string>(type: "text", nullable: false),
                    DirectRegistrationReference = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    // One governance row per tenant. Inserting a second row for the same TenantId
                    // violates the primary key, so later decisions have to update the existing
                    // row.
                    table.PrimaryKey("PK_jallavan_foundation_tenant_governance", x => x.TenantId);
                    table.ForeignKey(
                        name: "FK_jallavan_foundation_tenant_governance_foundation_tenants_Ten~",
                        column: x => x.TenantId,
                        principalSchema: "public",
                        principalTable: "foundation_tenants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The reference columns are all required text, so a row cannot be written with any of
            // them null.
            migrationBuilder.CreateTable(
                name: "jallavan_foundation_tenant_membership_records",
                schema: "jallavan_foundation",
                columns: table => new
                {
                    SubscriberId = table.Column<string>(type: "text", nullable: false),
                    PersonIAMId = table.Column<string>(type: "text", nullable: false),
                    StaffCanonicalRecordId = table.Column<string>(type: "text", nullable: false),
                    WorkerCanonicalRecordId = table.Column<string>(type: "text", nullable: false),
                    StaffAssignmentReferences = table.Column<string>(type: "text", nullable: false),
                    AccountAccessReferences = table.Column<string>(type: "text", nullable: false),
                    ProfileIdentityReferences = table.Column<string>(type: "text", nullable: false),
                    GovernedTeamReferences = table.Column<string>(type: "text", nullable: false),
                    ProjectAssignmentReferences = table.Column<string>(type: "text", nullable: false),
                    HistoricalPreservation = table.Column<string>(type: "text", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Composite key on (SubscriberId, PersonIAMId): a person has at most one
                    // membership record per tenant, but the same PersonIAMId can appear under
                    // several tenants.
                    table.PrimaryKey("PK_jallavan_foundation_tenant_membership_records", x => new { x.SubscriberId, x.PersonIAMId });
                    table.ForeignKey(
                        name: "FK_jallavan_foundation_tenant_membership_records_foundation_ten~",
                        column: x => x.SubscriberId,
                        principalSchema: "public",
                        principalTable: "foundation_tenants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unlike the other new tables, rows here have their own Id, so a tenant may hold many
            // registration records. BlockerReportReference and GovernedExceptionRecordReference
            // are the only nullable columns; every boolean flag must be given.
            migrationBuilder.CreateTable(
                name: "jallavan_foundation_tenant_registration_records",
                schema: "jallavan_foundation",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    SubscriberId = table.Column<string>(type: "text", nullable: false),
                    AdministratorUserId = table.Column<string>(type: "text", nullable: false),
                    ShopNameEnglish = table.Column<string>(type: "text", nullable: false),
                    ShopNameLocal = table.Column<string>(type: "text", nullable: false),
                    CommercialCode = table.Column<string>(type: "text", nullable: false),
                    CommercialRecordType = table.Column<string>(type: "text", nullable: false),
                    CommercialRecordReference = table.Column<string>(type: "text", nullable: false),
                    Country = table.Column<string>(type: "text", nullable: false),
                    City = table.Column<string>(type: "text", nullable: false),
                    Area = table.Column<string>(type: "text", nullable: false),
                    ShortAddress = table.Column<string>(type: "text", nullable: false),
                    DetailedAddress = table.Column<string>(type: "text", nullable: false),
                    PreferredCurrency = table.Column<string>(type: "text", nullable: false),
                    ImplicitSelectionRequest = table.Column<bool>(type: "boolean", nullable: false),
                    EntityAssignment = table.Column<bool>(type: "boolean", nullable: false),
                    DepartmentOrRoleAssignment = table.Column<bool>(type: "boolean", nullable: false),
                    FunctionalRoleAssignment = table.Column<bool>(type: "boolean", nullable: false),
                    OperationalRoleAssignment = table.Column<bool>(type: "boolean", nullable: false),
                    ApprovalAssignment = table.Column<bool>(type: "boolean", nullable: false),
                    AdministratorPersonMembershipAssignment = table.Column<bool>(type: "boolean", nullable: false),
                    DecimalWordOrderChange = table.Column<bool>(type: "boolean", nullable: false),
                    BusinessHoursConfiguration = table.Column<bool>(type: "boolean", nullable: false),
                    LanguageSelection = table.Column<bool>(type: "boolean", nullable: false),
                    CountryRegionSelection = table.Column<bool>(type: "boolean", nullable: false),
                    CurrencySelection = table.Column<bool>(type: "boolean", nullable: false),
                    RelatedTenantProfileFieldChange = table.Column<bool>(type: "boolean", nullable: false),
                    ShopAdministratorCandidateReviewIdentity = table.Column<string>(type: "text", nullable: false),
                    ShopAdministratorCandidateContext = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    BlockerReportReference = table.Column<string>(type: "text", nullable: true),
                    GovernedExceptionRecordReference = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // The primary key is the record Id, independent of SubscriberId, which is why
                    // several records per tenant are allowed.
                    table.PrimaryKey("PK_jallavan_foundation_tenant_registration_records", x => x.Id);
                    // Also cascades, so deleting the tenant row removes all of its registration
                    // records together with its other jallavan_foundation rows.
                    table.ForeignKey(
                        name: "FK_jallavan_foundation_tenant_registration_records_foundation_~",
                        column: x => x.SubscriberId,
                        principalSchema: "public",
                        principalTable: "foundation_tenants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The jsonb columns are mapped to strings on the .NET side. PostgreSQL parses jsonb
            // input on write, so storing text that is not valid JSON in any of them fails.
            // SubmittedAtUtc is nullable and is the only optional column.
            migrationBuilder.CreateTable(
                name: "jallavan_foundation_tenant_setup_records",
                schema: "jallavan_foundation",
                columns: table => new
                {
                    SubscriberId = table.Column<string>(type: "text", nullable: false),
                    B04Commercial = table.Column<string>(type: "text", nullable: false),
                    B05Country = table.Column<string>(type: "text", nullable: false),
                    B06CountryRegion = table.Column<string>(type: "text", nullable: false),
                    B07Currency = table.Column<string>(type: "text", nullable: false),
                    B08GlobalCountryTemplatesSelectedGlobalCountryTemplatesAdopted = table.Column<bool>(type: "boolean", nullable: false),
                    B11DecimalWordOrderSelection = table.Column<string>(type: "jsonb", nullable: false),
                    B12MandatoryOwnLocation = table.Column<string>(type: "text", nullable: false),
                    B13AllowedCities = table.Column<string>(type: "jsonb", nullable: false),
                    B13bDistrictOverrideAdded = table.Column<bool>(type: "boolean", nullable: false),
                    B14BusinessSectorsTypicalLanguagesModeFacts = table.Column<string>(type: "jsonb", nullable: false),
                    B15BusinessSortingOrder = table.Column<string>(type: "jsonb", nullable: false),
                    B16BusinessHours = table.Column<string>(type: "jsonb", nullable: false),
                    B17LanguageModeFacts = table.Column<string>(type: "jsonb", nullable: false),
                    NextAllowedStep = table.Column<string>(type: "text", nullable: false),
                    SubmittedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Keyed by SubscriberId alone, so each tenant has a single setup record.
                    table.PrimaryKey("PK_jallavan_foundation_tenant_setup_records", x => x.SubscriberId);
                    table.ForeignKey(
                        name: "FK_jallavan_foundation_tenant_setup_records_foundation_tenants~",
                        column: x => x.SubscriberId,
                        principalSchema: "public",
                        principalTable: "foundation_tenants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Restores the dropped uniqueness over the renamed column. A second registration with
            // the same (SubscriberId, UserId) pair is rejected, while the same UserId under
            // another subscriber is accepted.
            migrationBuilder.CreateIndex(
                name: "IX_foundation_user_registrations_SubscriberId_UserId",
                schema: "public",
                table: "foundation_user_registrations",
                columns: new[] { "SubscriberId", "UserId" },
                unique: true);

            // Replaces IX_foundation_tenant_registration_requests_TenantId1 and supports the
            // DirectSubscriberId key added further down.
            migrationBuilder.CreateIndex(
                name: "IX_foundation_tenant_registration_requests_DirectSubscriberId",
                schema: "public",
                table: "foundation_tenant_registration_requests",
                column: "DirectSubscriberId");

            // Same columns and non-unique setting as the dropped index; only the name and the
            // renamed column differ.
            migrationBuilder.CreateIndex(
                name: "IX_foundation_tenant_members_SubscriberId_MembershipType",
                schema: "public",
                table: "foundation_tenant_members",
                columns: new[] { "SubscriberId", "MembershipType" });

            // Partial unique index: among rows where OperationalLocationMandatory is true and
            // Withdrawn is false, a SubscriberId may appear once. For example, one active
            // mandatory row plus any number of withdrawn rows for 'S1' is accepted, while a second
            // active mandatory row for 'S1' fails.
            migrationBuilder.CreateIndex(
                name: "IX_foundation_tenant_location_requirements_SubscriberId_Operat~",
                schema: "public",
                table: "foundation_tenant_location_requirements",
                column: "SubscriberId",
                unique: true,
                filter: "\"OperationalLocationMandatory\" AND NOT \"Withdrawn\"");

            // Rebuilds the single-column index on order versions under the new name.
            migrationBuilder.CreateIndex(
                name: "IX_foundation_decimal_word_order_versions_SubscriberId",
                schema: "public",
                table: "foundation_decimal_word_order_versions",
                column: "SubscriberId");

            // No onDelete is given, so EF Core uses NoAction and PostgreSQL refuses to delete a
            // foundation_tenants row that audit entries still reference. For example, deleting
            // subscriber 'S1' cascades to tenant 'S1' and on into its jallavan_foundation rows. If
            // any row here has SubscriberId 'S1', the whole delete is rejected.
            migrationBuilder.AddForeignKey(
                name: "FK_foundation_audit_entries_foundation_tenants_SubscriberId",
                schema: "public",
                table: "foundation_audit_entries",
                column: "SubscriberId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            // Like every key re-added in this block except the invitation one, this is NoAction.
            // Rows in the public foundation tables must be removed before their tenant row can go.
            migrationBuilder.AddForeignKey(
                name: "FK_foundation_decimal_word_order_versions_foundation_tenants_Su~",
                schema: "public",
                table: "foundation_decimal_word_order_versions",
                column: "SubscriberId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_foundation_feature_toggles_foundation_tenants_SubscriberId",
                schema: "public",
                table: "foundation_feature_toggles",
                column: "SubscriberId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_foundation_tenant_business_categories_foundation_tenants_Sub~",
                schema: "public",
                table: "foundation_tenant_business_categories",
                column: "SubscriberId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_foundation_tenant_commercial_records_foundation_tenants_Subs~",
                schema: "public",
                table: "foundation_tenant_commercial_records",
                column: "SubscriberId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            // Restored with Cascade, so deleting an invitation deletes its tokens. In Down the
            // same name comes back without an onDelete setting.
            migrationBuilder.AddForeignKey(
                name: "FK_foundation_tenant_invitation_tokens_foundation_tenant_invita~",
                schema: "public",
                table: "foundation_tenant_invitation_tokens",
                column: "InvitationIdentifier",
                principalSchema: "public",
                principalTable: "foundation_tenant_invitations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_foundation_tenant_invitation_tokens_foundation_tenants_Subsc~",
                schema: "public",
                table: "foundation_tenant_invitation_tokens",
                column: "SubscriberId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_foundation_tenant_location_requirements_foundation_tenants_~",
                schema: "public",
                table: "foundation_tenant_location_requirements",
                column: "SubscriberId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_foundation_tenant_members_foundation_tenants_SubscriberId",
                schema: "public",
                table: "foundation_tenant_members",
                column: "SubscriberId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_foundation_tenant_registration_intents_foundation_tenants_S~",
                schema: "public",
                table: "foundation_tenant_registration_intents",
                column: "SubscriberId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            // The name ending in ~ now sits on DirectSubscriberId, the former TenantId1, where
            // Down has it on TenantId.
            migrationBuilder.AddForeignKey(
                name: "FK_foundation_tenant_registration_requests_foundation_tenants_~",
                schema: "public",
                table: "foundation_tenant_registration_requests",
                column: "DirectSubscriberId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            // The ~1 name now sits on SubscriberId, the former TenantId. Both keys point at the
            // same tenants Id column, so one request can name two tenants.
            migrationBuilder.AddForeignKey(
                name: "FK_foundation_tenant_registration_requests_foundation_tenants_~1",
                schema: "public",
                table: "foundation_tenant_registration_requests",
                column: "SubscriberId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_foundation_tenant_registration_tasks_foundation_tenants_Subs~",
                schema: "public",
                table: "foundation_tenant_registration_tasks",
                column: "SubscriberId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_foundation_tenant_settings_foundation_tenants_SubscriberId",
                schema: "public",
                table: "foundation_tenant_settings",
                column: "SubscriberId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            // This is the last step of Up. Once it runs, all fifteen keys dropped at the start are
            // back under names matching the renamed columns.
            migrationBuilder.AddForeignKey(
                name: "FK_foundation_user_registrations_foundation_tenants_SubscriberId",
                schema: "public",
                table: "foundation_user_registrations",
                column: "SubscriberId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down first drops every key that Up added at its end, using the SubscriberId-era
            // names. A name that does not match exactly makes the drop fail.
            migrationBuilder.DropForeignKey(
                name: "FK_foundation_audit_entries_foundation_tenants_SubscriberId",
                schema: "public",
                table: "foundation_audit_entries");

            migrationBuilder.DropForeignKey(
                name: "FK_foundation_decimal_word_order_versions_foundation_tenants_Su~",
                schema: "public",
                table: "foundation_decimal_word_order_versions");

            migrationBuilder.DropForeignKey(
                name: "FK_foundation_feature_toggles_foundation_tenants_SubscriberId",
                schema: "public",
                table: "foundation_feature_toggles");

            migrationBuilder.DropForeignKey(
                name: "FK_foundation_tenant_business_categories_foundation_tenants_Sub~",
                schema: "public",
                table: "foundation_tenant_business_categories");

            migrationBuilder.DropForeignKey(
                name: "FK_foundation_tenant_commercial_records_foundation_tenants_Subs~",
                schema: "public",
                table: "foundation_tenant_commercial_records");

            // This invitation key is dropped here and later recreated without cascade, so after a
            // rollback deleting an invitation no longer removes its tokens.
            migrationBuilder.DropForeignKey(
                name: "FK_foundation_tenant_invitation_tokens_foundation_tenant_invita~",
                schema: "public",
                table: "foundation_tenant_invitation_tokens");

            migrationBuilder.DropForeignKey(
                name: "FK_foundation_tenant_invitation_tokens_foundation_tenants_Subsc~",
                schema: "public",
                table: "foundation_tenant_invitation_tokens");

            migrationBuilder.DropForeignKey(
                name: "FK_foundation_tenant_location_requirements_foundation_tenants_~",
                schema: "public",
                table: "foundation_tenant_location_requirements");

            migrationBuilder.DropForeignKey(
                name: "FK_foundation_tenant_members_foundation_tenants_SubscriberId",
                schema: "public",
                table: "foundation_tenant_members");

            migrationBuilder.DropForeignKey(
                name: "FK_foundation_tenant_registration_intents_foundation_tenants_S~",
                schema: "public",
                table: "foundation_tenant_registration_intents");

            migrationBuilder.DropForeignKey(
                name: "FK_foundation_tenant_registration_requests_foundation_tenants_~",
                schema: "public",
                table: "foundation_tenant_registration_requests");

            migrationBuilder.DropForeignKey(
                name: "FK_foundation_tenant_registration_requests_foundation_tenants_~1",
                schema: "public",
                table: "foundation_tenant_registration_requests");

            migrationBuilder.DropForeignKey(
                name: "FK_foundation_tenant_registration_tasks_foundation_tenants_Subs~",
                schema: "public",
                table: "foundation_tenant_registration_tasks");

            migrationBuilder.DropForeignKey(
                name: "FK_foundation_tenant_settings_foundation_tenants_SubscriberId",
                schema: "public",
                table: "foundation_tenant_settings");

            migrationBuilder.DropForeignKey(
                name: "FK_foundation_user_registrations_foundation_tenants_SubscriberId",
                schema: "public",
                table: "foundation_user_registrations");

            migrationBuilder.DropTable(
                name: "foundation_tenants",
                schema: "public");

            // Dropping these tables discards every row in them. A later Up recreates them empty.
            migrationBuilder.DropTable(
                name: "jallavan_foundation_catalogue_version_references",
                schema: "jallavan_foundation");

            migrationBuilder.DropTable(
                name: "jallavan_foundation_tenant_feature_records",
                schema: "jallavan_foundation");

            migrationBuilder.DropTable(
                name: "jallavan_foundation_tenant_governance",
                schema: "jallavan_foundation");

            migrationBuilder.DropTable(
                name: "jallavan_foundation_tenant_membership_records",
                schema: "jallavan_foundation");

            migrationBuilder.DropTable(
                name: "jallavan_foundation_tenant_registration_records",
                schema: "jallavan_foundation");

            migrationBuilder.DropTable(
                name: "jallavan_foundation_tenant_setup_records",
                schema: "jallavan_foundation");

            // The indexes created at the end of Up are dropped before the columns they cover are
            // renamed back. The old-named indexes are then created again further down.
            migrationBuilder.DropIndex(
                name: "IX_foundation_user_registrations_SubscriberId_UserId",
                schema: "public",
                table: "foundation_user_registrations");

            // This index sits on the DirectSubscriberId column, which is renamed back to TenantId1
            // below.
            migrationBuilder.DropIndex(
                name: "IX_foundation_tenant_registration_requests_DirectSubscriberId",
                schema: "public",
                table: "foundation_tenant_registration_requests");

            migrationBuilder.DropIndex(
                name: "IX_foundation_tenant_members_SubscriberId_MembershipType",
                schema: "public",
                table: "foundation_tenant_members");

            // The filtered unique index is dropped here and recreated with the same filter over
            // TenantId further down.
            migrationBuilder.DropIndex(
                name: "IX_foundation_tenant_location_requirements_SubscriberId_Operat~",
                schema: "public",
                table: "foundation_tenant_location_requirements");

            migrationBuilder.DropIndex(
                name: "IX_foundation_decimal_word_order_versions_SubscriberId",
                schema: "public",
                table: "foundation_decimal_word_order_versions");

            // The column renames mirror those in Up one for one, so data in every renamed column
            // is kept through the rollback.
            migrationBuilder.RenameColumn(
                name: "SubscriberId",
                schema: "public",
                table: "foundation_user_registrations",
                newName: "TenantId");

            migrationBuilder.RenameColumn(
                name: "SubscriberId",
                schema: "public",
                table: "foundation_tenant_settings",
                newName: "TenantId");

            migrationBuilder.RenameColumn(
                name: "SubscriberId",
                schema: "public",
                table: "foundation_tenant_registration_tasks",
                newName: "TenantId");

            migrationBuilder.RenameColumn(
                name: "SubscriberId",
                schema: "public",
                table: "foundation_tenant_registration_requests",
                newName: "TenantId");

            // DirectSubscriberId goes back to TenantId1. The index and key recreated later for
            // TenantId1 depend on this rename having run first.
            migrationBuilder.RenameColumn(
                name: "DirectSubscriberId",
                schema: "public",
                table: "foundation_tenant_registration_requests",
                newName: "TenantId1");

            migrationBuilder.RenameColumn(
                name: "SubscriberId",
                schema: "public",
                table: "foundation_tenant_registration_intents",
                newName: "TenantId");

            // As in Up, member role assignments only have their column and composite index
            // renamed; no key on this table changes.
            migrationBuilder.RenameColumn(
                name: "SubscriberId",
                schema: "public",
                table: "foundation_tenant_member_role_assignments",
                newName: "TenantId");

            migrationBuilder.RenameColumn(
                name: "SubscriberId",
                schema: "public",
                table: "foundation_tenant_location_requirements",
                newName: "TenantId");

            migrationBuilder.RenameColumn(
                name: "SubscriberId",
                schema: "public",
                table: "foundation_tenant_invitation_tokens",
                newName: "TenantId");

            migrationBuilder.RenameColumn(
                name: "SubscriberId",
                schema: "public",
                table: "foundation_tenant_commercial_records",
                newName: "TenantId");

            migrationBuilder.RenameColumn(
                name: "SubscriberId",
                schema: "public",
                table: "foundation_tenant_business_categories",
                newName: "TenantId");

            migrationBuilder.RenameColumn(
                name: "SubscriberId",
                schema: "public",
                table: "foundation_feature_toggles",
                newName: "TenantId");

            migrationBuilder.RenameColumn(
                name: "SubscriberId",
                schema: "public",
                table: "foundation_decimal_word_order_versions",
                newName: "TenantId");

            migrationBuilder.RenameColumn(
                name: "SubscriberId",
                schema: "public",
                table: "foundation_audit_entries",
                newName: "TenantId");

            // These reverse the index renames in Up name for name, and drop the indexes Up rebuilt,
            // so each index keeps its columns and settings.
            migrationBuilder.RenameIndex(
                name: "IX_foundation_user_registrations_SubscriberId",
                schema: "public",
                table: "foundation_user_registrations",
                newName: "IX_foundation_user_registrations_TenantId");

            migrationBuilder.RenameIndex(
                name: "IX_foundation_tenant_settings_SubscriberId_Key_ProfileIdenti~",
                schema: "public",
                table: "foundation_tenant_settings",
                newName: "IX_foundation_tenant_settings_TenantId_Key_ProfileIdentity");

            migrationBuilder.RenameIndex(
                name: "IX_foundation_tenant_registration_requests_SubscriberId_Lates~",
                schema: "public",
                table: "foundation_tenant_registration_requests",
                newName: "IX_foundation_tenant_registration_requests_TenantId_LatestGovern~");

            migrationBuilder.RenameIndex(
                name: "IX_foundation_tenant_registration_intents_SubscriberId_Intent~",
                schema: "public",
                table: "foundation_tenant_registration_intents",
                newName: "IX_foundation_tenant_registration_intents_TenantId_IntentType");

            migrationBuilder.RenameIndex(
                name: "IX_foundation_tenant_member_role_assignments_SubscriberId_Mem~",
                schema: "public",
                table: "foundation_tenant_member_role_assignments",
                newName: "IX_foundation_tenant_member_role_assignments_TenantId_MemberId_~");

            // These four indexes were built by Up rather than renamed. Down drops them, and the
            // TenantId-named versions are created again further down.
            migrationBuilder.DropIndex(
                name: "IX_foundation_tenant_invitation_tokens_SubscriberId_Invitatio~",
                schema: "public",
                table: "foundation_tenant_invitation_tokens");

            migrationBuilder.DropIndex(
                name: "IX_foundation_tenant_invitation_tokens_SubscriberId_TokenHash",
                schema: "public",
                table: "foundation_tenant_invitation_tokens");

            migrationBuilder.DropIndex(
                name: "IX_foundation_tenant_commercial_records_SubscriberId_RecordType",
                schema: "public",
                table: "foundation_tenant_commercial_records");

            migrationBuilder.DropIndex(
                name: "IX_foundation_tenant_business_categories_SubscriberId_Busines~",
                schema: "public",
                table: "foundation_tenant_business_categories");

            // The renamed indexes keep their columns, so after this step they cover the TenantId
            // columns under their old names.
            migrationBuilder.RenameIndex(
                name: "IX_foundation_feature_toggles_SubscriberId_FeatureKey",
                schema: "public",
                table: "foundation_feature_toggles",
                newName: "IX_foundation_feature_toggles_TenantId_FeatureKey");

            migrationBuilder.RenameIndex(
                name: "IX_foundation_decimal_word_order_versions_SubscriberId_Number",
                schema: "public",
                table: "foundation_decimal_word_order_versions",
                newName: "IX_foundation_decimal_word_order_versions_TenantId_Number");

            migrationBuilder.RenameIndex(
                name: "IX_foundation_audit_entries_SubscriberId_OccurredAtUtc",
                schema: "public",
                table: "foundation_audit_entries",
                newName: "IX_foundation_audit_entries_TenantId_OccurredAtUtc");

            // AddColumn with a non-null default gives every existing row false. The values removed
            // by Up are not recovered.
            migrationBuilder.AddColumn<bool>(
                name: "BuiltInSystemProtected",
                schema: "public",
                table: "foundation_decimal_word_order_versions",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Each connector column comes back required, with the default given here applied to
            // all existing rows.
            migrationBuilder.AddColumn<string>(
                name: "EdgeKey",
                schema: "public",
                table: "foundation_decimal_word_connectors",
                type: "text",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "FromAssignmentRole",
                schema: "public",
                table: "foundation_decimal_word_connectors",
                type: "text",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<bool>(
                name: "ReverseDeclarationAllowed",
                schema: "public",
                table: "foundation_decimal_word_connectors",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "ToAssignmentRole",
                schema: "public",
                table: "foundation_decimal_word_connectors",
                type: "text",
                nullable: false,
                defaultValue: "");

            // This and the following creates rebuild all fifteen indexes that Up dropped, under
            // their original names and over the old column names.
            migrationBuilder.CreateIndex(
                name: "IX_foundation_audit_entries_TenantId",
                schema: "public",
                table: "foundation_audit_entries",
                column: "TenantId");

            // Unique again over (TenantId, UserId), matching the index Up dropped.
            migrationBuilder.CreateIndex(
                name: "IX_foundation_user_registrations_TenantId_UserId",
                schema: "public",
                table: "foundation_user_registrations",
                columns: new[] { "TenantId", "UserId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_foundation_tenant_settings_TenantId",
                schema: "public",
                table: "foundation_tenant_settings",
                column: "TenantId");

            migrationBuilder.CreateIndex(
                name: "IX_foundation_tenant_registration_tasks_TenantId",
                schema: "public",
                table: "foundation_tenant_registration_tasks",
                column: "TenantId");

            migrationBuilder.CreateIndex(
                name: "IX_foundation_tenant_registration_requests_TenantId",
                schema: "public",
                table: "foundation_tenant_registration_requests",
                column: "TenantId");

            // Recreates the index on TenantId1 that Up replaced with the DirectSubscriberId one.
            migrationBuilder.CreateIndex(
                name: "IX_foundation_tenant_registration_requests_TenantId1",
                schema: "public",
                table: "foundation_tenant_registration_requests",
                column: "TenantId1");

            migrationBuilder.CreateIndex(
                name: "IX_foundation_tenant_registration_intents_TenantId",
                schema: "public",
                table: "foundation_tenant_registration_intents",
                column: "TenantId");

            migrationBuilder.CreateIndex(
                name: "IX_foundation_tenant_members_TenantId_MembershipType",
                schema: "public",
                table: "foundation_tenant_members",
                columns: new[] { "TenantId", "MembershipType" });

            // Same filter and uniqueness as the index Up created over SubscriberId, so the
            // one-active-mandatory-row rule holds under either column name.
            migrationBuilder.CreateIndex(
                name: "IX_foundation_tenant_location_requirements_TenantId",
                schema: "public",
                table: "foundation_tenant_location_requirements",
                column: "TenantId",
                unique: true,
                filter: "\"OperationalLocationMandatory\" AND NOT \"Withdrawn\"");

            migrationBuilder.CreateIndex(
                name: "IX_foundation_tenant_invitation_tokens_TenantId_InvitationIdent~",
                schema: "public",
                table: "foundation_tenant_invitation_tokens",
                column: "InvitationIdentifier");

            // Unique per tenant over (TenantId, TokenHash), as before Up.
            migrationBuilder.CreateIndex(
                name: "IX_foundation_tenant_invitation_tokens_TenantId_TokenHash",
                schema: "public",
                table: "foundation_tenant_invitation_tokens",
                columns: new[] { "TenantId", "TokenHash" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_foundation_tenant_commercial_records_TenantId_RecordType",
                schema: "public",
                table: "foundation_tenant_commercial_records",
                columns: new[] { "TenantId", "RecordType" });

            // Unique per tenant and BusinessCategoryKey, as before Up.
            migrationBuilder.CreateIndex(
                name: "IX_foundation_tenant_business_categories_TenantId_BusinessCateg~",
                schema: "public",
                table: "foundation_tenant_business_categories",
                columns: new[] { "TenantId", "BusinessCategoryKey" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_foundation_feature_toggles_TenantId",
                schema: "public",
                table: "foundation_feature_toggles",
                column: "TenantId");

            migrationBuilder.CreateIndex(
                name: "IX_foundation_decimal_word_order_versions_TenantId",
                schema: "public",
                table: "foundation_decimal_word_order_versions",
                column: "TenantId");

            // The keys are added back under their original names on the TenantId columns, with no
            // onDelete setting.
            migrationBuilder.AddForeignKey(
                name: "FK_foundation_audit_entries_foundation_tenants_TenantId",
                schema: "public",
                table: "foundation_audit_entries",
                column: "TenantId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_foundation_decimal_word_order_versions_foundation_tenants_Te~",
                schema: "public",
                table: "foundation_decimal_word_order_versions",
                column: "TenantId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_foundation_feature_toggles_foundation_tenants_TenantId",
                schema: "public",
                table: "foundation_feature_toggles",
                column: "TenantId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_foundation_tenant_business_categories_foundation_tenants_Ten~",
                schema: "public",
                table: "foundation_tenant_business_categories",
                column: "TenantId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_foundation_tenant_commercial_records_foundation_tenants_Tena~",
                schema: "public",
                table: "foundation_tenant_commercial_records",
                column: "TenantId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            // No onDelete is given here, so this key uses NoAction, unlike the cascading version
            // Up creates.
            migrationBuilder.AddForeignKey(
                name: "FK_foundation_tenant_invitation_tokens_foundation_tenant_invitat~",
                schema: "public",
                table: "foundation_tenant_invitation_tokens",
                column: "InvitationIdentifier",
                principalSchema: "public",
                principalTable: "foundation_tenant_invitations",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_foundation_tenant_invitation_tokens_foundation_tenants_Tenan~",
                schema: "public",
                table: "foundation_tenant_invitation_tokens",
                column: "TenantId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_foundation_tenant_location_requirements_foundation_tenants_T~",
                schema: "public",
                table: "foundation_tenant_location_requirements",
                column: "TenantId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_foundation_tenant_members_foundation_tenants_TenantId",
                schema: "public",
                table: "foundation_tenant_members",
                column: "TenantId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_foundation_tenant_registration_intents_foundation_tenants_Te~",
                schema: "public",
                table: "foundation_tenant_registration_intents",
                column: "TenantId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            // The T~ name goes back on TenantId. This reverses the swap in Up, where the same name
            // sat on DirectSubscriberId.
            migrationBuilder.AddForeignKey(
                name: "FK_foundation_tenant_registration_requests_foundation_tenants_T~",
                schema: "public",
                table: "foundation_tenant_registration_requests",
                column: "TenantId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            // The T~1 name goes back on TenantId1, matching the name that Up dropped at its start.
            migrationBuilder.AddForeignKey(
                name: "FK_foundation_tenant_registration_requests_foundation_tenants_T~1",
                schema: "public",
                table: "foundation_tenant_registration_requests",
                column: "TenantId1",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_foundation_tenant_registration_tasks_foundation_tenants_Tena~",
                schema: "public",
                table: "foundation_tenant_registration_tasks",
                column: "TenantId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_foundation_tenant_settings_foundation_tenants_TenantId",
                schema: "public",
                table: "foundation_tenant_settings",
                column: "TenantId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");

            // This is the last step of Down. Up and Down each add back fifteen keys, but under
            // different names, so migrations applied after this one must use the names of the
            // state they start from.
            migrationBuilder.AddForeignKey(
                name: "FK_foundation_user_registrations_foundation_tenants_TenantId",
                schema: "public",
                table: "foundation_user_registrations",
                column: "TenantId",
                principalSchema: "public",
                principalTable: "foundation_tenants",
                principalColumn: "Id");
        }
    }
}
