/*
 * Defines the PostgreSQL schema for a product master. It covers a category table with an
 * ancestor–descendant closure table, and a company → brand → sub-brand → product → item report →
 * manufacturing fact chain. It also covers import batches with their per-row issues, and an audit
 * log. Up creates the eleven tables so that each foreign key's principal table already exists,
 * then adds all indexes. Down drops dependents before the tables they reference. Every table
 * carries the same created, updated and deleted columns, an is_deleted flag and PostgreSQL's xmin,
 * whose value changes on each row update. All foreign keys are Restrict except the import-issue
 * link, which cascades, so hard deletes elsewhere must run child-first.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(FoundationDbContext))]
    [Migration("20260907080851_ProductMasterFoundation")]
    public partial class ProductMasterFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The category table is created first because both foreign keys of the closure table
            // point at it. parent_id is nullable, so a null marks a top-level category, and this
            // migration declares no foreign key on it, so the database does not check that the
            // parent exists. sort_order defaults to 100 and is_active to true when an insert omits
            // them. created_at and updated_at default to now(), which PostgreSQL evaluates once
            // per transaction, so rows inserted in one transaction share one timestamp. The
            // default applies only on insert; the database does not refresh updated_at on update.
            migrationBuilder.CreateTable(
                name: "product_categories",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    parent_id = table.Column<int>(type: "integer", nullable: true),
                    name = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    slug = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    sort_order = table.Column<int>(type: "integer", nullable: false, defaultValue: 100),
                    is_active = table.Column<bool>(type: "boolean", nullable: false, defaultValue: true),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()", comment: "The UTC timestamp representing when the record was created in the system."),
                    created_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that created the record."),
                    updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()", comment: "The UTC timestamp representing when the record was last updated."),
                    updated_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that last updated the record."),
                    is_deleted = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false, comment: "Logical deletion flag that hides records from standard queries."),
                    deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "The UTC timestamp representing when the record was deactivated or deleted."),
                    deleted_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that deactivated or deleted the record."),
                    xmin = table.Column<uint>(type: "xid", nullable: false)
                },
                constraints: table =>
                {
                    // id is an identity column generated BY DEFAULT, so an insert may still supply
                    // an explicit id. Such inserts do not advance the identity sequence, so a
                    // later generated id can equal an explicitly inserted one and fail this
                    // primary key.
                    table.PrimaryKey("pk_product_categories", x => x.id);
                },
                comment: "Represents a hierarchical product category used to organize companies, brands, products, approvals, and disclosure workflows.");

            // Audit rows refer to their subject by entity_type and entity_natural_key text rather
            // than by a foreign key, so nothing in this schema ties an entry to a live row.
            // previous_values and new_values are jsonb, so PostgreSQL parses them on insert and
            // rejects text that is not valid JSON. Both are nullable, so either side may be
            // absent. fact_id is a nullable uuid with no foreign key declared here, while
            // full_state_hash is required on every row.
            migrationBuilder.CreateTable(
                name: "product_master_audit_log",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    entity_type = table.Column<string>(type: "text", nullable: false),
                    entity_natural_key = table.Column<string>(type: "text", nullable: false),
                    action = table.Column<string>(type: "text", nullable: false),
                    source = table.Column<string>(type: "text", nullable: false),
                    previous_values = table.Column<string>(type: "jsonb", nullable: true, comment: "The PostgreSQL jsonb column that stores masked previous values for dynamic or operational fields."),
                    new_values = table.Column<string>(type: "jsonb", nullable: true, comment: "The PostgreSQL jsonb column that stores masked new values for dynamic or operational fields."),
                    masked_include_sensitive = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false),
                    fact_id = table.Column<Guid>(type: "uuid", nullable: true),
                    full_state_hash = table.Column<string>(type: "text", nullable: false),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()", comment: "The UTC timestamp representing when the record was created in the system."),
                    created_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that created the record."),
                    updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()", comment: "The UTC timestamp representing when the record was last updated."),
                    updated_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that last updated the record."),
                    is_deleted = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false, comment: "Logical deletion flag that hides records from standard queries."),
                    deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "The UTC timestamp representing when the record was deactivated or deleted."),
                    deleted_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that deactivated or deleted the record."),
                    xmin = table.Column<uint>(type: "xid", nullable: false)
                },
                constraints: table =>
                {
                    // No other table references the audit log, which is why Down can drop it first
                    // without tripping a foreign key.
                    table.PrimaryKey("pk_product_master_audit_log", x => x.id);
                },
                comment: "Append-only PostgreSQL table that records immutable product-master changes using jsonb payloads and masked audit-visible views.");

            // Import batches are keyed by a uuid that has no generation annotation or default, so
            // every insert must supply the id itself. row_count and payload_hash are required, and
            // no unique index is built on payload_hash, so storing the same payload twice yields
            // two batch rows. This table must exist before product_master_import_issues, whose
            // foreign key points here.
            migrationBuilder.CreateTable(
                name: "product_master_imports",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    source_sheet = table.Column<string>(type: "text", nullable: false, comment: "PostgreSQL text column."),
                    source_version = table.Column<string>(type: "text", nullable: false, comment: "PostgreSQL text column."),
                    imported_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "PostgreSQL timestamp with time zone column representing a UTC business moment."),
                    row_count = table.Column<int>(type: "integer", nullable: false),
                    payload_hash = table.Column<string>(type: "text", nullable: false, comment: "PostgreSQL text column."),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()", comment: "The UTC timestamp representing when the record was created in the system."),
                    created_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that created the record."),
                    updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()", comment: "The UTC timestamp representing when the record was last updated."),
                    updated_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that last updated the record."),
                    is_deleted = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false, comment: "Logical deletion flag that hides records from standard queries."),
                    deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "The UTC timestamp representing when the record was deactivated or deleted."),
                    deleted_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that deactivated or deleted the record."),
                    xmin = table.Column<uint>(type: "xid", nullable: false)
                },
                constraints: table =>
                {
                    // Only id is keyed; source_sheet and source_version are unconstrained text, so
                    // repeated sheet and version pairs are accepted.
                    table.PrimaryKey("pk_product_master_imports", x => x.id);
                });

            // Closure rows list, for each category, each of its ancestors with the distance
            // between them. For a chain 1 → 2 → 3 the rows are (1,1,0), (2,2,0), (3,3,0), (1,2,1),
            // (2,3,1) and (1,3,2), the last number being depth. This migration creates no trigger
            // linking these rows to product_categories.parent_id, so code that changes parent
            // links must write the matching closure rows in the same step. Moving a subtree means
            // deleting and re-inserting its paths.
            migrationBuilder.CreateTable(
                name: "product_category_closure",
                columns: table => new
                {
                    ancestor_id = table.Column<int>(type: "integer", nullable: false),
                    descendant_id = table.Column<int>(type: "integer", nullable: false),
                    depth = table.Column<int>(type: "integer", nullable: false),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()", comment: "The UTC timestamp representing when the record was created in the system."),
                    created_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that created the record."),
                    updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()", comment: "The UTC timestamp representing when the record was last updated."),
                    updated_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that last updated the record."),
                    is_deleted = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false, comment: "Logical deletion flag that hides records from standard queries."),
                    deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "The UTC timestamp representing when the record was deactivated or deleted."),
                    deleted_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that deactivated or deleted the record."),
                    xmin = table.Column<uint>(type: "xid", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows each ancestor–descendant pair once, so inserting
                    // the same path twice fails. Its leading ancestor_id column also serves
                    // descendant lookups; ancestor_id = 1 returns categories 1, 2 and 3 in the
                    // example above.
                    table.PrimaryKey("pk_product_category_closure", x => new { x.ancestor_id, x.descendant_id });
                    // Restrict means a category cannot be hard-deleted while any closure row names
                    // it as ancestor, including its own depth-0 row, so those rows must be removed
                    // first.
                    table.ForeignKey(
                        name: "fk_product_category_closure_categories_ancestor_id",
                        column: x => x.ancestor_id,
                        principalTable: "product_categories",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // The same Restrict rule holds on the descendant side, so even a leaf category
                    // needs its ancestor paths removed before a hard delete. Setting is_deleted
                    // instead leaves all rows and keys in place and avoids this.
                    table.ForeignKey(
                        name: "fk_product_category_closure_categories_descendant_id",
                        column: x => x.descendant_id,
                        principalTable: "product_categories",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                },
                comment: "Stores the ancestor-descendant transitive closure for the product category hierarchy, including the self-edge where depth equals 0.");

            // Companies head the brand chain and are created before product_brands for its foreign
            // key. Unlike the tables above, created_at and updated_at have no database default
            // here, so the insert must supply them. The phone columns are varchar(20), and a
            // 21-character value is rejected with an error rather than cut.
            // request_registration_fee_krw is numeric(15,2), holding up to 9,999,999,999,999.99
            // with the fraction rounded to two places, so 1200.005 is stored as 1200.01.
            // category_id and owner_organization_id carry no foreign key in this migration.
            migrationBuilder.CreateTable(
                name: "product_companies",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    natural_key = table.Column<string>(type: "text", nullable: false),
                    name = table.Column<string>(type: "text", nullable: false),
                    registration_number = table.Column<string>(type: "text", nullable: false),
                    representative = table.Column<string>(type: "text", nullable: false, comment: "PostgreSQL text column."),
                    registered_address = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    headquarters_country_code = table.Column<string>(type: "text", nullable: false),
                    headquarters_region = table.Column<string>(type: "text", nullable: false),
                    category_id = table.Column<int>(type: "integer", nullable: true),
                    is_foreign = table.Column<bool>(type: "boolean", nullable: false),
                    owner_organization_id = table.Column<long>(type: "bigint", nullable: true, comment: "PostgreSQL bigint identifier column."),
                    owner_group_key = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    request_registration_fee_krw = table.Column<decimal>(type: "numeric(15,2)", nullable: true, comment: "PostgreSQL numeric column with 15 total digits and 2 decimal digits."),
                    request_currency = table.Column<string>(type: "text", nullable: false),
                    sales_channel_code = table.Column<string>(type: "text", nullable: false),
                    service_start_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "PostgreSQL timestamp with time zone column representing a UTC business moment."),
                    service_end_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "PostgreSQL timestamp with time zone column representing a UTC business moment."),
                    payment_latency_sla_minutes = table.Column<int>(type: "integer", nullable: true),
                    settlement_cycle = table.Column<string>(type: "text", nullable: false),
                    registration_owner_name = table.Column<string>(type: "text", nullable: false),
                    registration_owner_phone = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    registration_owner_email = table.Column<string>(type: "text", nullable: false),
                    fulfillment_owner_name = table.Column<string>(type: "text", nullable: false),
                    fulfillment_owner_phone = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    fulfillment_owner_email = table.Column<string>(type: "text", nullable: false),
                    notes = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    status = table.Column<short>(type: "smallint", nullable: false),
                    activated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "PostgreSQL timestamp with time zone column representing a UTC business moment."),
                    terminated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "PostgreSQL timestamp with time zone column representing a UTC business moment."),
                    version_number = table.Column<int>(type: "integer", nullable: false),
                    source = table.Column<short>(type: "smallint", nullable: false),
                    source_ref = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "The UTC timestamp representing when the record was created in the system."),
                    created_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that created the record."),
                    updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "The UTC timestamp representing when the record was last updated."),
                    updated_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that last updated the record."),
                    is_deleted = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false, comment: "Logical deletion flag that hides records from standard queries."),
                    deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "The UTC timestamp representing when the record was deactivated or deleted."),
                    deleted_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that deactivated or deleted the record."),
                    xmin = table.Column<uint>(type: "xid", nullable: false)
                },
                constraints: table =>
                {
                    // The key is a bigint identity column. status and source are smallint codes
                    // with no check constraint here, so any value from -32768 to 32767 is
                    // accepted. Unlike brands, sub-brands and products, the company natural_key
                    // gets no unique index in this migration.
                    table.PrimaryKey("pk_product_companies", x => x.id);
                },
                comment: "Represents a normalized product-manufacturing company master record with registration, ownership, jurisdiction, request-fee, and service metadata.");

            // Each issue names an import batch and a row_number within it. code, message_ko and
            // severity are required, while field_name and raw_value may be null. The table is
            // placed after product_master_imports because its foreign key needs that table.
            migrationBuilder.CreateTable(
                name: "product_master_import_issues",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    import_id = table.Column<Guid>(type: "uuid", nullable: false),
                    row_number = table.Column<int>(type: "integer", nullable: false),
                    severity = table.Column<short>(type: "smallint", nullable: false),
                    code = table.Column<string>(type: "text", nullable: false),
                    message_ko = table.Column<string>(type: "text", nullable: false),
                    field_name = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    raw_value = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()", comment: "The UTC timestamp representing when the record was created in the system."),
                    created_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that created the record."),
                    updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()", comment: "The UTC timestamp representing when the record was last updated."),
                    updated_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that last updated the record."),
                    is_deleted = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false, comment: "Logical deletion flag that hides records from standard queries."),
                    deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "The UTC timestamp representing when the record was deactivated or deleted."),
                    deleted_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that deactivated or deleted the record."),
                    xmin = table.Column<uint>(type: "xid", nullable: false)
                },
                constraints: table =>
                {
                    // Issues have their own identity key, so several issues may share the same
                    // import and row_number.
                    table.PrimaryKey("pk_product_master_import_issues", x => x.id);
                    // Cascade is the only non-Restrict delete action in this migration. Deleting
                    // an import row makes PostgreSQL delete all its issue rows in the same
                    // statement, while a soft delete through is_deleted leaves them untouched.
                    table.ForeignKey(
                        name: "fk_product_master_import_issues_product_master_imports_import_id",
                        column: x => x.import_id,
                        principalTable: "product_master_imports",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each brand belongs to exactly one company through the required company_id.
            // sales_region and origin_country_code are optional text with no length or format
            // limit, so the database does not validate their codes. service_start_at is required
            // and service_end_at optional, and no check constraint orders the two. As with
            // companies, created_at and updated_at have no database default.
            migrationBuilder.CreateTable(
                name: "product_brands",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    natural_key = table.Column<string>(type: "text", nullable: false),
                    company_id = table.Column<long>(type: "bigint", nullable: false),
                    name = table.Column<string>(type: "text", nullable: false),
                    description = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    sales_region = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    origin_country_code = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    service_start_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "PostgreSQL timestamp with time zone column representing a UTC business moment."),
                    service_end_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "PostgreSQL timestamp with time zone column representing a UTC business moment."),
                    notes = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    status = table.Column<short>(type: "smallint", nullable: false),
                    retired_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "PostgreSQL timestamp with time zone column representing a UTC business moment."),
                    version_number = table.Column<int>(type: "integer", nullable: false),
                    source = table.Column<short>(type: "smallint", nullable: false),
                    source_ref = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "The UTC timestamp representing when the record was created in the system."),
                    created_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that created the record."),
                    updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "The UTC timestamp representing when the record was last updated."),
                    updated_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that last updated the record."),
                    is_deleted = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false, comment: "Logical deletion flag that hides records from standard queries."),
                    deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "The UTC timestamp representing when the record was deactivated or deleted."),
                    deleted_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that deactivated or deleted the record."),
                    xmin = table.Column<uint>(type: "xid", nullable: false)
                },
                constraints: table =>
                {
                    // Brands are keyed internally by the bigint identity id. Their natural_key is
                    // unique only within one company, through the index created later in Up.
                    table.PrimaryKey("pk_product_brands", x => x.id);
                    // Restrict stops a company from being hard-deleted while any brand row,
                    // soft-deleted or not, still references it.
                    table.ForeignKey(
                        name: "fk_product_brands_companies_company_id",
                        column: x => x.company_id,
                        principalTable: "product_companies",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                },
                comment: "Represents a product-manufacturing company brand within the normalized Jallavan product master.");

            // Sub-brands hang under one brand through a required brand_id, and products may point
            // at one optionally. The table repeats the brand lifecycle columns (status,
            // retired_at, version_number, source, source_ref) but has no service window of its
            // own. It must exist before products because of fk_products_sub_brands_sub_brand_id.
            migrationBuilder.CreateTable(
                name: "product_sub_brands",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    natural_key = table.Column<string>(type: "text", nullable: false),
                    brand_id = table.Column<long>(type: "bigint", nullable: false),
                    name = table.Column<string>(type: "text", nullable: false),
                    description = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    distribution_country_code = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    notes = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    status = table.Column<short>(type: "smallint", nullable: false),
                    retired_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "PostgreSQL timestamp with time zone column representing a UTC business moment."),
                    version_number = table.Column<int>(type: "integer", nullable: false),
                    source = table.Column<short>(type: "smallint", nullable: false),
                    source_ref = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "The UTC timestamp representing when the record was created in the system."),
                    created_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that created the record."),
                    updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "The UTC timestamp representing when the record was last updated."),
                    updated_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that last updated the record."),
                    is_deleted = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false, comment: "Logical deletion flag that hides records from standard queries."),
                    deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "The UTC timestamp representing when the record was deactivated or deleted."),
                    deleted_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that deactivated or deleted the record."),
                    xmin = table.Column<uint>(type: "xid", nullable: false)
                },
                constraints: table =>
                {
                    // As with brands, natural_key is scoped to the parent: the later unique index
                    // covers (brand_id, natural_key), so two different brands may each own a
                    // sub-brand with the same key.
                    table.PrimaryKey("pk_product_sub_brands", x => x.id);
                    // Restrict keeps a brand from being hard-deleted while sub-brands reference
                    // it. Together with the products foreign key, this means a brand's products
                    // and sub-brands must be removed before the brand.
                    table.ForeignKey(
                        name: "fk_product_sub_brands_brands_brand_id",
                        column: x => x.brand_id,
                        principalTable: "product_brands",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                },
                comment: "Represents a sub-brand within a product-manufacturing brand, including its business attributes and lifecycle metadata.");

            // Products reference a required brand and an optional sub-brand, so this table comes
            // after both. alcohol_abv is numeric(5,3) and holds at most 99.999: 13.5 is stored as
            // 13.500, 12.3456 rounds to 12.346, and 100 is rejected as a numeric field overflow.
            // caloric_value is numeric(15,2). alcohol_type and status are smallint codes.
            // category_id has no foreign key in this migration.
            migrationBuilder.CreateTable(
                name: "products",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    natural_key = table.Column<string>(type: "text", nullable: false),
                    brand_id = table.Column<long>(type: "bigint", nullable: false),
                    sub_brand_id = table.Column<long>(type: "bigint", nullable: true, comment: "PostgreSQL bigint identifier column."),
                    sku = table.Column<string>(type: "text", nullable: false),
                    name_ko = table.Column<string>(type: "text", nullable: false),
                    category_id = table.Column<int>(type: "integer", nullable: true),
                    alcohol_type = table.Column<short>(type: "smallint", nullable: true),
                    alcohol_abv = table.Column<decimal>(type: "numeric(5,3)", nullable: true, comment: "PostgreSQL numeric column with 5 total digits and 3 decimal digits."),
                    alcohol_kind = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    origin_country_code = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    origin_region = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    caloric_value = table.Column<decimal>(type: "numeric(15,2)", nullable: true, comment: "PostgreSQL numeric column with 15 total digits and 2 decimal digits."),
                    service_start_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "PostgreSQL timestamp with time zone column representing a UTC business moment."),
                    service_end_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "PostgreSQL timestamp with time zone column representing a UTC business moment."),
                    notes = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    status = table.Column<short>(type: "smallint", nullable: false),
                    discontinued_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "PostgreSQL timestamp with time zone column representing a UTC business moment."),
                    version_number = table.Column<int>(type: "integer", nullable: false),
                    source = table.Column<short>(type: "smallint", nullable: false),
                    source_ref = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "The UTC timestamp representing when the record was created in the system."),
                    created_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that created the record."),
                    updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "The UTC timestamp representing when the record was last updated."),
                    updated_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that last updated the record."),
                    is_deleted = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false, comment: "Logical deletion flag that hides records from standard queries."),
                    deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "The UTC timestamp representing when the record was deactivated or deleted."),
                    deleted_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that deactivated or deleted the record."),
                    xmin = table.Column<uint>(type: "xid", nullable: false)
                },
                constraints: table =>
                {
                    // sku and name_ko are required but not indexed as unique; the database-level
                    // unique business key is the brand-scoped natural_key index created later.
                    table.PrimaryKey("pk_products", x => x.id);
                    // brand_id is required and restricted, so every product needs an existing
                    // brand, and that brand cannot be hard-deleted while the product exists.
                    table.ForeignKey(
                        name: "fk_products_brands_brand_id",
                        column: x => x.brand_id,
                        principalTable: "product_brands",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // sub_brand_id is nullable, and a null skips the foreign-key check, so a
                    // product may have no sub-brand. A non-null value must name an existing
                    // sub-brand row.
                    table.ForeignKey(
                        name: "fk_products_sub_brands_sub_brand_id",
                        column: x => x.sub_brand_id,
                        principalTable: "product_sub_brands",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                },
                comment: "Represents the canonical customer-facing product SKU master with category, alcohol, origin, serving, and lifecycle metadata.");

            // Reports attach to a product and carry submission and physical item data. report_year
            // and report_sequence are separate integers with no constraint tying them to
            // report_number. internal_reference_id is varchar(100), so a 101-character value
            // fails. abv_grade matches the numeric(5,3) range of products.alcohol_abv, and
            // container_size_ml is numeric(15,2). submitted_at and accepted_at are nullable, so a
            // row may be stored with neither set. item_version is this table's own required
            // integer, separate from the version_number columns elsewhere.
            migrationBuilder.CreateTable(
                name: "product_item_reports",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    internal_reference_id = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false, comment: "PostgreSQL varchar(100) column."),
                    product_id = table.Column<long>(type: "bigint", nullable: false),
                    report_number = table.Column<string>(type: "text", nullable: false),
                    report_year = table.Column<int>(type: "integer", nullable: false),
                    report_sequence = table.Column<int>(type: "integer", nullable: false),
                    report_type = table.Column<short>(type: "smallint", nullable: false),
                    prior_report_number = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    submitted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "PostgreSQL timestamp with time zone column representing a UTC business moment."),
                    accepted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "PostgreSQL timestamp with time zone column representing a UTC business moment."),
                    country_code = table.Column<string>(type: "text", nullable: false),
                    abv_grade = table.Column<decimal>(type: "numeric(5,3)", nullable: true, comment: "PostgreSQL numeric column with 5 total digits and 3 decimal digits."),
                    container_code = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    container_size_ml = table.Column<decimal>(type: "numeric(15,2)", nullable: true, comment: "PostgreSQL numeric column with 15 total digits and 2 decimal digits."),
                    item_version = table.Column<int>(type: "integer", nullable: false),
                    service_start_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "PostgreSQL timestamp with time zone column representing a UTC business moment."),
                    service_end_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "PostgreSQL timestamp with time zone column representing a UTC business moment."),
                    notes = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    status = table.Column<short>(type: "smallint", nullable: false),
                    source = table.Column<short>(type: "smallint", nullable: false),
                    source_ref = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "The UTC timestamp representing when the record was created in the system."),
                    created_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that created the record."),
                    updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "The UTC timestamp representing when the record was last updated."),
                    updated_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that last updated the record."),
                    is_deleted = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false, comment: "Logical deletion flag that hides records from standard queries."),
                    deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "The UTC timestamp representing when the record was deactivated or deleted."),
                    deleted_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that deactivated or deleted the record."),
                    xmin = table.Column<uint>(type: "xid", nullable: false)
                },
                constraints: table =>
                {
                    // product_manufacturing_facts references this bigint identity id.
                    // report_number and internal_reference_id are each made unique by later
                    // indexes.
                    table.PrimaryKey("pk_product_item_reports", x => x.id);
                    // Restrict blocks hard-deleting a product while reports reference it; a
                    // product may have many reports, but none can be left without its product.
                    table.ForeignKey(
                        name: "fk_product_item_reports_products_product_id",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                },
                comment: "Represents official-product versions keyed by report number, including submission lifecycle, physical item attributes, and source tracking.");

            // Facts hold the descriptive detail for one report, and most columns are nullable free
            // text. certification_valid_until is text, so the database does not check it as a
            // date. The uuid id has no generation annotation or default, so inserts must supply
            // it. Unlike the company-to-report tables, created_at and updated_at default to now()
            // here. The table is created last because its foreign key needs product_item_reports.
            migrationBuilder.CreateTable(
                name: "product_manufacturing_facts",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    report_id = table.Column<long>(type: "bigint", nullable: false),
                    country_code = table.Column<string>(type: "text", nullable: false),
                    source_region = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    manufacturer_name_raw = table.Column<string>(type: "text", nullable: false),
                    grape_variety_raw = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    expiration_condition = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    cooling_condition = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    container_type = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    container_size_ml = table.Column<decimal>(type: "numeric(15,2)", nullable: true, comment: "PostgreSQL numeric column with 15 total digits and 2 decimal digits."),
                    container_color = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    certification_issuer = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    certification_valid_until = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    serving_method_code = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    serving_method_note = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    glass_type = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    device_type = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    serving_temperature = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    paired_dish_ko = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    estimated_price_per_bottle_rule = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    production_country_code = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    aroma_palate_desc_ko = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    food_pairing_desc_ko = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    service_pairing_desc_ko = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    general_pairing_desc_ko = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    ingredient_text_ko = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    allergen_text_ko = table.Column<string>(type: "text", nullable: true, comment: "PostgreSQL text column."),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()", comment: "The UTC timestamp representing when the record was created in the system."),
                    created_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that created the record."),
                    updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()", comment: "The UTC timestamp representing when the record was last updated."),
                    updated_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that last updated the record."),
                    is_deleted = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false, comment: "Logical deletion flag that hides records from standard queries."),
                    deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "The UTC timestamp representing when the record was deactivated or deleted."),
                    deleted_by = table.Column<long>(type: "bigint", nullable: true, comment: "The identifier of the user or service account that deactivated or deleted the record."),
                    xmin = table.Column<uint>(type: "xid", nullable: false)
                },
                constraints: table =>
                {
                    // The key is the uuid; the one-fact-per-report rule comes from the unique
                    // index on report_id at the end of Up.
                    table.PrimaryKey("pk_product_manufacturing_facts", x => x.id);
                    // Restrict stops a report from being hard-deleted while its fact row exists,
                    // so the fact must be deleted first.
                    table.ForeignKey(
                        name: "fk_product_manufacturing_facts_product_item_reports_report_id",
                        column: x => x.report_id,
                        principalTable: "product_item_reports",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                },
                comment: "Stores the 1:1 operational product fact for each report, including manufacturing, serving, certification, pairing, price-rule, ingredient, and allergen details.");

            // Composite index with headquarters_country_code first. It serves filters on country
            // alone or on country plus category, but category_id alone cannot use it as a
            // leading-column lookup.
            migrationBuilder.CreateIndex(
                name: "ix_product_companies_headquarters_country_code_category_id",
                table: "product_companies",
                columns: new[] { "headquarters_country_code", "category_id" });

            // Plain index for looking companies up by owner_organization_id; rows with a null
            // owner are indexed as well.
            migrationBuilder.CreateIndex(
                name: "ix_product_companies_owner_organization_id",
                table: "product_companies",
                column: "owner_organization_id");

            // No two company rows may share a registration_number. The column is non-nullable, so
            // the IS NOT NULL filter matches every row. Soft-deleted companies keep their numbers,
            // so inserting a company with a deleted company's number still fails.
            migrationBuilder.CreateIndex(
                name: "ix_product_companies_registration_number_unique",
                table: "product_companies",
                column: "registration_number",
                unique: true,
                filter: "registration_number IS NOT NULL");

            // Non-unique and led by import_id, so one import's issues can be read in row order
            // from the index, and several issues per (import, row) stay allowed. PostgreSQL does
            // not index foreign-key columns on its own, so this index also speeds the cascade
            // delete from product_master_imports.
            migrationBuilder.CreateIndex(
                name: "ix_product_master_imports_import_id_row_number",
                table: "product_master_import_issues",
                columns: new[] { "import_id", "row_number" });

            // Supports time-range scans across the whole audit log, such as all entries created
            // after a given moment.
            migrationBuilder.CreateIndex(
                name: "ix_product_master_audit_log_created_at",
                table: "product_master_audit_log",
                column: "created_at");

            // Serves one entity's history: equality on entity_type and entity_natural_key, then
            // created_at order. A time-sorted history query for one entity therefore needs no
            // separate sort.
            migrationBuilder.CreateIndex(
                name: "ix_product_master_audit_log_entity_type_entity_natural_key_created_at",
                table: "product_master_audit_log",
                columns: new[] { "entity_type", "entity_natural_key", "created_at" });

            // Index on parent_id for listing the direct children of a category; top-level rows
            // with a null parent_id are indexed too.
            migrationBuilder.CreateIndex(
                name: "ix_product_categories_parent_id",
                table: "product_categories",
                column: "parent_id");

            // Non-unique, so the database accepts two categories with the same slug; this
            // migration enforces no slug uniqueness.
            migrationBuilder.CreateIndex(
                name: "ix_product_categories_slug",
                table: "product_categories",
                column: "slug");

            // Makes natural_key unique per company, not globally: companies 1 and 2 may each own a
            // brand with the same key, but one company cannot own two. natural_key is
            // non-nullable, so the filter admits every row, soft-deleted ones included.
            migrationBuilder.CreateIndex(
                name: "ix_product_brands_company_id_natural_key_unique",
                table: "product_brands",
                columns: new[] { "company_id", "natural_key" },
                unique: true,
                filter: "natural_key IS NOT NULL");

            // Supports listing a company's brands by status. Identifiers are quoted as written, so
            // the upper-case prefix of this name is kept, and raw SQL that names the index must
            // quote it exactly.
            migrationBuilder.CreateIndex(
                name: "IX_product_brands_company_id_status",
                table: "product_brands",
                columns: new[] { "company_id", "status" });

            // Applies the same per-parent uniqueness as brands: each (brand_id, natural_key) pair
            // may appear once, counting soft-deleted sub-brands.
            migrationBuilder.CreateIndex(
                name: "ix_product_sub_brands_brand_id_natural_key_unique",
                table: "product_sub_brands",
                columns: new[] { "brand_id", "natural_key" },
                unique: true,
                filter: "natural_key IS NOT NULL");

            // Supports listing a brand's sub-brands by status. Because it leads on brand_id, it
            // also serves the lookup PostgreSQL makes when a brand delete is checked against
            // Restrict.
            migrationBuilder.CreateIndex(
                name: "IX_product_sub_brands_brand_id_status",
                table: "product_sub_brands",
                columns: new[] { "brand_id", "status" });

            // Serves ancestor queries. With descendant_id first, the rows for category 3 in the 1
            // → 2 → 3 example are found directly, and ancestor_id and depth are carried in the
            // index alongside.
            migrationBuilder.CreateIndex(
                name: "ix_product_category_closure_descendant_id_ancestor_id_depth",
                table: "product_category_closure",
                columns: new[] { "descendant_id", "ancestor_id", "depth" });

            // Index on depth alone; depth = 0 selects every self-edge and depth = 1 every direct
            // parent-child pair.
            migrationBuilder.CreateIndex(
                name: "ix_product_category_closure_depth",
                table: "product_category_closure",
                column: "depth");

            // Leads on alcohol_type, so it serves a type filter combined with an ABV range, such
            // as one type with alcohol_abv between 5 and 13.5.
            migrationBuilder.CreateIndex(
                name: "ix_products_alcohol_type_alcohol_abv",
                table: "products",
                columns: new[] { "alcohol_type", "alcohol_abv" });

            // Makes natural_key unique per brand for products. As with brands, the filter admits
            // every row because the column is non-nullable.
            migrationBuilder.CreateIndex(
                name: "ix_products_brand_id_natural_key_unique",
                table: "products",
                columns: new[] { "brand_id", "natural_key" },
                unique: true,
                filter: "natural_key IS NOT NULL");

            // Supports listing a category's products by status, with category_id as the leading
            // column.
            migrationBuilder.CreateIndex(
                name: "ix_products_category_id_status",
                table: "products",
                columns: new[] { "category_id", "status" });

            // Index on the nullable sub_brand_id. It lets sub-brand product listings, and the
            // Restrict check on sub-brand deletes, avoid a full table scan.
            migrationBuilder.CreateIndex(
                name: "ix_products_sub_brand_id",
                table: "products",
                column: "sub_brand_id");

            // The column is non-nullable and capped at 100 characters, so every report row needs a
            // distinct internal reference, soft-deleted rows included.
            migrationBuilder.CreateIndex(
                name: "ix_product_item_reports_internal_reference_id_unique",
                table: "product_item_reports",
                column: "internal_reference_id",
                unique: true,
                filter: "internal_reference_id IS NOT NULL");

            // Non-unique, since a product can have many reports. It also backs the Restrict check
            // when a product delete is attempted.
            migrationBuilder.CreateIndex(
                name: "ix_product_item_reports_product_id",
                table: "product_item_reports",
                column: "product_id");

            // Report numbers are unique across all products and soft-deleted rows, so inserting a
            // second row with an existing report_number fails.
            migrationBuilder.CreateIndex(
                name: "ix_product_item_reports_report_number_unique",
                table: "product_item_reports",
                column: "report_number",
                unique: true,
                filter: "report_number IS NOT NULL");

            // Leads on report_type, then submitted_at, for queries that filter by type and then
            // range over or sort by submission time. Rows with a null submitted_at are still
            // indexed.
            migrationBuilder.CreateIndex(
                name: "ix_product_item_reports_report_type_submitted_at",
                table: "product_item_reports",
                columns: new[] { "report_type", "submitted_at" });

            // This unique index on report_id has no filter, so it allows at most one fact row per
            // report. A second insert for the same report fails even when the first row is
            // soft-deleted.
            migrationBuilder.CreateIndex(
                name: "ix_product_manufacturing_facts_report_id_unique",
                table: "product_manufacturing_facts",
                column: "report_id",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops each dependent table before the table its foreign keys point at. Dropping a
            // table also drops its indexes, so no DropIndex calls are needed. The audit log has no
            // foreign keys in either direction, so its place in the order is free. Running Down
            // discards every row in these tables.
            migrationBuilder.DropTable(
                name: "product_master_audit_log");

            // Issues go before product_master_imports, which is dropped later, because their
            // foreign key references it.
            migrationBuilder.DropTable(
                name: "product_master_import_issues");

            // The closure table goes before product_categories, since both of its foreign keys
            // reference categories.
            migrationBuilder.DropTable(
                name: "product_category_closure");

            // Facts reference product_item_reports, so they are dropped before the reports.
            migrationBuilder.DropTable(
                name: "product_manufacturing_facts");

            // Imports can be dropped now that their issue rows are gone.
            migrationBuilder.DropTable(
                name: "product_master_imports");

            // Reports go after their facts and before products, which they reference.
            migrationBuilder.DropTable(
                name: "product_item_reports");

            // Products reference both product_sub_brands and product_brands, so they must be
            // removed before either of those.
            migrationBuilder.DropTable(
                name: "products");

            // Categories come after the closure table. The category_id columns on products and
            // companies have no foreign key, so their order relative to this drop does not matter.
            migrationBuilder.DropTable(
                name: "product_categories");

            // Sub-brands go before brands because of their brand_id foreign key.
            migrationBuilder.DropTable(
                name: "product_sub_brands");

            // Brands go before companies because of their company_id foreign key.
            migrationBuilder.DropTable(
                name: "product_brands");

            // Companies are dropped last, as the root principal of the brand chain.
            migrationBuilder.DropTable(
                name: "product_companies");
        }
    }
}
