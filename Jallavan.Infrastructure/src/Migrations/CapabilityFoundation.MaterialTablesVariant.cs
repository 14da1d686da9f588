/*
 * Applies a PostgreSQL schema change through EF Core's migration builder. Up adds seven columns to
 * three existing tables, creates six new tables, and then adds five non-unique indexes, one each
 * on five of those tables. Every new table has a uuid primary key that the server fills in when an
 * insert leaves it out, and no foreign keys are declared between any tables. Down undoes Up by
 * dropping the six tables, whose indexes go with them, and then the seven columns, which discards
 * any data they held.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NpgsqlTypes;

namespace Jallavan.Infrastructure.Migrations
{
    /// <summary>
    /// Capability foundation: coverage flips, cooking charges, length contracts,
    /// provider-sync records, sales-channel scaffold.
    /// </summary>
    [DbContext(typeof(FoundationDbContext))]
    [Migration("20260908143641_CapabilityFoundation")]
    public partial class CapabilityFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder mb)
        {
            // ---------- new columns on existing tables ----------
            mb.AddColumn<bool>(name: "abaya_allowed", table: "clients", type: "boolean", nullable: false, defaultValue: false);

            // The arguments are positional: name, table, then store type. The column is nullable
            // and has no default, so existing rows get NULL.
            mb.AddColumn<decimal>( "min_width_m", "material_articles", "numeric(10,2)", nullable: true);
            // The column is non-nullable, so it needs a default to back-fill rows that already
            // exist; each one starts at 0. numeric(18,2) keeps two decimals, so 12.345 is stored
            // as 12.35.
            mb.AddColumn<decimal>(name: "price_per_m", table: "material_articles", type: "numeric(18,2)", nullable: false, defaultValue: 0m);
            // Nullable with no default, so existing rows read NULL, which is distinct from a stock
            // of 0.
            mb.AddColumn<decimal>(name: "stock_available_m", table: "material_articles", type: "numeric(18,2)", nullable: true);
            // Npgsql turns these annotations into a stored generated tsvector built with the
            // "simple" configuration from client_reference and description. That is why the column
            // can be non-nullable without a default. Both source columns must already exist on
            // material_articles when this runs.
            mb.AddColumn<NpgsqlTsVector>(name: "text_search" , "material_articles", "tsvector", nullable: false) .Annotation("Npgsql:TsVectorConfig", "simple") .Annotation("Npgsql:TsVectorProperties", new[] { "client_reference", "description" });
            // The default back-fills every existing row with version 1.
            mb.AddColumn<long>(name: "content_version", table: "material_articles", type: "bigint", nullable: false, defaultValue: 1L);
            // This column is spelled abayas_allowed, while the clients column is abaya_allowed.
            // Down drops each one by its own name.
            mb.AddColumn<bool>(name: "abayas_allowed", table: "material_products", type: "boolean", nullable: false, defaultValue: false);
            // ---------- new tables ----------
            mb.CreateTable(name: "cooking_charges", columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false, defaultValueSql: "gen_random_uuid()"),
                garment_type_id = table.Column<Guid>(type: "uuid", nullable: false),
                name = table.Column<string>("character varying(150)", nullable: false),
                charge = table.Column<decimal>("numeric(18,2)", nullable: false),
                valid_from = table.Column<DateOnly>("date", nullable: false),
                valid_to = table.Column<DateOnly>("date", nullable: true),
                is_active = table.Column<bool>("boolean", nullable: false, defaultValue: true),
                created_at = table.Column<DateTime>("timestamp with time zone", nullable: false),
                created_by = table.Column<Guid>("uuid", nullable: true),
                updated_at = table.Column<DateTime>("timestamp with time zone", nullable: false),
                updated_by = table.Column<Guid>("uuid", nullable: true)
            }, constraints: table => { table.PrimaryKey("PK_cooking_charges", x => x.id); });

            // Neither text column has a default, so each insert has to supply durr_category and
            // sam_ga_pattern. is_default is a plain flag, and no constraint limits how many rows
            // carry it.
            mb.CreateTable(name: "durr_hunger_variant_templates", columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false, defaultValueSql: "gen_random_uuid()"),
                garment_type_id = table.Column<Guid>(type: "uuid", nullable: false),
                durr_category = table.Column<string>("character varying(60)", nullable: false),
                sam_ga_pattern = table.Column<string>("character varying(400)", nullable: false),
                is_default = table.Column<bool>("boolean", nullable: false, defaultValue: false)
            }, constraints: table => { table.PrimaryKey("PK_durr_hunger_variant_templates", x => x.id); });

            // currency falls back to "KWD" when an insert omits it. created_at and updated_at have
            // no default, so the writer must set them.
            mb.CreateTable(name: "length_contracts", columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false, defaultValueSql: "gen_random_uuid()"),
                name = table.Column<string>("character varying(200)", nullable: false),
                provider = table.Column<string>("character varying(120)", nullable: true),
                contract_reference = table.Column<string>("character varying(200)", nullable: true),
                currency = table.Column<string>("character varying(10)", nullable: false, defaultValue: "KWD"),
                valid_from = table.Column<DateOnly>("date", nullable: false),
                valid_to = table.Column<DateOnly>("date", nullable: true),
                is_active = table.Column<bool>("boolean", nullable: false, defaultValue: true),
                modified_by_user_id = table.Column<Guid>("uuid", nullable: true),
                created_at = table.Column<DateTime>("timestamp with time zone", nullable: false),
                created_by = table.Column<Guid>("uuid", nullable: true),
                updated_at = table.Column<DateTime>("timestamp with time zone", nullable: false),
                updated_by = table.Column<Guid>("uuid", nullable: true)
            }, constraints: table => { table.PrimaryKey("PK_length_contracts", x => x.id); });

            // contract_id has no foreign key, so the database accepts values with no matching
            // length_contracts row. Lookups by contract rely on the index created further down.
            // price_per_m keeps three decimals here against two on material_articles, so 1.2345 is
            // stored as 1.235.
            mb.CreateTable(name: "length_contract_lines", columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false, defaultValueSql: "gen_random_uuid()"),
                contract_id = table.Column<Guid>(type: "uuid", nullable: false),
                is_thawb_fabric = table.Column<bool>("boolean", nullable: false),
                width_band = table.Column<string>("character varying(60)", nullable: false, defaultValue: "standard"),
                price_per_m = table.Column<decimal>("numeric(18,3)", nullable: false)
            }, constraints: table => { table.PrimaryKey("PK_length_contract_lines", x => x.id); });

            // material_article_id is nullable and unconstrained, so a sync record can exist
            // without any article. The live and cost figures are also nullable, so a partial sync
            // can still be recorded.
            mb.CreateTable(name: "provider_sync_records", columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false, defaultValueSql: "gen_random_uuid()"),
                provider = table.Column<string>("character varying(60)", nullable: false),
                material_article_id = table.Column<Guid>(type: "uuid", nullable: true),
                sync_kind = table.Column<string>("character varying(30)", nullable: false),
                live_price = table.Column<decimal>("numeric(18,2)", nullable: true),
                live_stock_m = table.Column<decimal>("numeric(18,2)", nullable: true),
                weighted_unit_cost = table.Column<decimal>("numeric(18,2)", nullable: true),
                warning = table.Column<string>("character varying(400)", nullable: true),
                synced_at = table.Column<DateTime>("timestamp with time zone", nullable: false),
                synced_by = table.Column<Guid>("uuid", nullable: true)
            }, constraints: table => { table.PrimaryKey("PK_provider_sync_records", x => x.id); });

            // New channels start inactive and in state "provisioned" unless the insert says
            // otherwise. last_catalog_refresh stays NULL until something writes it.
            mb.CreateTable(name: "sales_channels", columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false, defaultValueSql: "gen_random_uuid()"),
                provider = table.Column<string>("character varying(60)", nullable: false),
                branch_id = table.Column<Guid>(type: "uuid", nullable: false),
                api_base_url = table.Column<string>("character varying(300)", nullable: false),
                credentials_reference = table.Column<string>("character varying(120)", nullable: false),
                is_active = table.Column<bool>("boolean", nullable: false, defaultValue: false),
                state = table.Column<string>("character varying(30)", nullable: false, defaultValue: "provisioned"),
                last_catalog_refresh = table.Column<DateTime>("timestamp with time zone", nullable: true),
                modified_by_user_id = table.Column<Guid>("uuid", nullable: true),
                created_at = table.Column<DateTime>("timestamp with time zone", nullable: false),
                created_by = table.Column<Guid>("uuid", nullable: true),
                updated_at = table.Column<DateTime>("timestamp with time zone", nullable: false),
                updated_by = table.Column<Guid>("uuid", nullable: true)
            }, constraints: table => { table.PrimaryKey("PK_sales_channels", x => x.id); });

            // ---------- indexes ----------
            mb.CreateIndex( "ix_cooking_charges_garment_type_id_valid_from", "cooking_charges", new[] { "garment_type_id", "valid_from" });

            // In a composite B-tree index the leading column matters. This one serves lookups by
            // garment_type_id alone or by garment_type_id plus durr_category, but not by
            // durr_category alone. The same holds for the cooking_charges index on garment_type_id
            // and valid_from.
            mb.CreateIndex( "ix_durr_hunger_variant_templates_garment_type_id_durr_category", "durr_hunger_variant_templates", new[] { "garment_type_id", "durr_category" });

            // This is the only index on length_contract_lines. It supports fetching all lines of
            // one contract.
            mb.CreateIndex( "ix_length_contract_lines_contract_id", "length_contract_lines", "contract_id");

            // With provider first and synced_at second, one index serves filtering by provider and
            // ordering or ranging on sync time.
            mb.CreateIndex( "ix_provider_sync_records_provider_synced_at", "provider_sync_records", new[] { "provider", "synced_at" });

            // The index is not unique, so the database still allows several channels with the same
            // provider and branch_id.
            mb.CreateIndex( "ix_sales_channels_provider_branch_id", "sales_channels", new[] { "provider", "branch_id" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder mb)
        {
            // Dropping a table also drops its indexes and primary key, so Down needs no DropIndex
            // calls.
            mb.DropTable( name: "cooking_charges");

            // Dropping the table deletes every row along with the table.
            mb.DropTable( name: "durr_hunger_variant_templates");

            // Lines are dropped before their contracts. No foreign key links them, so this order
            // is not forced by the database.
            mb.DropTable( name: "length_contract_lines");

            // The table has only its primary key, so nothing else goes with it.
            mb.DropTable( name: "length_contracts");

            // Any recorded sync history is lost with the table.
            mb.DropTable( name: "provider_sync_records");

            // This is the last of the six tables created in Up.
            mb.DropTable( name: "sales_channels");

            // The seven column drops mirror the seven AddColumn calls in Up, and their data is
            // lost.
            mb.DropColumn(name: "abaya_allowed", table: "clients");

            // The nullable width column is dropped along with its values.
            mb.DropColumn(name: "min_width_m", table: "material_articles");

            // The price column is dropped, including any values written after the 0 back-fill.
            mb.DropColumn(name: "price_per_m", table: "material_articles");

            // The nullable stock column is dropped along with its values.
            mb.DropColumn(name: "stock_available_m", table: "material_articles");

            // This drops the generated search column. Its source columns, client_reference and
            // description, are left in place.
            mb.DropColumn(name: "text_search", table: "material_articles");

            // Stored version numbers are lost with the column.
            mb.DropColumn(name: "content_version", table: "material_articles");

            // This is the material_products flag, spelled abayas_allowed as in Up.
            mb.DropColumn(name: "abayas_allowed", table: "material_products");
        }
    }
}
