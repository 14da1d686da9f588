/*
 * Defines three tables and their indexes as one step of a partial migration class: credential
 * references tied to a tenant's commerce channel, outbound webhook deliveries that are queued and
 * retried, and processing records keyed by idempotency key. The create method builds all three
 * tables first and the indexes after them, because each index names a table that must already
 * exist. The drop method removes the same three tables.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Jallavan.Infrastructure.Migrations;

public partial class WebshopIntegrationFoundation : Migration
{
    private void UpCommerceCredentialsAndDeliveries(MigrationBuilder migrationBuilder)
    {
        // A credential reference has only an id, its tenant, its channel and a state.
        migrationBuilder.CreateTable("commerce_credential_references", x => new
        {
            id=x.Column<Guid>(nullable:false),
            tenant_id=x.Column<Guid>(nullable:false),
            channel_id=x.Column<Guid>(nullable:false),
            state=x.Column<string>(nullable:false)},
            constraints:table=>{
                table.PrimaryKey("PK_commerce_credential_references",x=>x.id);
                // Any state other than these three values makes an insert or update fail in the
                // database.
                table.CheckConstraint("ck_commerce_credential_references_state","state IN ('ACTIVE','ROTATING','REVOKED')");
                // The key pairs tenant_id with channel_id, so a reference can only point at a
                // channel of the same tenant. Restrict blocks deleting a channel while references
                // to it remain.
                table.ForeignKey("FK_commerce_credential_references_commerce_channels_tenant_id_~",x=>new{x.tenant_id,x.channel_id},"commerce_channels",principalColumns:new[]{"tenant_id","id"},principalSchema:"jallavan",onDelete:ReferentialAction.Restrict);
            });
        // A new row with no explicit state starts as QUEUED with attempt_count 0 and a null lock,
        // so it matches the claim index filter below.
        migrationBuilder.CreateTable("webhook_deliveries", x => new
        {
            id=x.Column<Guid>(nullable:false),
            tenant_id=x.Column<Guid>(nullable:false),
            endpoint_id=x.Column<Guid>(nullable:false),
            order_id=x.Column<Guid>(nullable:true),
            event_id=x.Column<Guid>(nullable:false),
            event_type=x.Column<string>(maxLength:80,nullable:false),
            occurred_at_utc=x.Column<DateTime>(nullable:false),
            state=x.Column<string>(maxLength:32,nullable:false,defaultValue:"QUEUED"),
            URL=x.Column<string>(maxLength:2048,nullable:false),
            payload_json=x.Column<string>(nullable:false,defaultValue:"{\"contractVersion\":\"1.0.0\",\"compatibilityMode\":\"NON_BREAKING_ONLY\"}"),
            headers_json=x.Column<string>(nullable:false,defaultValue:"{\"X-Shoprenter-Idempotency-Key\":\"eventId\",\"X-Shoprenter-Contract-Version\":\"1.0.0\",\"X-Shoprenter-Compatibility\":\"NON_BREAKING_ONLY\"}"),
            signature_header_value=x.Column<string>(maxLength:512,nullable:true),
            next_attempt_at_utc=x.Column<DateTime>(nullable:false),
            attempt_count=x.Column<int>(nullable:false,defaultValue:0),
            locked_until_utc=x.Column<DateTime>(nullable:true),
            last_status_code=x.Column<int>(nullable:true),
            last_error_code=x.Column<string>(maxLength:80,nullable:true),
            last_error=x.Column<string>(maxLength:1000,nullable:true),
            correlation_id=x.Column<string>(maxLength:120,nullable:true)},
            constraints:table=>{
                table.PrimaryKey("PK_webhook_deliveries",x=>x.id);
                // Without onDelete this key uses the migration builder's NoAction default.
                table.ForeignKey("FK_webhook_deliveries_commerce_channels_tenant_id_endpoint_id",x=>new{x.tenant_id,x.endpoint_id},"commerce_channels",principalColumns:new[]{"tenant_id","id"},principalSchema:"jallavan");
                // Deleting an order also deletes its deliveries. Rows with a null order_id are not
                // tied to any order.
                table.ForeignKey("FK_webhook_deliveries_commerce_orders_tenant_id_order_id",x=>new{x.tenant_id,x.order_id},"commerce_orders",principalColumns:new[]{"tenant_id","id"},principalSchema:"jallavan",onDelete:ReferentialAction.Cascade);
            });
        // This table has no foreign keys, so tenant_id is not checked against any other table.
        migrationBuilder.CreateTable("webshop_processing_records", x=>new{
            id=x.Column<Guid>(nullable:false),
            tenant_id=x.Column<Guid>(nullable:false),
            operation_type=x.Column<string>(maxLength:80,nullable:false),
            environment=x.Column<string>(maxLength:32,nullable:false),
            idempotency_key=x.Column<string>(maxLength:256,nullable:false),
            external_entity_type=x.Column<string>(maxLength:80,nullable:false),
            external_id=x.Column<string>(maxLength:120,nullable:false),
            local_aggregate_id=x.Column<Guid>(nullable:true),
            contract_version=x.Column<string>(maxLength:32,nullable:false),
            payload_hash=x.Column<string>(maxLength:128,nullable:false),
            response_hash=x.Column<string>(maxLength:128,nullable:false),
            response_status=x.Column<int>(nullable:false),
            result_type=x.Column<string>(maxLength:32,nullable:false),
            response_correlation_id=x.Column<string>(maxLength:120,nullable:true),
            created_at_utc=x.Column<DateTime>(nullable:false),
            retention_until_utc=x.Column<DateTime>(nullable:false)},
            constraints:table=>{
                table.PrimaryKey("PK_webshop_processing_records",x=>x.id);
            });
        // The filter keeps only rows a worker could pick up. For example, a QUEUED row with
        // locked_until_utc set is left out until the lock is cleared.
        migrationBuilder.CreateIndex("IX_webhook_deliveries_claim","webhook_deliveries","state",filter:"state IN ('QUEUED','FAILED') AND locked_until_utc IS NULL");
        // The column order supports scanning one tenant's rows in a given state by next attempt
        // time.
        migrationBuilder.CreateIndex("IX_webhook_deliveries_queue","webhook_deliveries",new[]{"tenant_id","state","next_attempt_at_utc"});
        // When there is no order, a tenant can have only one delivery per event, whatever the
        // endpoint.
        migrationBuilder.CreateIndex("IX_webhook_deliveries_scope","webhook_deliveries",new[]{"tenant_id","event_id"},unique:true,filter:"order_id IS NULL");
        // When there is an order, the same event may go to several endpoints, but only once to
        // each endpoint.
        migrationBuilder.CreateIndex("IX_webhook_deliveries_scoped","webhook_deliveries",new[]{"tenant_id","endpoint_id","event_id"},unique:true,filter:"order_id IS NOT NULL");
        migrationBuilder.CreateIndex("IX_webhook_deliveries_tenant_id_endpoint_id","webhook_deliveries",new[]{"tenant_id","endpoint_id"});
        migrationBuilder.CreateIndex("IX_webhook_deliveries_tenant_id_order_id","webhook_deliveries",new[]{"tenant_id","order_id"});
        // A repeated key for the same tenant, operation and environment is rejected. The same key
        // is allowed under a different environment.
        migrationBuilder.CreateIndex("IX_webshop_processing_records_tenant_id_operation_type_environment_~","webshop_processing_records",new[]{"tenant_id","operation_type","environment","idempotency_key"},unique:true);
        // Lets queries find one tenant's records by retention date.
        migrationBuilder.CreateIndex("IX_webshop_processing_records_tenant_id_retention_until_utc","webshop_processing_records",new[]{"tenant_id","retention_until_utc"});
    }

    private void DownCommerceCredentialsAndDeliveries(MigrationBuilder migrationBuilder)
    {
        // None of these tables references another, so their foreign keys do not force an order
        // here. Dropping a table also removes its indexes and constraints.
        migrationBuilder.DropTable("webhook_deliveries");
        migrationBuilder.DropTable("webshop_processing_records");
        migrationBuilder.DropTable("commerce_credential_references");
    }
}
