using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    [DbContext(typeof(FoundationDbContext))]
    [Migration("20260912134722_WebshopIntegrationFoundation")]
    partial class WebshopIntegrationFoundation
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.0")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            modelBuilder.Entity("Jallavan.Infrastructure.Data.CommerceBootstrapRunEntity", b =>
                {
                    b.Property<Guid>("id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<Guid>("channel_id")
                        .HasColumnType("uuid")
                        .HasColumnName("channel_id");

                    b.Property<DateTimeOffset>("created_at")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("timestamptz")
                        .HasColumnName("created_at")
                        .HasDefaultValueSql("now()");

                    b.Property<string>("error_message")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("text")
                        .HasColumnName("error_message");

                    b.Property<DateTimeOffset>("execution_window_ends_at_utc")
                        .HasColumnType("timestamptz")
                        .HasColumnName("execution_window_ends_at_utc");

                    b.Property<DateTimeOffset>("execution_window_from_utc")
                        .HasColumnType("timestamptz")
                        .HasColumnName("execution_window_from_utc");

                    b.Property<DateTimeOffset>("execution_window_until_utc")
                        .HasColumnType("timestamptz")
                        .HasColumnName("execution_window_until_utc");

                    b.Property<string>("idempotency_key")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("idempotency_key");

                    b.Property<DateTimeOffset?>("leased_until")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("timestamptz")
                        .HasColumnName("leased_until");

                    b.Property<Guid?>("payload_id")
                        .HasColumnType("uuid")
                        .HasColumnName("payload_id");

                    b.Property<string>("payload_sha256")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("payload_sha256");

                    b.Property<string>("phase")
                        .IsRequired()
                        .HasMaxLength(96)
                        .HasColumnType("character varying(96)")
                        .HasColumnName("phase");

                    b.Property<long>("projected_bootstrap_revision")
                        .HasColumnType("bigint")
                        .HasColumnName("projected_bootstrap_revision");

                    b.Property<DateTimeOffset>("requested_at_utc")
                        .HasColumnType("timestamptz")
                        .HasColumnName("requested_at_utc");

                    b.Property<Guid>("requested_by_client_id")
                        .HasColumnType("uuid")
                        .HasColumnName("requested_by_client_id");

                    b.Property<string>("requested_then_http_method")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnType("character varying(12)")
                        .HasColumnName("requested_then_http_method");

                    b.Property<string>("requested_then_route_template")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("requested_then_route_template");

                    b.Property<string>("requested_then_schema")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("requested_then_schema");

                    b.Property<string>("requested_then_target_shape")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("requested_then_target_shape");

                    b.Property<string>("requested_then_version")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("requested_then_version");

                    b.Property<DateTimeOffset>("requested_window_ends_at_utc")
                        .HasColumnType("timestamptz")
                        .HasColumnName("requested_window_ends_at_utc");

                    b.Property<DateTimeOffset>("requested_window_from_utc")
                        .HasColumnType("timestamptz")
                        .HasColumnName("requested_window_from_utc");

                    b.Property<DateTimeOffset>("requested_window_until_utc")
                        .HasColumnType("timestamptz")
                        .HasColumnName("requested_window_until_utc");

                    b.Property<int>("schema_version")
                        .HasColumnType("integer")
                        .HasColumnName("schema_version");

                    b.Property<string>("state")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("state");

                    b.Property<Guid>("subject_id")
                        .HasColumnType("uuid")
                        .HasColumnName("subject_id");

                    b.Property<Guid>("tenant_id")
                        .HasColumnType("uuid")
                        .HasColumnName("tenant_id");

                    b.Property<DateTimeOffset>("updated_at")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("timestamptz")
                        .HasColumnName("updated_at")
                        .HasDefaultValueSql("now()");

                    b.Property<Guid>("workflow_id")
                        .HasColumnType("uuid")
                        .HasColumnName("workflow_id");

                    b.HasKey("id");

                    b.ToTable("commerce_bootstrap_runs", "jallavan", tb =>
                        {
                            tb.HasCheckConstraint("ck_commerce_bootstrap_runs_state", "state IN ('DRY_RUN','READY','RUNNING','COMPLETED','FAILED')");
                        });
                });

            modelBuilder.Entity("Jallavan.Infrastructure.Data.CommerceBootstrapRunEntity", b =>
                {
                    b.HasOne("Jallavan.Infrastructure.Data.CommerceChannelEntity", null)
                        .WithMany()
                        .HasForeignKey("tenant_id", "channel_id")
                        .HasPrincipalKey("tenant_id", "id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });
#pragma warning restore 612, 618
        }
    }
}
