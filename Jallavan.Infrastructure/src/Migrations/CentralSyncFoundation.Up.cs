/*
 * Creates the PostgreSQL table jallavan.central_device_credentials, which holds one row per device
 * credential. Each row is bound to a tenant, device, store and terminal, and carries certificate
 * and nonce hashes, an authority epoch and a status. Up only queues operations on the builder, and
 * they run in the order they were added. The table's key, two check constraints and two composite
 * foreign keys come first, then the builder is passed to UpGuards, so anything UpGuards adds can
 * refer to the finished table.
 */
namespace Jallavan.Infrastructure.Migrations;

using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

public partial class CentralSyncFoundation : Migration
{
    /// <summary>
    /// Creates only the credentials table; the devices and terminals tables in the jallavan schema
    /// must already exist, or the foreign keys below fail.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each anonymous-type property name becomes a column name. Omitting id on insert gets a
        // server-generated uuid, and omitting created_at stamps the commit time via now().
        migrationBuilder.CreateTable(
            name: "central_device_credentials",
            schema: "jallavan",
            columns: table => new { id = table.Column<Guid>(type: "uuid", nullable: false, defaultValueSql: "gen_random_uuid()", comment: "Surrogate key."), tenant_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false, comment: "Masked tenant identity."), device_id = table.Column<Guid>(type: "uuid", nullable: false, comment: "Device identity measured by this immutable credential row."), store_id = table.Column<Guid>(type: "uuid", nullable: false, comment: "Store bound to the credential epoch."), terminal_id = table.Column<Guid>(type: "uuid", nullable: false, comment: "Terminal bound to the credential epoch."), certificate_thumbprint_sha256 = table.Column<string>(type: "character(64)", fixedLength: true, maxLength: 64, nullable: false, comment: "Lower-case hexadecimal SHA-256 of the peer TLS certificate."), request_nonce_hash_sha256 = table.Column<string>(type: "character(64)", fixedLength: true, maxLength: 64, nullable: false, comment: "Lower-case hexadecimal SHA-256 of the confidential enrolment nonce."), thumbprint_pepper_key_id = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false, comment: "Environment-held HMAC key identifier bound to thumbprint and nonce hashing."), authority_epoch = table.Column<long>(type: "bigint", nullable: false, defaultValue: 0L, comment: "Positive monotonic authority epoch rotated with this credential."), status = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false, comment: "ACTIVE is the sole current epoch; REVOKED is immutable history."), valid_from = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "UTC start of credential validity."), valid_until = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "UTC end of credential validity."), revoked_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true, comment: "UTC revocation time for REVOKED credentials."), rotated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, comment: "Immutable UTC commit moment persisted by the writer process."), source_instance = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false, comment: "Literal writer process or operator path; no browser or peer assertion."), confirmation_token_hash = table.Column<string>(type: "character(64)", fixedLength: true, maxLength: 64, nullable: true, comment: "SHA-256 of the confidential operator confirmation token for operator-issued credentials."), correlation_id = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true, comment: "Bounded correlation identifier echoed by console and audit events."), created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()", comment: "UTC database commit time.")},
            constraints: table =>
            {
                // The key covers id alone, so nothing here stops a device from having several rows
                // or several ACTIVE rows.
                table.PrimaryKey("PK_central_device_credentials", x => x.id);
                // Expiry must be strictly later than the rotation moment: with rotated_at at
                // 10:00, a valid_until of 10:00 is rejected and 10:01 passes. valid_from is not
                // checked against either.
                table.CheckConstraint("ck_central_device_credential_expiry", "valid_until > rotated_at");
                // PostgreSQL compares these strings case-sensitively, so a status of 'active'
                // fails the insert.
                table.CheckConstraint("ck_central_device_credentials_status", "status IN ('ACTIVE','REVOKED')");
                // The key includes tenant_id, so a credential can only reference a device of its
                // own tenant. devices needs a unique key on (tenant_id, id), and Restrict blocks
                // deleting a device that still has credential rows.
                table.ForeignKey(name: "FK_central_device_credentials_devices_tenant_id_device_id", columns: x => new { x.tenant_id, x.device_id }, principalSchema: "jallavan", principalTable: "devices", principalColumns: new[] { "tenant_id", "id" }, onDelete: ReferentialAction.Restrict);
                // The name is cut short with a tilde to fit PostgreSQL's 63-byte identifier limit.
                // Matching on all three columns requires the terminal to belong to the given store
                // within the same tenant.
                table.ForeignKey(name: "FK_central_device_credentials_terminals_tenant_id_store_id_ter~", columns: x => new { x.tenant_id, x.store_id, x.terminal_id }, principalSchema: "jallavan", principalTable: "terminals", principalColumns: new[] { "tenant_id", "store_id", "id" }, onDelete: ReferentialAction.Restrict);
            });
        // This runs after CreateTable in the same migration, so the table already exists when it
        // executes.
        UpGuards(migrationBuilder);
    }
}
