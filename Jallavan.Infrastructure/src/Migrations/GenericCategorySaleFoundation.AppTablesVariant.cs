/*
 * Defines an Entity Framework Core migration for PostgreSQL through Npgsql. Up creates four tables
 * and adds columns to products, customers, stock movements and printer configurations. It also
 * changes the types, lengths, defaults or comments of columns already on tables, sales, products
 * and payment methods. Down drops the created tables and added columns, which discards the data
 * they hold, and then alters the changed columns back to their earlier types and lengths. The
 * companion partial declaration carries the DbContext and Migration attributes that bind this
 * class to FoundationDbContext, so EF runs Up and Down in the order their operations are listed.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class GenericCategorySaleFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No schema argument is given, so the table goes into the connection's default schema,
            // and Down drops it the same way. The category column is capped at 40 characters, the
            // same cap as the Category column added to app_products below. The id column is an
            // identity by-default column, so PostgreSQL supplies a value whenever an insert omits
            // it.
            migrationBuilder.CreateTable(
                name: "app_category_dynamic_form_fields",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    category = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false, comment: "Category that this form field belongs to"),
                    key = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false, comment: "Target key in the dynamic details JSON"),
                    label = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: false, comment: "Human readable field label")
                },
                constraints: table =>
                {
                },
                comment: "Dynamic form fields loaded by each product category");

            // Also created in the default schema. The columns are listed out of order, but each
            // one except Id carries a Relational:ColumnOrder annotation. EF uses these numbers
            // when it writes CREATE TABLE, giving CompanyId (2), BranchOfficeId (3), then Severity
            // (9) up to IsActive (24). BranchOfficeId is nullable here but required on the kitchen
            // and printer tables.
            migrationBuilder.CreateTable(
                name: "app_health_alerts",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    IsCritical = table.Column<bool>(type: "boolean", nullable: false, comment: "Indicates whether the error disables a critical operation").Annotation("Relational:ColumnOrder", 11),
                    Code = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false, comment: "Stable health alert code").Annotation("Relational:ColumnOrder", 12),
                    ResolvedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "Date and time when the alert was resolved").Annotation("Relational:ColumnOrder", 15),
                    ResolvedByUserId = table.Column<long>(type: "bigint", nullable: true, comment: "User that resolved the alert").Annotation("Relational:ColumnOrder", 16),
                    Message = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: false, comment: "Description shown to administrators").Annotation("Relational:ColumnOrder", 14),
                    Service = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false, comment: "Service or component that reported the alert").Annotation("Relational:ColumnOrder", 13),
                    ObservedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "Date and time when the health check was observed").Annotation("Relational:ColumnOrder", 20),
                    RecordedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "Date and time when the alert was recorded").Annotation("Relational:ColumnOrder", 17),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "Date and time when the record was created").Annotation("Relational:ColumnOrder", 18),
                    CreatedByUserId = table.Column<long>(type: "bigint", nullable: true, comment: "User that created the record").Annotation("Relational:ColumnOrder", 19),
                    State = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false, comment: "Health alert status").Annotation("Relational:ColumnOrder", 10),
                    Severity = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false, comment: "Health alert severity").Annotation("Relational:ColumnOrder", 9),
                    CompanyId = table.Column<long>(type: "bigint", nullable: false, comment: "Company that owns the record").Annotation("Relational:ColumnOrder", 2),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "Date and time when the record was updated").Annotation("Relational:ColumnOrder", 22),
                    UpdatedByUserId = table.Column<long>(type: "bigint", nullable: true, comment: "User that last updated the record").Annotation("Relational:ColumnOrder", 23),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false, comment: "Defines whether the record is active").Annotation("Relational:ColumnOrder", 24),
                    BranchOfficeId = table.Column<long>(type: "bigint", nullable: true, comment: "Branch office where the record is linked").Annotation("Relational:ColumnOrder", 3),
                    RequestId = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true, comment: "Request tracking identifier").Annotation("Relational:ColumnOrder", 21)
                },
                constraints: table =>
                {
                    // Id is the only key. Because it is an identity by-default column, inserts
                    // that omit Id take the next sequence value, and an explicit Id is stored as
                    // given.
                    table.PrimaryKey("PK_app_health_alerts", x => x.Id);
                },
                comment: "Operational health alerts that block ERP operations when critical");

            // SaleId and BranchOfficeId are both non-nullable, so every ticket row must name a
            // sale and a branch office. The character varying(30) type makes PostgreSQL enforce a
            // 30-character limit on Priority.
            migrationBuilder.CreateTable(
                name: "app_kitchen_tickets",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false, comment: "Defines whether the record is active").Annotation("Relational:ColumnOrder", 25),
                    BranchOfficeId = table.Column<long>(type: "bigint", nullable: false, comment: "Branch office where the record is linked").Annotation("Relational:ColumnOrder", 3),
                    SaleId = table.Column<long>(type: "bigint", nullable: false, comment: "Sale that owns the kitchen ticket").Annotation("Relational:ColumnOrder", 9),
                    TicketNumber = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false, comment: "Kitchen ticket number").Annotation("Relational:ColumnOrder", 10),
                    Priority = table.Column<string>(type: "character varying(30)", nullable: false, comment: "Kitchen ticket priority").Annotation("Relational:ColumnOrder", 11)
                },
                constraints: table =>
                {
                    // The primary key on Id is the only constraint this migration places on the
                    // ticket table.
                    table.PrimaryKey("PK_app_kitchen_tickets", x => x.Id);
                },
                comment: "Kitchen production ticket");

            // Type, length and nullability stay at character varying(100) NOT NULL. Only the
            // comment and the empty-string default change, and the default applies to inserts that
            // omit Name. Down removes this default again.
            migrationBuilder.AlterColumn<string>(
                name: "Name",
                schema: "catalog",
                table: "app_tables",
                type: "character varying(100)",
                maxLength: 100,
                nullable: false,
                defaultValue: "",
                comment: "Business name",
                oldClrType: typeof(string),
                oldType: "character varying(100)",
                oldMaxLength: 100,
                oldComment: "Nombre comercial");

            // Works the same way as the Name step above. The empty-string default is added, the
            // comment text is replaced, and the column type is left as it was.
            migrationBuilder.AlterColumn<string>(
                name: "Identification",
                schema: "catalog",
                table: "app_tables",
                type: "character varying(100)",
                maxLength: 100,
                nullable: false,
                defaultValue: "",
                comment: "Table identification",
                oldClrType: typeof(string),
                oldType: "character varying(100)",
                oldMaxLength: 100,
                oldComment: "Numero identificacion de mesa");

            // Adding a non-nullable integer with default 0 writes 0 into every existing stock
            // movement row. Those rows read 0 until the application rewrites them. The column
            // lives in the inventory schema, which Down must also name.
            migrationBuilder.AddColumn<int>(
                name: "StockMovementType",
                schema: "inventory",
                table: "app_stock_movements",
                type: "integer",
                nullable: false,
                defaultValue: 0,
                comment: "Stock movement type");

            // Type, length and nullability are repeated unchanged, so only the column comment is
            // rewritten. Unlike Name and Identification, no default is added to Code.
            migrationBuilder.AlterColumn<string>(
                name: "Code",
                schema: "catalog",
                table: "app_tables",
                type: "character varying(100)",
                maxLength: 100,
                nullable: false,
                comment: "Código",
                oldClrType: typeof(string),
                oldType: "character varying(100)",
                oldMaxLength: 100,
                oldComment: "Código de mesa");

            // The column is non-nullable with a default, so every existing product gets Code128.
            // Later inserts that leave the column out get Code128 as well.
            migrationBuilder.AddColumn<string>(
                name: "BarcodeType",
                schema: "catalog",
                table: "app_products",
                type: "character varying(30)",
                maxLength: 30,
                nullable: false,
                defaultValue: "Code128",
                comment: "Barcode format used to print or scan the product code");

            // Every existing product is placed in the Retail category. Its 40-character cap
            // matches app_category_dynamic_form_fields.category, so any value stored in one column
            // fits in the other.
            migrationBuilder.AddColumn<string>(
                name: "Category",
                schema: "catalog",
                table: "app_products",
                type: "character varying(40)",
                maxLength: 40,
                nullable: false,
                defaultValue: "Retail",
                comment: "Business category that controls forms and availability");

            // defaultValueSql passes the expression to PostgreSQL as written, so existing rows
            // receive an empty JSON object rather than NULL. jsonb stores values in parsed form,
            // so whitespace and duplicate keys from later writes are not kept.
            migrationBuilder.AddColumn<string>(
                name: "Details",
                schema: "catalog",
                table: "app_products",
                type: "jsonb",
                nullable: false,
                defaultValueSql: "'{}'::jsonb",
                comment: "Category-specific dynamic form values");

            // Defaults to false, so every existing product starts with expiry alerts off. The day
            // window added next defaults to 0.
            migrationBuilder.AddColumn<bool>(
                name: "ExpiryAlertEnabled",
                schema: "catalog",
                table: "app_products",
                type: "boolean",
                nullable: false,
                defaultValue: false,
                comment: "Indicates whether expiry alerts are active");

            // Stored as a plain integer with no check constraint. The database therefore accepts
            // any int4 value here, negative numbers included.
            migrationBuilder.AddColumn<int>(
                name: "ExpiryAlertWithinDays",
                schema: "catalog",
                table: "app_products",
                type: "integer",
                nullable: false,
                defaultValue: 0,
                comment: "Days before expiry used to detect proximity alerts");

            // Existing products get 0. Like the other integer columns here, it accepts values from
            // -2147483648 to 2147483647.
            migrationBuilder.AddColumn<int>(
                name: "MinimumStock",
                schema: "catalog",
                table: "app_products",
                type: "integer",
                nullable: false,
                defaultValue: 0,
                comment: "Minimum stock used to detect shortages");

            // Nullable with no default, so existing products get NULL and no values are filled in.
            migrationBuilder.AddColumn<string>(
                name: "PharmaceuticalForm",
                schema: "catalog",
                table: "app_products",
                type: "character varying(80)",
                maxLength: 80,
                nullable: true,
                comment: "Medication pharmaceutical form");

            // Existing products default to Thermal80mm. The column is free text of up to 30
            // characters, and the database does not limit it to a fixed set of values.
            migrationBuilder.AddColumn<string>(
                name: "PrintFormat",
                schema: "catalog",
                table: "app_products",
                type: "character varying(30)",
                maxLength: 30,
                nullable: false,
                defaultValue: "Thermal80mm",
                comment: "Printing format used by the product");

            // Defaults to false, so every existing product reads false until it is updated.
            migrationBuilder.AddColumn<bool>(
                name: "ServiceRequiredInKitchen",
                schema: "catalog",
                table: "app_products",
                type: "boolean",
                nullable: false,
                defaultValue: false,
                comment: "Defines whether the product requires kitchen service");

            // numeric(5,2) holds at most three integer digits and two decimals. For example,
            // 999.99 is the largest value, 16.5 is stored as 16.50, and 1000 raises a numeric
            // field overflow error. The default 0m gives existing products a zero rate.
            migrationBuilder.AddColumn<decimal>(
                name: "TaxRate",
                schema: "catalog",
                table: "app_products",
                type: "numeric(5,2)",
                nullable: false,
                defaultValue: 0m,
                comment: "Configured product tax rate");

            // Non-nullable with an empty-string default, so existing products read an empty string
            // here and never NULL.
            migrationBuilder.AddColumn<string>(
                name: "Unit",
                schema: "catalog",
                table: "app_products",
                type: "character varying(30)",
                maxLength: 30,
                nullable: false,
                defaultValue: "",
                comment: "Measurement unit");

            // Only the comment and default change here. Down removes the empty-string default by
            // listing it as oldDefaultValue and passing no new default.
            migrationBuilder.AlterColumn<string>(
                name: "SKU",
                schema: "catalog",
                table: "app_products",
                type: "character varying(30)",
                maxLength: 30,
                nullable: false,
                defaultValue: "",
                comment: "SKU",
                oldClrType: typeof(string),
                oldType: "character varying(30)",
                oldMaxLength: 30,
                oldComment: "Stock keeping unit");

            // Changes the comment only. The type stays character varying(30) NOT NULL.
            migrationBuilder.AlterColumn<string>(
                name: "ProductType",
                schema: "catalog",
                table: "app_products",
                type: "character varying(30)",
                maxLength: 30,
                nullable: false,
                comment: "Product type",
                oldClrType: typeof(string),
                oldType: "character varying(30)",
                oldMaxLength: 30,
                oldComment: "Tipo producto");

            // Narrowing text to character varying(100) makes PostgreSQL cast every stored name.
            // The ALTER fails, and the migration stops, if any existing name is longer than 100
            // characters. Such rows have to be shortened before Up runs.
            migrationBuilder.AlterColumn<string>(
                name: "Name",
                schema: "billing",
                table: "app_payment_methods",
                type: "character varying(100)",
                maxLength: 100,
                nullable: false,
                comment: "Business name",
                oldClrType: typeof(string),
                oldType: "text",
                oldComment: "Nombre del método de pago");

            // The limit shrinks from 500 to 250 characters. PostgreSQL rejects the type change if
            // any stored reason is longer than 250 characters, which aborts the migration. The
            // column stays nullable, so NULL reasons are unaffected.
            migrationBuilder.AlterColumn<string>(
                name: "CancellationReason",
                schema: "sales",
                table: "app_sales",
                type: "character varying(250)",
                maxLength: 250,
                nullable: true,
                comment: "Cancellation reason or detail",
                oldClrType: typeof(string),
                oldType: "character varying(500)",
                oldMaxLength: 500,
                oldNullable: true,
                oldComment: "Motivo de cancelación");

            // The four customer columns are nullable with no defaults, so existing customers get
            // NULL in each. Nothing here makes Code unique.
            migrationBuilder.AddColumn<string>(
                name: "Code",
                schema: "catalog",
                table: "app_customers",
                type: "character varying(50)",
                maxLength: 50,
                nullable: true,
                comment: "Customer code");

            // Capped at 250 characters, the same as Email and Name below. Existing rows stay NULL.
            migrationBuilder.AddColumn<string>(
                name: "DisplayName",
                schema: "catalog",
                table: "app_customers",
                type: "character varying(250)",
                maxLength: 250,
                nullable: true,
                comment: "Customer display name");

            // Email is stored as plain text up to 250 characters. No format check is applied at
            // the database level.
            migrationBuilder.AddColumn<string>(
                name: "Email",
                schema: "catalog",
                table: "app_customers",
                type: "character varying(250)",
                maxLength: 250,
                nullable: true,
                comment: "Customer email");

            // This is a new Name column on app_customers, separate from the Name columns altered
            // on app_tables and app_payment_methods. Down drops it by naming both the table and
            // the schema.
            migrationBuilder.AddColumn<string>(
                name: "Name",
                schema: "catalog",
                table: "app_customers",
                type: "character varying(250)",
                maxLength: 250,
                nullable: true,
                comment: "Customer name");

            // The limit shrinks from 80 to 32 characters. Each hexadecimal character encodes 4
            // bits, so 32 characters hold 16 bytes. Any stored token longer than 32 characters
            // makes PostgreSQL reject this alteration.
            migrationBuilder.AlterColumn<string>(
                name: "OptimisticTokenHex",
                schema: "sales",
                table: "app_sales",
                type: "character varying(32)",
                maxLength: 32,
                nullable: false,
                comment: "Optimistic concurrency token in hexadecimal",
                oldClrType: typeof(string),
                oldType: "character varying(80)",
                oldMaxLength: 80,
                oldComment: "Token optimista en hexadecimal");

            // Existing printer configurations default to false. The column lives in the printing
            // schema, which also holds the log table created next.
            migrationBuilder.AddColumn<bool>(
                name: "AdvancedOutput",
                schema: "printing",
                table: "app_system_printer_configurations",
                type: "boolean",
                nullable: false,
                defaultValue: false,
                comment: "Defines whether advanced output is enabled for the printer");

            // Created in the printing schema, so Down must name that schema when it drops the
            // table. SaleId and CashRegisterId are nullable, so a log row can exist without a sale
            // or register, while CompanyId and BranchOfficeId are required. DocumentHash allows
            // 128 characters, exactly the hexadecimal length of a 512-bit digest: 64 bytes times 2
            // characters per byte.
            migrationBuilder.CreateTable(
                name: "app_system_printer_logs",
                schema: "printing",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false, comment: "Defines whether the record is active").Annotation("Relational:ColumnOrder", 21),
                    BranchOfficeId = table.Column<long>(type: "bigint", nullable: false, comment: "Branch office where the record is linked").Annotation("Relational:ColumnOrder", 3),
                    TriggerEventId = table.Column<long>(type: "bigint", nullable: true, comment: "Id del evento de impresion").Annotation("Relational:ColumnOrder", 8),
                    Copies = table.Column<int>(type: "integer", nullable: false, comment: "Printed copies").Annotation("Relational:ColumnOrder", 12),
                    PrintedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "Fecha y hora a la que se envio el trabajo de impresion").Annotation("Relational:ColumnOrder", 13),
                    CreatedByUserId = table.Column<long>(type: "bigint", nullable: true, comment: "Usuario responsable de solicitar la impresion").Annotation("Relational:ColumnOrder", 16),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "Date and time when the record was updated").Annotation("Relational:ColumnOrder", 18),
                    UpdatedByUserId = table.Column<long>(type: "bigint", nullable: true, comment: "User that last updated the record").Annotation("Relational:ColumnOrder", 19),
                    DocumentHash = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true, comment: "Hash SHA-512 del documento").Annotation("Relational:ColumnOrder", 15),
                    ErrorMessage = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true, comment: "Descripcion sanitizada del error").Annotation("Relational:ColumnOrder", 17),
                    SaleId = table.Column<long>(type: "bigint", nullable: true, comment: "Venta asociada al documento impreso").Annotation("Relational:ColumnOrder", 5),
                    CompanyId = table.Column<long>(type: "bigint", nullable: false, comment: "Company that owns the record").Annotation("Relational:ColumnOrder", 2),
                    DocumentType = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false, comment: "Tipo de documento: Ticket, TicketDuplicate o NonFiscalReceipt").Annotation("Relational:ColumnOrder", 9),
                    CashRegisterId = table.Column<long>(type: "bigint", nullable: true, comment: "Caja asociada al documento impreso").Annotation("Relational:ColumnOrder", 6),
                    Status = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false, comment: "Estado de la impresion: Pending, Succeeded o Failed").Annotation("Relational:ColumnOrder", 10),
                    DocumentNumber = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false, comment: "Numero del documento impreso").Annotation("Relational:ColumnOrder", 7)
                },
                constraints: table =>
                {
                    // Id is the only key. Copies is an unconstrained integer, so the database does
                    // not check the copy count.
                    table.PrimaryKey("PK_app_system_printer_logs", x => x.Id);
                },
                comment: "Registro de intentos de impresion enviados desde el controlador de sistema");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down first drops the three default-schema tables. Their rows are deleted, and
            // re-running Up recreates only empty tables.
            migrationBuilder.DropTable(
                name: "app_category_dynamic_form_fields");

            migrationBuilder.DropTable(
                name: "app_health_alerts");

            migrationBuilder.DropTable(
                name: "app_kitchen_tickets");

            // Dropping StockMovementType discards every movement's stored value. A later Up brings
            // the column back with 0 in every row.
            migrationBuilder.DropColumn(
                name: "StockMovementType",
                schema: "inventory",
                table: "app_stock_movements");

            // The product columns are dropped in the same order Up added them. Their values are
            // lost, so re-applying Up resets products to Code128, Retail and an empty JSON object.
            migrationBuilder.DropColumn(
                name: "BarcodeType",
                schema: "catalog",
                table: "app_products");

            migrationBuilder.DropColumn(
                name: "Category",
                schema: "catalog",
                table: "app_products");

            // Every product's dynamic form values go with this column. No copy is kept anywhere
            // else by this migration.
            migrationBuilder.DropColumn(
                name: "Details",
                schema: "catalog",
                table: "app_products");

            migrationBuilder.DropColumn(
                name: "ExpiryAlertEnabled",
                schema: "catalog",
                table: "app_products");

            migrationBuilder.DropColumn(
                name: "ExpiryAlertWithinDays",
                schema: "catalog",
                table: "app_products");

            migrationBuilder.DropColumn(
                name: "MinimumStock",
                schema: "catalog",
                table: "app_products");

            migrationBuilder.DropColumn(
                name: "PharmaceuticalForm",
                schema: "catalog",
                table: "app_products");

            migrationBuilder.DropColumn(
                name: "PrintFormat",
                schema: "catalog",
                table: "app_products");

            migrationBuilder.DropColumn(
                name: "ServiceRequiredInKitchen",
                schema: "catalog",
                table: "app_products");

            // Tax rates are discarded. Re-running Up restores 0 for every product.
            migrationBuilder.DropColumn(
                name: "TaxRate",
                schema: "catalog",
                table: "app_products");

            migrationBuilder.DropColumn(
                name: "Unit",
                schema: "catalog",
                table: "app_products");

            // The customer columns are dropped in the order Up added them. Each drop names the
            // catalog schema so the right table is targeted.
            migrationBuilder.DropColumn(
                name: "Code",
                schema: "catalog",
                table: "app_customers");

            migrationBuilder.DropColumn(
                name: "DisplayName",
                schema: "catalog",
                table: "app_customers");

            migrationBuilder.DropColumn(
                name: "Email",
                schema: "catalog",
                table: "app_customers");

            migrationBuilder.DropColumn(
                name: "Name",
                schema: "catalog",
                table: "app_customers");

            migrationBuilder.DropColumn(
                name: "AdvancedOutput",
                schema: "printing",
                table: "app_system_printer_configurations");

            // The schema argument mirrors Up. Without it, the drop would look for a table of this
            // name in the default schema.
            migrationBuilder.DropTable(
                name: "app_system_printer_logs",
                schema: "printing");

            // The alterations run after all drops and return types and lengths to their earlier
            // values. No new comment is passed, so the column ends up with no comment. Listing
            // oldDefaultValue without a defaultValue removes the empty-string default.
            migrationBuilder.AlterColumn<string>(
                name: "Name",
                schema: "catalog",
                table: "app_tables",
                type: "character varying(100)",
                maxLength: 100,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(100)",
                oldMaxLength: 100,
                oldDefaultValue: "",
                oldComment: "Business name");

            // As with Name, this removes both the default and the comment added by Up. The type is
            // unchanged.
            migrationBuilder.AlterColumn<string>(
                name: "Identification",
                schema: "catalog",
                table: "app_tables",
                type: "character varying(100)",
                maxLength: 100,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(100)",
                oldMaxLength: 100,
                oldDefaultValue: "",
                oldComment: "Table identification");

            // Type and length do not change, so this step only clears the comment.
            migrationBuilder.AlterColumn<string>(
                name: "Code",
                schema: "catalog",
                table: "app_tables",
                type: "character varying(100)",
                maxLength: 100,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(100)",
                oldMaxLength: 100,
                oldComment: "Código");

            // Removes the empty-string default that Up added to SKU, and leaves SKU without a
            // comment.
            migrationBuilder.AlterColumn<string>(
                name: "SKU",
                schema: "catalog",
                table: "app_products",
                type: "character varying(30)",
                maxLength: 30,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(30)",
                oldMaxLength: 30,
                oldDefaultValue: "",
                oldComment: "SKU");

            // Type and length do not change, so only the comment is cleared.
            migrationBuilder.AlterColumn<string>(
                name: "ProductType",
                schema: "catalog",
                table: "app_products",
                type: "character varying(30)",
                maxLength: 30,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(30)",
                oldMaxLength: 30,
                oldComment: "Product type");

            // Widening back to text cannot fail on length, because every character varying(100)
            // value fits in text.
            migrationBuilder.AlterColumn<string>(
                name: "Name",
                schema: "billing",
                table: "app_payment_methods",
                type: "text",
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(100)",
                oldMaxLength: 100,
                oldComment: "Business name");

            // Widening to 500 accepts every value that fit in 250 characters, so this step cannot
            // fail on length.
            migrationBuilder.AlterColumn<string>(
                name: "CancellationReason",
                schema: "sales",
                table: "app_sales",
                type: "character varying(500)",
                maxLength: 500,
                nullable: true,
                oldClrType: typeof(string),
                oldType: "character varying(250)",
                oldMaxLength: 250,
                oldNullable: true,
                oldComment: "Cancellation reason or detail");

            // Going back to 80 characters keeps every 32-character token as it is. This is the
            // last operation Down performs.
            migrationBuilder.AlterColumn<string>(
                name: "OptimisticTokenHex",
                schema: "sales",
                table: "app_sales",
                type: "character varying(80)",
                maxLength: 80,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(32)",
                oldMaxLength: 32,
                oldComment: "Optimistic concurrency token in hexadecimal");
        }
    }
}
