/*
 * Creates the software_release_artifacts table in the jallavan schema, linked to
 * software_releases, then copies qualifying zip packages from each release's descriptor_json into
 * it as UPDATE_PAYLOAD rows. After the backfill, a row trigger rejects every update or delete,
 * which makes artifact rows write-once. The storage_key unique index is added last. Down removes
 * the trigger and its function before dropping the table.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Jallavan.Infrastructure.Migrations;

/// <inheritdoc />
[DbContext(typeof(FoundationDbContext))]
[Migration("20260930145327_SoftwareReleaseArtifactRoles")]
public partial class SoftwareReleaseArtifactRoles : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "software_release_artifacts",
            schema: "jallavan",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                release_id = table.Column<Guid>(type: "uuid", nullable: false),
                role = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                file_name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                content_type = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                bytes = table.Column<long>(type: "bigint", nullable: false),
                sha256 = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                signing_status = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                signature_thumbprint = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                storage_key = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                status = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                published_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                // The checks require a 64-character lowercase hex SHA-256, one of two role names,
                // and a size above zero. A backfilled row that breaks any of them aborts the whole
                // INSERT and the migration. So does a row whose descriptor lacks bytes, because
                // the null hits the NOT NULL column.
                table.PrimaryKey("PK_software_release_artifacts", x => x.id);
                table.CheckConstraint("ck_software_artifact_hash", "sha256 ~ '^[0-9a-f]{64}$'");
                table.CheckConstraint("ck_software_artifact_role", "role IN ('INSTALLER','UPDATE_PAYLOAD')");
                table.CheckConstraint("ck_software_artifact_size", "bytes > 0");
                // With Restrict, a release that still has artifact rows cannot be deleted.
                table.ForeignKey(
                    name: "FK_software_release_artifacts_software_releases_release_id",
                    column: x => x.release_id,
                    principalSchema: "jallavan",
                    principalTable: "software_releases",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Together with the role check, this allows at most one INSTALLER and one UPDATE_PAYLOAD
        // per release.
        migrationBuilder.CreateIndex(
            name: "IX_software_release_artifacts_release_id_role",
            schema: "jallavan",
            table: "software_release_artifacts",
            columns: new[] { "release_id", "role" },
            unique: true);

        // Backfill: every existing package with a valid zip file name becomes its own
        // immutable UPDATE_PAYLOAD artifact using its existing id,
        // size, SHA-256, signing status, and thumbprint.
        migrationBuilder.Sql(
            """
            INSERT INTO jallavan.software_release_artifacts
            (id,release_id,role,file_name,content_type,bytes,sha256,signing_status,signature_thumbprint,storage_key,status,published_at_utc)
            SELECT id,id,'UPDATE_PAYLOAD',descriptor_json->>'fileName','application/zip',
              (descriptor_json->>'bytes')::bigint,descriptor_json->>'sha256',
              descriptor_json->>'signingStatus',descriptor_json->>'signatureThumbprint',
              replace(id::text,'-','')||'/'||(descriptor_json->>'fileName'),'AVAILABLE',published_at_utc
            FROM jallavan.software_releases
            WHERE descriptor_json ? 'fileName'
              AND descriptor_json->>'fileName' ~ '^[A-Za-z0-9._-]+[.]zip$'
              AND length(descriptor_json->>'fileName') <= 180;
            CREATE FUNCTION jallavan.preserve_software_artifact() RETURNS trigger LANGUAGE plpgsql AS $$
            BEGIN RAISE EXCEPTION 'Software artifact metadata is immutable'; END $$;
            CREATE TRIGGER preserve_software_artifact BEFORE UPDATE OR DELETE ON jallavan.software_release_artifacts
            FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_software_artifact();
            """);

        // This index is built after the backfill, so the inserted keys are checked when it is
        // created. A backfilled key is the release id as 32 hex digits without hyphens, then a
        // slash, then the file name, for example "<32 hex>/app.zip". The 180-character name limit
        // keeps keys at most 32 + 1 + 180 = 213 characters, within the 256 column.
        migrationBuilder.CreateIndex(
            name: "IX_software_release_artifacts_storage_key",
            schema: "jallavan",
            table: "software_release_artifacts",
            column: "storage_key",
            unique: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The trigger depends on the function, so it must be dropped first. The function is not
        // owned by the table and would otherwise outlive DropTable.
        migrationBuilder.Sql(
            "DROP TRIGGER preserve_software_artifact ON jallavan.software_release_artifacts; DROP FUNCTION jallavan.preserve_software_artifact();");

        // Dropping the table also removes its indexes, check constraints and foreign key, so none
        // are dropped separately.
        migrationBuilder.DropTable(
            name: "software_release_artifacts",
            schema: "jallavan");
    }
}
