/*
 * Creates the Gazette identity and stability tables and extends the commercial audit tables; the
 * attributes tie this migration to FoundationDbContext. Up first restates three boolean columns
 * and adds three score columns to commercial_filter_audits. It then creates the new tables so that
 * every table a CreateTable foreign key names as principal already exists, and builds the
 * secondary indexes once all tables are in place. A closing group of AddForeignKey calls links
 * tables to principals that were created later or that were not linked inside CreateTable. Down
 * reverses this: dependent tables are dropped before their principals, then the added columns are
 * removed and the three boolean columns restated.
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
    [Migration("20260908093441_CommercialIntelligenceFoundation")]
    public partial class CommercialIntelligenceFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The new definition matches the old one exactly, so this alteration changes neither
            // type, nullability nor default.
            migrationBuilder.AlterColumn<bool>(
                name: "HasSignificantVariance",
                table: "ga_financial_matching_links",
                type: "boolean",
                nullable: false,
                defaultValue: false,
                oldClrType: typeof(bool),
                oldType: "boolean",
                oldDefaultValue: false);

            // commercial_learning_audits gets the same restatement, so no stored value, default or
            // nullability on that column changes, and Down issues the mirror call with the same
            // definition.
            migrationBuilder.AlterColumn<bool>(
                name: "HasSignificantVariance",
                table: "commercial_learning_audits",
                type: "boolean",
                nullable: false,
                defaultValue: false,
                oldClrType: typeof(bool),
                oldType: "boolean",
                oldDefaultValue: false);

            // IsImmutable on commercial_decision_snapshots keeps false as its database default, so
            // a row inserted without a value still stores false once this has run.
            migrationBuilder.AlterColumn<bool>(
                name: "IsImmutable",
                table: "commercial_decision_snapshots",
                type: "boolean",
                nullable: false,
                defaultValue: false,
                oldClrType: typeof(bool),
                oldType: "boolean",
                oldDefaultValue: false);

            // Existing audit rows receive 0.0 for each new score because the column is
            // non-nullable with that default.
            migrationBuilder.AddColumn<double>(
                name: "ActionEligibilityScore",
                table: "commercial_filter_audits",
                type: "double precision",
                nullable: false,
                defaultValue: 0.0);

            // NextActionScore follows the same pattern: a non-null double defaulting to 0.0.
            // Unlike the identity scores further down, no check constraint bounds it, so negative
            // or very large values are accepted.
            migrationBuilder.AddColumn<double>(
                name: "NextActionScore",
                table: "commercial_filter_audits",
                type: "double precision",
                nullable: false,
                defaultValue: 0.0);

            // ProspectingScore is the third such column. All three are added without a range check
            // and are removed together in Down.
            migrationBuilder.AddColumn<double>(
                name: "ProspectingScore",
                table: "commercial_filter_audits",
                type: "double precision",
                nullable: false,
                defaultValue: 0.0);

            // ga_canonical_identities is the principal for most tables created later: aliases,
            // reconciliation batch items, both merge decision logs, the administrative audits, the
            // merge logs and the stability audits hold foreign keys to its Id. No schema argument
            // is passed, so EF Core uses the model's default schema rather than naming one. The
            // score columns are doubles, CountryCode is nullable and limited to two characters,
            // and ReasonSummary and EvidenceSummary are required text with fixed maximum lengths.
            migrationBuilder.CreateTable(
                name: "ga_canonical_identities",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    NormalizedCanonicalKey = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false),
                    CanonicalDisplayName = table.Column<string>(type: "character varying(250)", maxLength: 250, nullable: false),
                    StableExternalIdentifier = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                    DomainName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    CountryCode = table.Column<string>(type: "character varying(2)", maxLength: 2, nullable: true),
                    MasterIdentityQuality = table.Column<double>(type: "double precision", nullable: false),
                    ConfidenceLevel = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false),
                    HardIdentityScore = table.Column<double>(type: "double precision", nullable: false),
                    SoftMatchScore = table.Column<double>(type: "double precision", nullable: false),
                    AmbiguityScore = table.Column<double>(type: "double precision", nullable: false),
                    ConflictScore = table.Column<double>(type: "double precision", nullable: false),
                    EvidenceScore = table.Column<double>(type: "double precision", nullable: false),
                    SourceReliabilityScore = table.Column<double>(type: "double precision", nullable: false),
                    FreshnessScore = table.Column<double>(type: "double precision", nullable: false),
                    LifecycleState = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    RecommendedIdentityDecision = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    ReasonSummary = table.Column<string>(type: "character varying(600)", maxLength: 600, nullable: false),
                    EvidenceSummary = table.Column<string>(type: "character varying(1200)", maxLength: 1200, nullable: false),
                    ManualReviewRequired = table.Column<bool>(type: "boolean", nullable: false),
                    ManualReviewStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    MergeRequestStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    PreviousMasterIdentifier = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                    ClusterId = table.Column<string>(type: "character varying(180)", maxLength: 180, nullable: false),
                    EngineVersion = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Id has no database default, so the writer must supply every identity key.
                    // Apart from the primary key, the only uniqueness rule on this table is the
                    // filtered unique index on StableExternalIdentifier created further down.
                    table.PrimaryKey("PK_ga_canonical_identities", x => x.Id);
                    // The recommended decision is a closed vocabulary. Adding a new decision value
                    // in the application requires a migration that widens this list, or inserts
                    // carrying the new value will fail.
                    table.CheckConstraint("ck_canonical_decision", "\"RecommendedIdentityDecision\" in ('AutoMergeAllowed','AutoSplitAllowed','ManualReviewRequired','DoNotMerge','KeepSeparate','InsufficientEvidence')");
                    // Every identity score is a percentage-style value bounded to 0 through 100
                    // inclusive. Scores on a 0 to 1 scale still pass, but out-of-range values such
                    // as 150 or -1 are rejected by the database rather than silently stored.
                    table.CheckConstraint("ck_canonical_identity_confidence_range", "\"MasterIdentityQuality\" >= 0 AND \"MasterIdentityQuality\" <= 100 AND \"HardIdentityScore\" >= 0 AND \"HardIdentityScore\" <= 100 AND \"SoftMatchScore\" >= 0 AND \"SoftMatchScore\" <= 100 AND \"AmbiguityScore\" >= 0 AND \"AmbiguityScore\" <= 100 AND \"ConflictScore\" >= 0 AND \"ConflictScore\" <= 100 AND \"EvidenceScore\" >= 0 AND \"EvidenceScore\" <= 100 AND \"SourceReliabilityScore\" >= 0 AND \"SourceReliabilityScore\" <= 100 AND \"FreshnessScore\" >= 0 AND \"FreshnessScore\" <= 100");
                    // Lifecycle states form a closed set as well. MergedAway and Archived are
                    // terminal labels here only by name; the constraint checks membership, not the
                    // order of transitions.
                    table.CheckConstraint("ck_canonical_lifecycle", "\"LifecycleState\" in ('EvidenceOnly','Candidate','StagedMaster','ActiveMaster','Disputed','MergedAway','Archived','Rejected')");
                    // A row that still needs manual review must be in Pending or
                    // OverrideRequested, and a row that does not need it must be in one of the
                    // settled states. Each status therefore agrees with the flag. Changing
                    // ManualReviewRequired without also moving ManualReviewStatus into the
                    // matching set makes the update fail.
                    table.CheckConstraint("ck_canonical_manual_review", "(\"ManualReviewRequired\" = false AND \"ManualReviewStatus\" in ('NotRequired','Approved','Rejected','Overridden','Superseded')) OR (\"ManualReviewRequired\" = true AND \"ManualReviewStatus\" in ('Pending','OverrideRequested'))");
                },
                comment: "Versioned canonical identity decisions. Evidence and source raw names remain separate. Contains no admin audit table.");

            // Each process run row carries the counters and flags of one Gazette processing
            // execution. SourceSnapshotId, BatchId and DetectionId are plain uuid columns with no
            // foreign key, so the database does not confirm that they name an existing snapshot,
            // batch or detection; the indexes below only make them searchable. CompletedAtUtc, the
            // API rate fields and ReprocessingReason are nullable, so a run row can be stored
            // without them.
            migrationBuilder.CreateTable(
                name: "ga_gazette_process_runs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    SourceId = table.Column<Guid>(type: "uuid", nullable: false),
                    SourceSnapshotId = table.Column<Guid>(type: "uuid", nullable: true),
                    BatchId = table.Column<Guid>(type: "uuid", nullable: true),
                    ProcessIdempotencyKey = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    ProcessVersion = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    FetchMode = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Status = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    StartedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CompletedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ItemsDiscovered = table.Column<int>(type: "integer", nullable: false),
                    ItemsPersisted = table.Column<int>(type: "integer", nullable: false),
                    ParseFailures = table.Column<int>(type: "integer", nullable: false),
                    OntologyFailures = table.Column<int>(type: "integer", nullable: false),
                    MappingFailures = table.Column<int>(type: "integer", nullable: false),
                    ConfidenceAverage = table.Column<double>(type: "double precision", nullable: false),
                    DetectionId = table.Column<Guid>(type: "uuid", nullable: true),
                    DetectionStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    StructuredDetected = table.Column<bool>(type: "boolean", nullable: false),
                    ApiDetected = table.Column<bool>(type: "boolean", nullable: false),
                    FflKey = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                    CadastralKey = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                    TradeNameKey = table.Column<string>(type: "character varying(180)", maxLength: 180, nullable: true),
                    GazetteNameKey = table.Column<string>(type: "character varying(180)", maxLength: 180, nullable: true),
                    GeoLocationKey = table.Column<string>(type: "character varying(180)", maxLength: 180, nullable: true),
                    ApiAvailable = table.Column<bool>(type: "boolean", nullable: false),
                    ApiRateLimit = table.Column<int>(type: "integer", nullable: true),
                    ApiRateRemaining = table.Column<int>(type: "integer", nullable: true),
                    ApiRateResetAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ReprocessingReason = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    ReparseRequired = table.Column<bool>(type: "boolean", nullable: false),
                    AuditRecordCreated = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // No check constraint is declared for this table, so keeping ItemsDiscovered,
                    // ItemsPersisted and the three failure counters consistent with one another
                    // and non-negative is left to the code that writes the run.
                    table.PrimaryKey("PK_ga_gazette_process_runs", x => x.Id);
                },
                comment: "Every Gazette process execution writes one process run record with required timings and failure counters.");

            // A source snapshot keeps the fetched payload as bytea together with its hash,
            // compression label, both sizes, content type, HTTP status and response headers.
            // ResponseHeadersJson is a string in C# but jsonb in the database, so any text written
            // to it must parse as JSON or PostgreSQL rejects the insert. BatchId is nullable, so a
            // snapshot need not belong to a stability batch.
            migrationBuilder.CreateTable(
                name: "ga_gazette_source_snapshots",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    SourceId = table.Column<Guid>(type: "uuid", nullable: false),
                    BatchId = table.Column<Guid>(type: "uuid", nullable: true),
                    SnapshotIdempotencyKey = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    ContentSha256 = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    OriginalPayload = table.Column<byte[]>(type: "bytea", nullable: false),
                    PayloadCompression = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    OriginalSizeBytes = table.Column<long>(type: "bigint", nullable: false),
                    CompressedSizeBytes = table.Column<long>(type: "bigint", nullable: false),
                    ContentType = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    HttpStatusCode = table.Column<int>(type: "integer", nullable: false),
                    ResponseHeadersJson = table.Column<string>(type: "jsonb", nullable: false),
                    SnapshotSatisfiesMinimumWindow = table.Column<bool>(type: "boolean", nullable: false),
                    SuccessfulCaptures = table.Column<int>(type: "integer", nullable: false),
                    FailedCaptures = table.Column<int>(type: "integer", nullable: false),
                    ContentHashDifferences = table.Column<int>(type: "integer", nullable: false),
                    StructureDifferences = table.Column<int>(type: "integer", nullable: false),
                    AverageStabilityScore = table.Column<int>(type: "integer", nullable: false),
                    AverageQualityScore = table.Column<int>(type: "integer", nullable: false),
                    SnapshotAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // ContentSha256 holds 64 characters, enough for a SHA-256 digest written as
                    // hexadecimal. It is indexed on its own and, together with
                    // SnapshotIdempotencyKey, by a unique index further down.
                    table.PrimaryKey("PK_ga_gazette_source_snapshots", x => x.Id);
                    // A snapshot must carry at least one payload byte, and both recorded sizes
                    // must be positive. An empty fetch cannot be stored as a zero-length snapshot
                    // and has to be represented some other way by the writer.
                    table.CheckConstraint("ck_source_snapshot_payload", "octet_length(\"OriginalPayload\") > 0 AND \"OriginalSizeBytes\" > 0 AND \"CompressedSizeBytes\" > 0");
                },
                comment: "Immutable original Gazette source. Original SHA-256 bytes are hashed again by an infrastructure adapter before persistence.");

            // A capture row holds one fetch attempt's payload and HTTP metadata along with parsing
            // signals: StructureHash, StableCandidateCount, AmbiguousZones, QualityScore and
            // whether structural parsing was triggered. BatchId is required but has no foreign key
            // to ga_gazette_stability_batches.
            migrationBuilder.CreateTable(
                name: "ga_gazette_source_snapshot_captures",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BatchId = table.Column<Guid>(type: "uuid", nullable: false),
                    ContentSha256 = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    OriginalPayload = table.Column<byte[]>(type: "bytea", nullable: false),
                    PayloadCompression = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    OriginalSizeBytes = table.Column<long>(type: "bigint", nullable: false),
                    CompressedSizeBytes = table.Column<long>(type: "bigint", nullable: false),
                    ContentType = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    HttpStatusCode = table.Column<int>(type: "integer", nullable: false),
                    ResponseHeadersJson = table.Column<string>(type: "jsonb", nullable: false),
                    StructureHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    StableCandidateCount = table.Column<int>(type: "integer", nullable: false),
                    AmbiguousZones = table.Column<int>(type: "integer", nullable: false),
                    QualityScore = table.Column<int>(type: "integer", nullable: false),
                    TriggeredStructuralParsing = table.Column<bool>(type: "boolean", nullable: false),
                    CapturedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // QualityScore, StableCandidateCount and AmbiguousZones are plain integers
                    // with no range check; for captures the database enforces only the payload and
                    // size rule.
                    table.PrimaryKey("PK_ga_gazette_source_snapshot_captures", x => x.Id);
                    // The same non-empty rule applies to each capture, which is why a failed
                    // capture is stored with a marker payload instead of an empty one.
                    table.CheckConstraint("ck_snapshot_capture_payload", "octet_length(\"OriginalPayload\") > 0 AND \"OriginalSizeBytes\" > 0 AND \"CompressedSizeBytes\" > 0");
                },
                comment: "Individual snapshot attempts inside a batch. Failed capture is represented by an immutable payload marker, not by omitting the record.");

            // A stability batch records the expected number of captures, the interval between
            // them, the minimum stable window and the stability threshold. It keeps four
            // per-capture status columns, A to D, as fixed fields rather than child rows.
            // FinalSnapshotId is nullable, so a batch row can be stored before any final snapshot
            // is named.
            migrationBuilder.CreateTable(
                name: "ga_gazette_stability_batches",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    SourceId = table.Column<Guid>(type: "uuid", nullable: false),
                    BatchIdempotencyKey = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    FinalSnapshotId = table.Column<Guid>(type: "uuid", nullable: true),
                    ExpectedCaptures = table.Column<int>(type: "integer", nullable: false),
                    IntervalSeconds = table.Column<int>(type: "integer", nullable: false),
                    MinimumStableWindowSeconds = table.Column<int>(type: "integer", nullable: false),
                    StabilityThreshold = table.Column<int>(type: "integer", nullable: false),
                    BatchVersion = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    CaptureAStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    CaptureBStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    CaptureCStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    CaptureDStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    EvidenceLevel = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    ExecutionStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    BatchStartedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    BatchCompletedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Only the window and the threshold are checked. ExpectedCaptures and
                    // IntervalSeconds accept any integer, zero and negative values included, and
                    // the four capture status columns accept any text up to 40 characters.
                    table.PrimaryKey("PK_ga_gazette_stability_batches", x => x.Id);
                    // A stability batch must observe for at least 180 seconds and require a
                    // stability threshold of at least 75. A batch configured with a shorter window
                    // or a lower threshold, for example 120 seconds or 70, is rejected at insert
                    // time.
                    table.CheckConstraint("ck_stability_batch_thresholds", "\"MinimumStableWindowSeconds\" >= 180 AND \"StabilityThreshold\" >= 75");
                },
                comment: "Evidence-based Gazette execution batch. A batch cannot be silently truncated. Staging is isolated by batch metadata and an infrastructure adapter targets the immutable batch schema.");

            // A reconciliation batch stores the totals of one run: candidates processed and how
            // many were auto-approved, sent to manual review or rejected, conflicts detected, and
            // the two thresholds the run used. FalsePositiveRate is the only nullable metric, so
            // it may be left empty while every count is required.
            migrationBuilder.CreateTable(
                name: "ga_identity_reconciliation_batches",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Domain = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    BatchIdempotencyKey = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    EngineVersion = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    MinimumClearMargin = table.Column<double>(type: "double precision", nullable: false),
                    StrongAutoMergeThreshold = table.Column<double>(type: "double precision", nullable: false),
                    CandidatesProcessed = table.Column<int>(type: "integer", nullable: false),
                    AutoApproved = table.Column<int>(type: "integer", nullable: false),
                    ManualReview = table.Column<int>(type: "integer", nullable: false),
                    Rejected = table.Column<int>(type: "integer", nullable: false),
                    ConflictsDetected = table.Column<int>(type: "integer", nullable: false),
                    FalsePositiveRate = table.Column<double>(type: "double precision", nullable: true),
                    ReconciliationStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // No check ties AutoApproved, ManualReview and Rejected to
                    // CandidatesProcessed, so the database does not verify that their sum adds up.
                    table.PrimaryKey("PK_ga_identity_reconciliation_batches", x => x.Id);
                },
                comment: "Batch metrics for conservative Gazette identity reconciliation.");

            // Each enrichment request row records what was sent to an external provider. The
            // company name, number and location inputs are all optional, while the provider name,
            // the provider's request key, the requesting user and source, and the request version
            // are required. SourceUnitId and TraceId may be null.
            migrationBuilder.CreateTable(
                name: "ga_tax_identification_enrichment_requests",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    SourceId = table.Column<Guid>(type: "uuid", nullable: false),
                    SourceUnitId = table.Column<Guid>(type: "uuid", nullable: true),
                    RequestIdempotencyKey = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    TraceId = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    InputCompanyName = table.Column<string>(type: "character varying(250)", maxLength: 250, nullable: true),
                    InputCompanyNumber = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    InputLocation = table.Column<string>(type: "character varying(250)", maxLength: 250, nullable: true),
                    ProviderRequestKey = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    ProviderName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    RequestedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    RequestorUserId = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    RequestorSource = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    RequestVersion = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false)
                },
                constraints: table =>
                {
                    // SourceId is required but has no foreign key, so the database does not
                    // confirm that the source exists.
                    table.PrimaryKey("PK_ga_tax_identification_enrichment_requests", x => x.Id);
                },
                comment: "Idempotent provider enrichment request log. Inputs are trimmed by the application service before persistence.");

            // Each reconciliation audit row records one pipeline decision: the acting user or
            // process, optional P4 and P5 scores, a risk tier, the decision and its code, and
            // hashes of the input data and evidence. IsImmutable defaults to true at the database
            // level, unlike IsImmutable on commercial_decision_snapshots, which defaults to false.
            // Snippets is a non-null PostgreSQL text array, so an empty array is stored but null
            // is refused.
            migrationBuilder.CreateTable(
                name: "ga_carry_match_reconciliation_audits",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    RunId = table.Column<Guid>(type: "uuid", nullable: true),
                    PipelineStage = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    ActorType = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    ActorId = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    P4Score = table.Column<double>(type: "double precision", nullable: true),
                    P5Score = table.Column<double>(type: "double precision", nullable: true),
                    RiskTier = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Decision = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    DecisionCode = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                    ReasonCode = table.Column<string>(type: "character varying(400)", maxLength: 120, nullable: false),
                    InputDataHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    EvidenceHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    ModelForecastImpact = table.Column<double>(type: "double precision", nullable: true),
                    SourceSnapshotHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    ManualOverride = table.Column<bool>(type: "boolean", nullable: false),
                    HumanReviewRequired = table.Column<bool>(type: "boolean", nullable: false),
                    CorrelationId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsImmutable = table.Column<bool>(type: "boolean", nullable: false, defaultValue: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Snippets = table.Column<string[]>(type: "text[]", nullable: false)
                },
                constraints: table =>
                {
                    // Decision is free text up to 40 characters with no check of its own; only
                    // DecisionCode is limited to a list. The filtered unique index on
                    // PipelineStage and Decision further down adds a per-stage limit.
                    table.PrimaryKey("PK_ga_carry_match_reconciliation_audits", x => x.Id);
                    // Decision codes are an enumerated set. Any new code emitted by the pipeline
                    // needs this list widened first.
                    table.CheckConstraint("ck_reconciliation_audit_decision_code", "\"DecisionCode\" in ('UPDATE_MATCHING_REQUIREMENTS','FLAG_FOR_MANUAL_REVIEW','REJECT_CARRY_MATCHING','NO_ACTION','FINANCIAL_MATCH_APPLIED','FINANCIAL_MATCH_PENDING')");
                    // Both scores are optional, but when present they must fall between 0 and 100
                    // inclusive. A null score passes the check.
                    table.CheckConstraint("ck_reconciliation_audit_scores", "(\"P4Score\" IS NULL OR (\"P4Score\" >= 0 AND \"P4Score\" <= 100)) AND (\"P5Score\" IS NULL OR (\"P5Score\" >= 0 AND \"P5Score\" <= 100))");
                });

            // Each alias attaches another name to one canonical identity and records the source
            // and snapshot it came from, how its confidence was measured, and its validity window.
            // SourceId and SourceSnapshotId are required uuids without foreign keys.
            // EffectiveToUtc is nullable, and no check requires it to fall after EffectiveFromUtc.
            migrationBuilder.CreateTable(
                name: "ga_canonical_identity_aliases",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CanonicalIdentityId = table.Column<Guid>(type: "uuid", nullable: false),
                    AliasNormalizedName = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false),
                    AliasDisplayName = table.Column<string>(type: "character varying(250)", maxLength: 250, nullable: false),
                    AliasType = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    SourceId = table.Column<Guid>(type: "uuid", nullable: false),
                    SourceSnapshotId = table.Column<Guid>(type: "uuid", nullable: false),
                    ConfidenceMethod = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                    ConfidenceScore = table.Column<double>(type: "double precision", nullable: false),
                    AliasQuality = table.Column<double>(type: "double precision", nullable: false),
                    EffectiveFromUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EffectiveToUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Metadata = table.Column<string>(type: "jsonb", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Metadata is required jsonb, so every alias row must carry a JSON value, and
                    // text that is not valid JSON is rejected on insert.
                    table.PrimaryKey("PK_ga_canonical_identity_aliases", x => x.Id);
                    // Restrict means a canonical identity cannot be deleted while aliases still
                    // point at it. The aliases must be removed or re-pointed first.
                    table.ForeignKey(
                        name: "FK_ga_canonical_identity_aliases_ga_canonical_identities_Canon~",
                        column: x => x.CanonicalIdentityId,
                        principalTable: "ga_canonical_identities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Alias confidence and quality share the 0 to 100 range used by the canonical
                    // identity scores.
                    table.CheckConstraint("ck_alias_confidence_range", "\"ConfidenceScore\" >= 0 AND \"ConfidenceScore\" <= 100 AND \"AliasQuality\" >= 0 AND \"AliasQuality\" <= 100");
                },
                comment: "Historical identity aliases. Aliases are accountable observations, not authority over master identity.");

            // Each process item holds one parsed output of a run: its raw and normalized text, the
            // change and event types, a pipeline status, and separate error text for the parsing,
            // ontology and mapping steps. The type, status and error columns are nullable, while
            // ItemStatus and ConfidenceScore are required.
            migrationBuilder.CreateTable(
                name: "ga_gazette_process_items",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ProcessRunId = table.Column<Guid>(type: "uuid", nullable: false),
                    RawText = table.Column<string>(type: "text", nullable: false),
                    NormalizedText = table.Column<string>(type: "text", nullable: false),
                    ChangeType = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    EventType = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    EventPipelineStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    ConfidenceScore = table.Column<double>(type: "double precision", nullable: false),
                    ItemStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    ParsingError = table.Column<string>(type: "text", nullable: true),
                    OntologyError = table.Column<string>(type: "text", nullable: true),
                    MappingError = table.Column<string>(type: "text", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // ConfidenceScore on items has no 0 to 100 check, unlike the identity and
                    // alias scores.
                    table.PrimaryKey("PK_ga_gazette_process_items", x => x.Id);
                    // Cascade removes all structured items of a run when the run row is deleted,
                    // so deleting a run also discards its parsed output.
                    table.ForeignKey(
                        name: "FK_ga_gazette_process_items_ga_gazette_process_runs_ProcessRun~",
                        column: x => x.ProcessRunId,
                        principalTable: "ga_gazette_process_runs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                },
                comment: "Structured outputs of a Gazette process run, including updates, cancellations, and risk/event items.");

            migrationBuilder.CreateTable(
                name: "ga_gazette_source_snapshot_captures",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BatchId = table.Column<Guid>(type: "uuid", nullable: false),
                    BatchIdempotencyKey = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    InitialSnapshotId = table.Column<Guid>(type: "uuid", nullable: false),
                    StableSnapshotId = table.Column<Guid>(type: "uuid", nullable: true),
                    ExpectedCaptures = table.Column<int>(type: "integer", nullable: false),
                    IntervalSeconds = table.Column<int>(type: "integer", nullable: false),
                    MinimumStableWindowSeconds = table.Column<int>(type: "integer", nullable: false),
                    StabilityThreshold = table.Column<int>(type: "integer", nullable: false),
                    BatchVersion = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    CaptureAStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    CaptureBStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    CaptureCStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    CaptureDStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    EvidenceLevel = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    ExecutionStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    StructuralProcessingTriggered = table.Column<bool>(type: "boolean", nullable: false),
                    BatchStartedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    BatchCompletedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    StagingTable = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    FinalTable = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    FinalCommitStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    RollbackStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    CaptureBStabilityScore = table.Column<int>(type: "integer", nullable: false),
                    CaptureCStabilityScore = table.Column<int>(type: "integer", nullable: false),
                    CaptureDStabilityScore = table.Column<int>(type: "integer", nullable: false),
                    StructureHashPrevious = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    StructureHashFinal = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    CanonicalHashPrevious = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    CanonicalHashFinal = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    TextHashPrevious = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    TextHashFinal = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    NumericHashPrevious = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    NumericHashFinal = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    CaptureASatisfiesMinimumStableWindow = table.Column<bool>(type: "boolean", nullable: false),
                    CaptureBSatisfiesMinimumStableWindow = table.Column<bool>(type: "boolean", nullable: false),
                    FlowTotal = table.Column<int>(type: "integer", nullable: false),
                    FlowSuccessful = table.Column<int>(type: "integer", nullable: false),
                    FlowFailed = table.Column<int>(type: "integer", nullable: false),
                    SnapshotId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ga_gazette_source_snapshot_captures", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ga_gazette_source_snapshot_captures_ga_gazette_source_snapsh~",
                        column: x => x.SnapshotId,
                        principalTable: "ga_gazette_source_snapshots",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                },
                comment: "Individual snapshot attempts inside a batch. Failed capture is represented by an immutable payload marker, not by omitting the record.");

            // Each batch item stores the decision for one candidate profile within a
            // reconciliation batch: the chosen canonical identity, an optional second-best
            // identity, and the quality, ambiguity and conflict scores recorded with the decision.
            // CandidateEntityProfileId and ExistingEntityProfileId have no foreign keys in this
            // migration.
            migrationBuilder.CreateTable(
                name: "ga_identity_reconciliation_batch_items",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ReconciliationBatchId = table.Column<Guid>(type: "uuid", nullable: false),
                    CandidateEntityProfileId = table.Column<Guid>(type: "uuid", nullable: false),
                    ExistingEntityProfileId = table.Column<Guid>(type: "uuid", nullable: true),
                    CanonicalIdentityId = table.Column<Guid>(type: "uuid", nullable: false),
                    SecondBestCanonicalIdentityId = table.Column<Guid>(type: "uuid", nullable: true),
                    ReconciliationDecision = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    LifecycleState = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    MasterIdentityQuality = table.Column<double>(type: "double precision", nullable: false),
                    AmbiguityScore = table.Column<double>(type: "double precision", nullable: false),
                    ConflictScore = table.Column<double>(type: "double precision", nullable: false),
                    RecommendedIdentityDecision = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    ManualReviewRequired = table.Column<bool>(type: "boolean", nullable: false),
                    DecisionReason = table.Column<string>(type: "character varying(600)", maxLength: 600, nullable: false)
                },
                constraints: table =>
                {
                    // Unlike ga_canonical_identities, no check constraint limits
                    // ReconciliationDecision, LifecycleState, RecommendedIdentityDecision or the
                    // three scores here, so values outside that table's lists and ranges are
                    // accepted.
                    table.PrimaryKey("PK_ga_identity_reconciliation_batch_items", x => x.Id);
                    // The chosen canonical identity is protected by Restrict, so an identity
                    // referenced by any reconciliation item cannot be deleted.
                    table.ForeignKey(
                        name: "FK_ga_identity_reconciliation_batch_items_ga_canonical_identit~",
                        column: x => x.CanonicalIdentityId,
                        principalTable: "ga_canonical_identities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // No delete action is given for the second-best reference, so the provider
                    // default applies to it rather than the explicit Restrict used for the primary
                    // reference.
                    table.ForeignKey(
                        name: "FK_ga_identity_reconciliation_batch_items_ga_canonical_identit~1",
                        column: x => x.SecondBestCanonicalIdentityId,
                        principalTable: "ga_canonical_identities",
                        principalColumn: "Id");
                    // Deleting a reconciliation batch cascades to its items, so batch metrics and
                    // their per-candidate decisions are removed together.
                    table.ForeignKey(
                        name: "FK_ga_identity_reconciliation_batch_items_ga_identity_reconcili~",
                        column: x => x.ReconciliationBatchId,
                        principalTable: "ga_identity_reconciliation_batches",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                },
                comment: "Candidate identity decision within a reconciliation batch.");

            // The company merge log keeps one decision per request key for a subject given by
            // SubjectType and SubjectId. Each row holds the decision type, whether a merge is
            // allowed, the integer stability score at decision time, the requestor and the JSON
            // evidence. Both canonical identity references are nullable, so a decision can be
            // recorded without naming an identity.
            migrationBuilder.CreateTable(
                name: "ga_company_identity_merge_decisions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    RequestIdempotencyKey = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    SubjectType = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    SubjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    AlternativeCanonicalIdentityId = table.Column<Guid>(type: "uuid", nullable: true),
                    DecisionType = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    StabilityScoreSnapshot = table.Column<int>(type: "integer", nullable: false),
                    MergeAllowed = table.Column<bool>(type: "boolean", nullable: false),
                    ReasonCode = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                    RequestorUserId = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    RequestorSource = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    ApprovalArtifactIdentifier = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    LegacyMergeAuditIdentifier = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    WeightVersionId = table.Column<Guid>(type: "uuid", nullable: true),
                    RequestVersion = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    EngineVersion = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    ExtractionRunId = table.Column<Guid>(type: "uuid", nullable: true),
                    ExtractionBatchId = table.Column<Guid>(type: "uuid", nullable: true),
                    SnapshotId = table.Column<Guid>(type: "uuid", nullable: false),
                    RequestedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    DecisionMessage = table.Column<string>(type: "character varying(800)", maxLength: 800, nullable: false),
                    EvidencesJson = table.Column<string>(type: "jsonb", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CanonicalIdentityId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    // SnapshotId is required but has no foreign key, so the database does not
                    // confirm that the snapshot exists.
                    table.PrimaryKey("PK_ga_company_identity_merge_decisions", x => x.Id);
                    // If the alternative identity is deleted, this reference is cleared to null
                    // and the decision row itself is kept.
                    table.ForeignKey(
                        name: "FK_ga_company_identity_merge_decisions_ga_canonical_identities~",
                        column: x => x.AlternativeCanonicalIdentityId,
                        principalTable: "ga_canonical_identities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // No onDelete is passed, so the key takes NoAction: PostgreSQL refuses to
                    // delete an identity still named in CanonicalIdentityId, whereas the
                    // alternative reference above is cleared instead.
                    table.ForeignKey(
                        name: "FK_ga_company_identity_merge_decisions_ga_canonical_identities~1",
                        column: x => x.CanonicalIdentityId,
                        principalTable: "ga_canonical_identities",
                        principalColumn: "Id");
                },
                comment: "Idempotent merge decision log used by stability and identity resolution. Evidence is JSON written by the application.");

            // An administrative audit row records who acted, with user id, email and role, what
            // action was taken on which entity, the state before and after as text, a
            // justification and a correlation id. PreviousStateSnapshot may be null while
            // NewStateSnapshot is required.
            migrationBuilder.CreateTable(
                name: "admin_company_merge_audits",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OperatorUserId = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    OperatorEmail = table.Column<string>(type: "character varying(320)", maxLength: 320, nullable: false),
                    OperatorRole = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    MergeDecisionId = table.Column<Guid>(type: "uuid", nullable: false),
                    Action = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    EntityType = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    EntityId = table.Column<Guid>(type: "uuid", nullable: false),
                    CanonicalIdentityId = table.Column<Guid>(type: "uuid", nullable: true),
                    PreviousStateSnapshot = table.Column<string>(type: "text", nullable: true),
                    NewStateSnapshot = table.Column<string>(type: "text", nullable: false),
                    Justification = table.Column<string>(type: "character varying(800)", maxLength: 800, nullable: false),
                    CorrelationId = table.Column<Guid>(type: "uuid", nullable: false),
                    OccurredAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // OperatorEmail allows up to 320 characters and Justification up to 800. No
                    // check limits Action or EntityType to fixed values.
                    table.PrimaryKey("PK_admin_company_merge_audits", x => x.Id);
                    // Clearing on delete keeps the administrative audit row even after its
                    // canonical identity is removed.
                    table.ForeignKey(
                        name: "FK_admin_company_merge_audits_ga_canonical_identities_Canonica~",
                        column: x => x.CanonicalIdentityId,
                        principalTable: "ga_canonical_identities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // A merge decision cannot be deleted while an administrative audit row
                    // references it.
                    table.ForeignKey(
                        name: "FK_admin_company_merge_audits_ga_company_identity_merge_decisi~",
                        column: x => x.MergeDecisionId,
                        principalTable: "ga_company_identity_merge_decisions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                },
                comment: "Separate immutable administrative audit. Rejected unauthorized actions also persist here.");

            // A canonical merge decision names a required source identity and optional target and
            // alternative identities. It keeps snapshots of master quality and stability, the
            // configuration, request and engine versions, and the JSON evidence.
            // TargetCanonicalIdentityGuid is a second target column with its own index but no
            // foreign key, while TargetCanonicalIdentityId is the one linked to the identities
            // table.
            migrationBuilder.CreateTable(
                name: "ga_canonical_identity_merge_decisions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TargetCanonicalIdentityId = table.Column<Guid>(type: "uuid", nullable: true),
                    AlternativeCanonicalIdentityId = table.Column<Guid>(type: "uuid", nullable: true),
                    CurrentMasterIdentifier = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                    RequestIdempotencyKey = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    SourceCanonicalIdentityId = table.Column<Guid>(type: "uuid", nullable: false),
                    TargetCanonicalIdentityGuid = table.Column<Guid>(type: "uuid", nullable: true),
                    DecisionType = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    ReasonCode = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                    MasterIdentityQualitySnapshot = table.Column<double>(type: "double precision", nullable: false),
                    StabilityScoreSnapshot = table.Column<double>(type: "double precision", nullable: false),
                    MergeAllowed = table.Column<bool>(type: "boolean", nullable: false),
                    RequestorUserId = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    RequestorSource = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    ApprovalArtifactIdentifier = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    LegacyMergeAuditIdentifier = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    SnapshotId = table.Column<Guid>(type: "uuid", nullable: true),
                    ImmutableBatchId = table.Column<Guid>(type: "uuid", nullable: true),
                    WeightVersionId = table.Column<Guid>(type: "uuid", nullable: true),
                    ConfigurationVersion = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    RequestVersion = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    EngineVersion = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    ExtractionRunId = table.Column<Guid>(type: "uuid", nullable: true),
                    ExtractionBatchId = table.Column<Guid>(type: "uuid", nullable: true),
                    RequestedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    DecisionMessage = table.Column<string>(type: "character varying(800)", maxLength: 800, nullable: false),
                    EvidencesJson = table.Column<string>(type: "jsonb", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // MasterIdentityQualitySnapshot and StabilityScoreSnapshot are doubles here,
                    // whereas the company merge log stores its stability snapshot as an integer.
                    table.PrimaryKey("PK_ga_canonical_identity_merge_decisions", x => x.Id);
                    // The alternative target is cleared on delete, while the source identity below
                    // is protected by Restrict. A decision therefore always keeps the identity it
                    // started from.
                    table.ForeignKey(
                        name: "FK_ga_canonical_identity_merge_decisions_ga_canonical_identiti~",
                        column: x => x.AlternativeCanonicalIdentityId,
                        principalTable: "ga_canonical_identities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_ga_canonical_identity_merge_decisions_ga_canonical_identiti1",
                        column: x => x.SourceCanonicalIdentityId,
                        principalTable: "ga_canonical_identities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // With no onDelete given, the target key uses NoAction, so PostgreSQL refuses
                    // to delete an identity still named as target; unlike the alternative
                    // reference, it is not cleared.
                    table.ForeignKey(
                        name: "FK_ga_canonical_identity_merge_decisions_ga_canonical_identity~",
                        column: x => x.TargetCanonicalIdentityId,
                        principalTable: "ga_canonical_identities",
                        principalColumn: "Id");
                },
                comment: "Idempotent merge decision log used by stability and identity resolution. Evidence is JSON written by the application.");

            // Each merge log row records one merge or split attempt. It holds before and after
            // values for the identity decision, lifecycle state, master quality and stability
            // score, the requested and resolved targets, and whether resolution was redirected.
            // The batch settings and the four capture statuses are copied into the row itself, and
            // TextHashesJson and NumericHashesJson are required jsonb values.
            migrationBuilder.CreateTable(
                name: "ga_canonical_identity_merge_logs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CanonicalIdentityId = table.Column<Guid>(type: "uuid", nullable: false),
                    SubjectType = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    SubjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    ParentMasterIdentifierBefore = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                    ParentMasterIdentifierAfter = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                    RequestedMergeTargetIdentifier = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                    ResolvedCanonicalTargetIdentifier = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                    ResolutionRedirected = table.Column<bool>(type: "boolean", nullable: false),
                    PreviousEvidenceSummary = table.Column<string>(type: "character varying(1600)", maxLength: 1600, nullable: false),
                    NewEvidenceSummary = table.Column<string>(type: "character varying(1600)", maxLength: 1600, nullable: false),
                    PreviousIdentityDecision = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    NewIdentityDecision = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    PreviousLifecycleState = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    NewLifecycleState = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    PreviousMasterQuality = table.Column<double>(type: "double precision", nullable: true),
                    NewMasterQuality = table.Column<double>(type: "double precision", nullable: false),
                    PreviousStabilityScore = table.Column<int>(type: "integer", nullable: true),
                    NewStabilityScore = table.Column<int>(type: "integer", nullable: true),
                    StagingTable = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    CommitMarker = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    BatchId = table.Column<Guid>(type: "uuid", nullable: true),
                    BatchIdempotencyKey = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    InitialSnapshotId = table.Column<Guid>(type: "uuid", nullable: false),
                    StableSnapshotId = table.Column<Guid>(type: "uuid", nullable: true),
                    ExpectedCaptures = table.Column<int>(type: "integer", nullable: false),
                    IntervalSeconds = table.Column<int>(type: "integer", nullable: false),
                    MinimumStableWindowSeconds = table.Column<int>(type: "integer", nullable: false),
                    StabilityThreshold = table.Column<int>(type: "integer", nullable: false),
                    BatchVersion = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    CaptureAStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    CaptureBStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    CaptureCStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    CaptureDStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    EvidenceLevel = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    ExecutionStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    StructuralProcessingTriggered = table.Column<bool>(type: "boolean", nullable: false),
                    BatchStartedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    BatchCompletedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    TextHashesJson = table.Column<string>(type: "jsonb", nullable: false),
                    NumericHashesJson = table.Column<string>(type: "jsonb", nullable: false),
                    CanonicalHashPrevious = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    CanonicalHashFinal = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // CanonicalIdentityId is required but has no foreign key in this table; among
                    // the canonical identity references, only SubjectId is linked to
                    // ga_canonical_identities.
                    table.PrimaryKey("PK_ga_canonical_identity_merge_logs", x => x.Id);
                    // Removing a stability batch nulls BatchId here and keeps the log entry
                    // itself.
                    table.ForeignKey(
                        name: "FK_ga_canonical_identity_merge_logs_ga_gazette_stability_batch~",
                        column: x => x.BatchId,
                        principalTable: "ga_gazette_stability_batches",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_ga_canonical_identity_merge_logs_ga_gazette_stability_batch1",
                        column: x => x.CommitMarker,
                        principalTable: "ga_gazette_stability_batches",
                        principalColumn: "BatchIdempotencyKey",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_ga_canonical_identity_merge_logs_ga_gazette_stability_bat~2",
                        column: x => x.BatchIdempotencyKey,
                        principalTable: "ga_gazette_stability_batches",
                        principalColumn: "BatchIdempotencyKey",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_ga_canonical_identity_merge_logs_ga_gazette_stability_batch~3",
                        column: x => x.InitialSnapshotId,
                        principalTable: "ga_gazette_stability_batches",
                        principalColumn: "FinalSnapshotId",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_ga_canonical_identity_merge_logs_ga_gazette_stability_batc~",
                        column: x => x.StableSnapshotId,
                        principalTable: "ga_gazette_stability_batches",
                        principalColumn: "FinalSnapshotId",
                        onDelete: ReferentialAction.SetNull);
                    // Restrict protects the subject identity of any logged merge attempt from
                    // deletion.
                    table.ForeignKey(
                        name: "FK_ga_canonical_identity_merge_logs_ga_identity_reconciliation~",
                        column: x => x.SubjectId,
                        principalTable: "ga_canonical_identities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                },
                comment: "Immutable audit of identity merge/split decision attempts. Application validates temporal coverage, watermarks, and hash comparison before accepting stable FINAL output.");

            // A stability audit ties one stable snapshot and immutable batch to a canonical
            // identity decision. It keeps the overall and component stability scores, the
            // per-capture statuses and scores, the staging and final table names, the commit and
            // rollback status, and the previous and assigned master identifiers. The override user
            // and justification are nullable, so rows without a manual override leave them empty.
            migrationBuilder.CreateTable(
                name: "ga_company_master_stability_audits",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    StableSnapshotId = table.Column<Guid>(type: "uuid", nullable: false),
                    ImmutableBatchId = table.Column<Guid>(type: "uuid", nullable: false),
                    DecisionMergeAuditId = table.Column<Guid>(type: "uuid", nullable: false),
                    CanonicalIdentityId = table.Column<Guid>(type: "uuid", nullable: false),
                    SubjectType = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    SubjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    ThresholdPolicyVersion = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    AuditEngineVersion = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    StabilityScore = table.Column<int>(type: "integer", nullable: false),
                    InitialStructureScore = table.Column<int>(type: "integer", nullable: false),
                    StructureConsistencyScore = table.Column<int>(type: "integer", nullable: false),
                    ObservationDurationScore = table.Column<int>(type: "integer", nullable: false),
                    VerificationCountScore = table.Column<int>(type: "integer", nullable: false),
                    SourceReliabilityScore = table.Column<int>(type: "integer", nullable: false),
                    StructureHashPrevious = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    StructureHashFinal = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    ChangeAnalysis = table.Column<string>(type: "character varying(12)", maxLength: 12, nullable: false),
                    DecisionGroup = table.Column<string>(type: "character varying(12)", maxLength: 12, nullable: false),
                    CaptureASatisfiesMinimumWindow = table.Column<bool>(type: "boolean", nullable: false),
                    CaptureBSatisfiesMinimumWindow = table.Column<bool>(type: "boolean", nullable: false),
                    CaptureBStabilityScore = table.Column<int>(type: "integer", nullable: true),
                    CaptureCStabilityScore = table.Column<int>(type: "integer", nullable: true),
                    CaptureDStabilityScore = table.Column<int>(type: "integer", nullable: true),
                    EvidenceLevel = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    ClassificationReason = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    StabilityBatchId = table.Column<Guid>(type: "uuid", nullable: true),
                    BatchIdempotencyKey = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    InitialSnapshotId = table.Column<Guid>(type: "uuid", nullable: false),
                    ExpectedCaptures = table.Column<int>(type: "integer", nullable: false),
                    IntervalSeconds = table.Column<int>(type: "integer", nullable: false),
                    MinimumStableWindowSeconds = table.Column<int>(type: "integer", nullable: false),
                    StabilityThreshold = table.Column<int>(type: "integer", nullable: false),
                    CaptureAStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    CaptureBStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    CaptureCStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    CaptureDStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    StagingTable = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    FinalTable = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    FinalCommitStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    RollbackStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    PreviousMasterIdentifier = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                    AssignedMasterIdentifier = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: false),
                    PreviousIdentityDecision = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    NewIdentityDecision = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    FlowVerifications = table.Column<int>(type: "integer", nullable: false),
                    FlowSuccessful = table.Column<int>(type: "integer", nullable: false),
                    FlowFailed = table.Column<int>(type: "integer", nullable: false),
                    StructureDifferences = table.Column<int>(type: "integer", nullable: false),
                    AmbiguousZones = table.Column<int>(type: "integer", nullable: false),
                    AverageStabilityScore = table.Column<int>(type: "integer", nullable: false),
                    AverageQualityScore = table.Column<int>(type: "integer", nullable: false),
                    OverridePerformedByUserId = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    OverrideJustification = table.Column<string>(type: "character varying(1200)", maxLength: 1200, nullable: true),
                    AuditedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // ChangeAnalysis and DecisionGroup are limited to 12 characters and
                    // ClassificationReason to 20, so PostgreSQL rejects longer labels with a
                    // length error instead of truncating them.
                    table.PrimaryKey("PK_ga_company_master_stability_audits", x => x.Id);
                    // The audited identity cannot be deleted while a stability audit references
                    // it.
                    table.ForeignKey(
                        name: "FK_ga_company_master_stability_audits_ga_canonical_identities~",
                        column: x => x.CanonicalIdentityId,
                        principalTable: "ga_canonical_identities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A merge decision that backs a stability audit cannot be deleted.
                    table.ForeignKey(
                        name: "FK_ga_company_master_stability_audits_ga_canonical_identity_m~",
                        column: x => x.DecisionMergeAuditId,
                        principalTable: "ga_canonical_identity_merge_decisions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // The optional batch link is cleared on batch deletion. The audit row stays in
                    // place.
                    table.ForeignKey(
                        name: "FK_ga_company_master_stability_audits_ga_gazette_stability_bat~",
                        column: x => x.StabilityBatchId,
                        principalTable: "ga_gazette_stability_batches",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_ga_company_master_stability_audits_ga_gazette_stability_bat~1",
                        column: x => x.BatchIdempotencyKey,
                        principalTable: "ga_gazette_stability_batches",
                        principalColumn: "BatchIdempotencyKey",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_ga_company_master_stability_audits_ga_gazette_stability_ba~2",
                        column: x => x.CaptureAStatus,
                        principalTable: "ga_gazette_stability_batches",
                        principalColumn: "CaptureAStatus",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_ga_company_master_stability_audits_ga_gazette_stability_bat~3",
                        column: x => x.CaptureAStatus,
                        principalTable: "ga_gazette_stability_batches",
                        principalColumn: "CaptureCStatus",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_ga_company_master_stability_audits_ga_gazette_stability_bat~4",
                        column: x => x.CaptureAStatus,
                        principalTable: "ga_gazette_stability_batches",
                        principalColumn: "CaptureDStatus",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_ga_company_master_stability_audits_ga_gazette_stability_bat~5",
                        column: x => x.InitialSnapshotId,
                        principalTable: "ga_gazette_stability_batches",
                        principalColumn: "FinalSnapshotId",
                        onDelete: ReferentialAction.Restrict);
                    // The overall stability score is bounded to 0 through 100. The component
                    // scores on this table carry no such check.
                    table.CheckConstraint("ck_company_master_stability_score", "\"StabilityScore\" >= 0 AND \"StabilityScore\" <= 100");
                },
                comment: "Immutable audit of stable Gazette snapshot used for a company identity decision. Stable snapshot is not mutable current truth.");

            // CountryCode is nullable, and a plain PostgreSQL B-tree index still contains null
            // rows, so a search for identities with no country can use it as well.
            migrationBuilder.CreateIndex(
                name: "IX_ga_canonical_identities_CountryCode",
                table: "ga_canonical_identities",
                column: "CountryCode");

            // The leading DomainName column serves filters by domain alone, and filters by domain
            // and lifecycle state together.
            migrationBuilder.CreateIndex(
                name: "IX_ga_canonical_identities_DomainName_LifecycleState",
                table: "ga_canonical_identities",
                columns: new[] { "DomainName", "LifecycleState" });

            // At most one identity may hold a given external identifier. Rows where the identifier
            // is null are excluded from the index, so any number of identities may lack one.
            migrationBuilder.CreateIndex(
                name: "IX_ga_canonical_identities_StableExternalIdentifier",
                table: "ga_canonical_identities",
                column: "StableExternalIdentifier",
                unique: true,
                filter: "\"StableExternalIdentifier\" IS NOT NULL");

            // Indexing UpdatedAtUtc supports reading recently changed identities in time order or
            // within a time range.
            migrationBuilder.CreateIndex(
                name: "IX_ga_canonical_identities_UpdatedAtUtc",
                table: "ga_canonical_identities",
                column: "UpdatedAtUtc");

            // Supports finding every identity that carries a given normalized alias name,
            // regardless of which identity it belongs to.
            migrationBuilder.CreateIndex(
                name: "IX_ga_canonical_identity_aliases_AliasNormalizedName",
                table: "ga_canonical_identity_aliases",
                column: "AliasNormalizedName");

            // This index is not unique, so the same normalized alias may be recorded more than
            // once for an identity, for example from different sources or time ranges.
            migrationBuilder.CreateIndex(
                name: "IX_ga_canonical_identity_aliases_CanonicalIdentityId_AliasNormal~",
                table: "ga_canonical_identity_aliases",
                columns: new[] { "CanonicalIdentityId", "AliasNormalizedName" });

            // This index supports finding an identity's current aliases, where EffectiveToUtc is
            // null, as well as aliases closed at a given time.
            migrationBuilder.CreateIndex(
                name: "IX_ga_canonical_identity_aliases_CanonicalIdentityId_EffectiveTo~",
                table: "ga_canonical_identity_aliases",
                columns: new[] { "CanonicalIdentityId", "EffectiveToUtc" });

            // SourceId leads, so aliases from one source, or from one snapshot of that source, can
            // be found through this index.
            migrationBuilder.CreateIndex(
                name: "IX_ga_canonical_identity_aliases_SourceId_SourceSnapshotId",
                table: "ga_canonical_identity_aliases",
                columns: new[] { "SourceId", "SourceSnapshotId" });

            // Indexing the nullable alternative reference lets PostgreSQL find the decisions to
            // clear when an identity is deleted, rather than scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_ga_canonical_identity_merge_decisions_AlternativeCanonicalId~",
                table: "ga_canonical_identity_merge_decisions",
                column: "AlternativeCanonicalIdentityId");

            // Serves filters on decision type together with the merge flag, or on decision type
            // alone, because DecisionType leads.
            migrationBuilder.CreateIndex(
                name: "IX_ga_canonical_identity_merge_decisions_DecisionType_MergeAllo~",
                table: "ga_canonical_identity_merge_decisions",
                columns: new[] { "DecisionType", "MergeAllowed" });

            // The request key is unique, so replaying the same merge request is rejected by the
            // database instead of producing a second decision.
            migrationBuilder.CreateIndex(
                name: "IX_ga_canonical_identity_merge_decisions_RequestIdempotencyKey",
                table: "ga_canonical_identity_merge_decisions",
                column: "RequestIdempotencyKey",
                unique: true);

            // Supports reading decisions by request time or within a time range.
            migrationBuilder.CreateIndex(
                name: "IX_ga_canonical_identity_merge_decisions_RequestedAtUtc",
                table: "ga_canonical_identity_merge_decisions",
                column: "RequestedAtUtc");

            // The source reference is protected by Restrict, and this index lets PostgreSQL check
            // quickly for referencing decisions when an identity delete is attempted.
            migrationBuilder.CreateIndex(
                name: "IX_ga_canonical_identity_merge_decisions_SourceCanonicalIdentit~",
                table: "ga_canonical_identity_merge_decisions",
                column: "SourceCanonicalIdentityId");

            // TargetCanonicalIdentityGuid has no foreign key, so this index serves only queries on
            // that column.
            migrationBuilder.CreateIndex(
                name: "IX_ga_canonical_identity_merge_decisions_TargetCanonicalIdentit~1",
                table: "ga_canonical_identity_merge_decisions",
                column: "TargetCanonicalIdentityGuid");

            // Indexes TargetCanonicalIdentityId, a foreign key column; PostgreSQL does not index
            // the referencing side of a foreign key by itself.
            migrationBuilder.CreateIndex(
                name: "IX_ga_canonical_identity_merge_decisions_TargetCanonicalIdentit~2",
                table: "ga_canonical_identity_merge_decisions",
                column: "TargetCanonicalIdentityId");

            // BatchId is set to null when its stability batch is deleted, and this index lets that
            // update find the affected log rows.
            migrationBuilder.CreateIndex(
                name: "IX_ga_canonical_identity_merge_logs_BatchId",
                table: "ga_canonical_identity_merge_logs",
                column: "BatchId");

            // Pairs identity with creation time, so one identity's log entries can be read in
            // chronological order.
            migrationBuilder.CreateIndex(
                name: "IX_ga_canonical_identity_merge_logs_CanonicalIdentityId_OccurredAtUtc",
                table: "ga_canonical_identity_merge_logs",
                columns: new[] { "CanonicalIdentityId", "CreatedAtUtc" });

            // Lets queries find the log entries of one identity that resolved to a given target
            // identifier.
            migrationBuilder.CreateIndex(
                name: "IX_ga_canonical_identity_merge_logs_CanonicalIdentityId_Resolut~",
                table: "ga_canonical_identity_merge_logs",
                columns: new[] { "CanonicalIdentityId", "ResolvedCanonicalTargetIdentifier" });

            migrationBuilder.CreateIndex(
                name: "IX_ga_canonical_identity_merge_logs_CommitMarker",
                table: "ga_canonical_identity_merge_logs",
                column: "CommitMarker");

            migrationBuilder.CreateIndex(
                name: "IX_ga_canonical_identity_merge_logs_InitialSnapshotId",
                table: "ga_canonical_identity_merge_logs",
                column: "InitialSnapshotId");

            migrationBuilder.CreateIndex(
                name: "IX_ga_canonical_identity_merge_logs_StableSnapshotId",
                table: "ga_canonical_identity_merge_logs",
                column: "StableSnapshotId");

            // SubjectId is the referencing column of foreign keys, so this index speeds the checks
            // PostgreSQL runs when a referenced row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ga_canonical_identity_merge_logs_SubjectId",
                table: "ga_canonical_identity_merge_logs",
                column: "SubjectId");

            // Gathers the audit rows that share one correlation id.
            migrationBuilder.CreateIndex(
                name: "IX_ga_carry_match_reconciliation_audits_CorrelationId",
                table: "ga_carry_match_reconciliation_audits",
                column: "CorrelationId");

            // Supports reading reconciliation audits by creation time or within a date range.
            migrationBuilder.CreateIndex(
                name: "IX_ga_carry_match_reconciliation_audits_CreatedAtUtc",
                table: "ga_carry_match_reconciliation_audits",
                column: "CreatedAtUtc");

            // Within the stages financial_match and carry_matching, each Decision value may appear
            // only once per stage. A second row with stage financial_match and an existing
            // Decision fails the insert, while rows of any other stage fall outside the filter and
            // are not limited. The stage names are compared exactly, so a stage written as
            // Financial_Match is not covered by this rule.
            migrationBuilder.CreateIndex(
                name: "IX_ga_carry_match_reconciliation_audits_PipelineStage_Decision",
                table: "ga_carry_match_reconciliation_audits",
                columns: new[] { "PipelineStage", "Decision" },
                unique: true,
                filter: "\"PipelineStage\" in ('financial_match', 'carry_matching')");

            // Indexes the alternative reference that is cleared when its identity is deleted,
            // matching the index on the canonical merge decision log.
            migrationBuilder.CreateIndex(
                name: "IX_ga_company_identity_merge_decisions_AlternativeCanonicalIden~",
                table: "ga_company_identity_merge_decisions",
                column: "AlternativeCanonicalIdentityId");

            // Indexes CanonicalIdentityId, whose NoAction rule makes PostgreSQL search this column
            // when an identity is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ga_company_identity_merge_decisions_CanonicalIdentityId",
                table: "ga_company_identity_merge_decisions",
                column: "CanonicalIdentityId");

            // The same one-row-per-request-key rule applies to the company merge decision log.
            migrationBuilder.CreateIndex(
                name: "IX_ga_company_identity_merge_decisions_RequestIdempotencyKey",
                table: "ga_company_identity_merge_decisions",
                column: "RequestIdempotencyKey",
                unique: true);

            // Request-time index for the company log, matching the one on the canonical log.
            migrationBuilder.CreateIndex(
                name: "IX_ga_company_identity_merge_decisions_RequestedAtUtc",
                table: "ga_company_identity_merge_decisions",
                column: "RequestedAtUtc");

            // SubjectType leads, so queries by type alone, or by type and subject id together, use
            // this index; a query by SubjectId alone cannot use the leading column.
            migrationBuilder.CreateIndex(
                name: "IX_ga_company_identity_merge_decisions_SubjectType_SubjectId",
                table: "ga_company_identity_merge_decisions",
                columns: new[] { "SubjectType", "SubjectId" });

            // Non-unique, so several stability audits may share one batch key.
            migrationBuilder.CreateIndex(
                name: "IX_ga_company_master_stability_audits_BatchIdempotencyKey",
                table: "ga_company_master_stability_audits",
                column: "BatchIdempotencyKey");

            // Indexes the Restrict-protected identity reference, so a delete check on
            // ga_canonical_identities does not scan the audits.
            migrationBuilder.CreateIndex(
                name: "IX_ga_company_master_stability_audits_CanonicalIdentityId",
                table: "ga_company_master_stability_audits",
                column: "CanonicalIdentityId");

            // Indexes the merge decision reference, which is also protected by Restrict.
            migrationBuilder.CreateIndex(
                name: "IX_ga_company_master_stability_audits_DecisionMergeAuditId",
                table: "ga_company_master_stability_audits",
                column: "DecisionMergeAuditId");

            // At most one stability audit may exist for each pair of stable snapshot and immutable
            // batch.
            migrationBuilder.CreateIndex(
                name: "IX_ga_company_master_stability_audits_FinalSnapshotId_StableSn~",
                table: "ga_company_master_stability_audits",
                columns: new[] { "StableSnapshotId", "ImmutableBatchId" },
                unique: true);

            // Supports finding the audits that started from a given initial snapshot.
            migrationBuilder.CreateIndex(
                name: "IX_ga_company_master_stability_audits_InitialSnapshotId",
                table: "ga_company_master_stability_audits",
                column: "InitialSnapshotId");

            // Indexes the optional batch link that is set to null when its batch is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ga_company_master_stability_audits_StabilityBatchId",
                table: "ga_company_master_stability_audits",
                column: "StabilityBatchId");

            // EventPipelineStatus is nullable; this index covers status filters across all runs.
            migrationBuilder.CreateIndex(
                name: "IX_ga_gazette_process_items_EventPipelineStatus",
                table: "ga_gazette_process_items",
                column: "EventPipelineStatus");

            // Indexes the cascade key so that deleting a run finds its items quickly; the
            // composite index below also starts with ProcessRunId.
            migrationBuilder.CreateIndex(
                name: "IX_ga_gazette_process_items_ProcessRunId",
                table: "ga_gazette_process_items",
                column: "ProcessRunId");

            // Serves queries for the items of one run filtered by event type.
            migrationBuilder.CreateIndex(
                name: "IX_ga_gazette_process_items_ProcessRunId_EventType",
                table: "ga_gazette_process_items",
                columns: new[] { "ProcessRunId", "EventType" });

            // BatchId on runs has no foreign key, so this index only speeds lookups.
            migrationBuilder.CreateIndex(
                name: "IX_ga_gazette_process_runs_BatchId",
                table: "ga_gazette_process_runs",
                column: "BatchId");

            // DetectionId likewise has no foreign key and is indexed for lookups only.
            migrationBuilder.CreateIndex(
                name: "IX_ga_gazette_process_runs_DetectionId",
                table: "ga_gazette_process_runs",
                column: "DetectionId");

            // This non-unique index serves lookups by key alone, across all versions.
            migrationBuilder.CreateIndex(
                name: "IX_ga_gazette_process_runs_ProcessIdempotencyKey",
                table: "ga_gazette_process_runs",
                column: "ProcessIdempotencyKey");

            // A process key may appear once per process version. Rerunning under a new version
            // inserts a new run, while repeating the same key and version is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_ga_gazette_process_runs_ProcessIdempotencyKey_ProcessVersion",
                table: "ga_gazette_process_runs",
                columns: new[] { "ProcessIdempotencyKey", "ProcessVersion" },
                unique: true);

            // Finds the runs of one source, optionally narrowed to one snapshot, because SourceId
            // leads.
            migrationBuilder.CreateIndex(
                name: "IX_ga_gazette_process_runs_SourceId_SourceSnapshotId",
                table: "ga_gazette_process_runs",
                columns: new[] { "SourceId", "SourceSnapshotId" });

            // Groups capture rows by their batch id for reads of a whole batch.
            migrationBuilder.CreateIndex(
                name: "IX_ga_gazette_source_snapshot_captures_BatchId",
                table: "ga_gazette_source_snapshot_captures",
                column: "BatchId");

            migrationBuilder.CreateIndex(
                name: "IX_ga_gazette_source_snapshot_captures_BatchIdempotencyKey",
                table: "ga_gazette_source_snapshot_captures",
                column: "BatchIdempotencyKey");

            // Content hash index for finding captures whose payload matches a known digest.
            migrationBuilder.CreateIndex(
                name: "IX_ga_gazette_source_snapshot_captures_ContentSha256",
                table: "ga_gazette_source_snapshot_captures",
                column: "ContentSha256");

            migrationBuilder.CreateIndex(
                name: "IX_ga_gazette_source_snapshot_captures_InitialSnapshotId",
                table: "ga_gazette_source_snapshot_captures",
                column: "InitialSnapshotId");

            migrationBuilder.CreateIndex(
                name: "IX_ga_gazette_source_snapshot_captures_SnapshotId",
                table: "ga_gazette_source_snapshot_captures",
                column: "SnapshotId");

            migrationBuilder.CreateIndex(
                name: "IX_ga_gazette_source_snapshot_captures_StableSnapshotId",
                table: "ga_gazette_source_snapshot_captures",
                column: "StableSnapshotId");

            // Finds snapshots by content hash, whatever key they were stored under.
            migrationBuilder.CreateIndex(
                name: "IX_ga_gazette_source_snapshots_ContentSha256",
                table: "ga_gazette_source_snapshots",
                column: "ContentSha256");

            // A lookup by key alone, not unique; the composite unique index that follows adds the
            // hash.
            migrationBuilder.CreateIndex(
                name: "IX_ga_gazette_source_snapshots_SnapshotIdempotencyKey",
                table: "ga_gazette_source_snapshots",
                column: "SnapshotIdempotencyKey");

            // A snapshot key may be stored with several different content hashes, but the same key
            // and hash pair only once. Identical content re-captured under the same key is
            // deduplicated.
            migrationBuilder.CreateIndex(
                name: "IX_ga_gazette_source_snapshots_SnapshotIdempotencyKey_ContentS~",
                table: "ga_gazette_source_snapshots",
                columns: new[] { "SnapshotIdempotencyKey", "ContentSha256" },
                unique: true);

            // This index is not unique, so the database alone does not prevent two batches from
            // sharing an idempotency key.
            migrationBuilder.CreateIndex(
                name: "IX_ga_gazette_stability_batches_BatchIdempotencyKey",
                table: "ga_gazette_stability_batches",
                column: "BatchIdempotencyKey");

            // Finds every decision made about one candidate profile across all batches.
            migrationBuilder.CreateIndex(
                name: "IX_ga_identity_reconciliation_batch_items_CandidateEntityProfil~",
                table: "ga_identity_reconciliation_batch_items",
                column: "CandidateEntityProfileId");

            // Speeds the Restrict check when a canonical identity is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ga_identity_reconciliation_batch_items_CanonicalIdentityId",
                table: "ga_identity_reconciliation_batch_items",
                column: "CanonicalIdentityId");

            // Speeds the cascade that removes a batch's items when the batch is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ga_identity_reconciliation_batch_items_ReconciliationBatchId",
                table: "ga_identity_reconciliation_batch_items",
                column: "ReconciliationBatchId");

            // Indexes the second-best reference, which uses NoAction on delete and is therefore
            // checked on every identity delete.
            migrationBuilder.CreateIndex(
                name: "IX_ga_identity_reconciliation_batch_items_SecondBestCanonicalId~",
                table: "ga_identity_reconciliation_batch_items",
                column: "SecondBestCanonicalIdentityId");

            // This reconciliation batch key is not unique either; any deduplication by key must
            // happen before insert.
            migrationBuilder.CreateIndex(
                name: "IX_ga_identity_reconciliation_batches_BatchIdempotencyKey",
                table: "ga_identity_reconciliation_batches",
                column: "BatchIdempotencyKey");

            // Enrichment requests are idempotent by key: a repeated key fails the insert rather
            // than logging a second provider call.
            migrationBuilder.CreateIndex(
                name: "IX_ga_tax_identification_enrichment_requests_RequestIdempotenc~",
                table: "ga_tax_identification_enrichment_requests",
                column: "RequestIdempotencyKey",
                unique: true);

            // This key is added after every CreateTable call because
            // ga_company_master_stability_audits is created after admin_company_merge_audits.
            // Restrict then blocks deleting a stability audit that an administrative audit row
            // names.
            migrationBuilder.AddForeignKey(
                name: "FK_admin_company_merge_audits_ga_company_master_stability_audi~",
                table: "admin_company_merge_audits",
                column: "MergeDecisionId",
                principalTable: "ga_company_master_stability_audits",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_admin_company_merge_audits_ga_gazette_stability_batches_Met~3",
                table: "admin_company_merge_audits",
                column: "MergeDecisionId",
                principalTable: "ga_gazette_stability_batches",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_ga_canonical_identity_merge_logs_ga_canonical_identity_mer~",
                table: "ga_canonical_identity_merge_logs",
                column: "SubjectId",
                principalTable: "ga_canonical_identity_merge_decisions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_ga_canonical_identity_merge_logs_ga_gazette_stability_batch~1",
                table: "ga_canonical_identity_merge_logs",
                column: "InitialSnapshotId",
                principalTable: "ga_gazette_stability_batches",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_ga_canonical_identity_merge_logs_ga_gazette_stability_batch~2",
                table: "ga_canonical_identity_merge_logs",
                column: "StableSnapshotId",
                principalTable: "ga_gazette_stability_batches",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            migrationBuilder.AddForeignKey(
                name: "FK_ga_company_master_stability_audits_ga_canonical_identity_m~3",
                table: "ga_company_master_stability_audits",
                column: "DecisionMergeAuditId",
                principalTable: "ga_canonical_identity_merge_decisions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_ga_company_master_stability_audits_ga_gazette_stability_bat~6",
                table: "ga_company_master_stability_audits",
                column: "StableSnapshotId",
                principalTable: "ga_gazette_stability_batches",
                principalColumn: "FinalSnapshotId",
                onDelete: ReferentialAction.Restrict);

            // Restrict keeps a stability batch in place while any stability audit names it as its
            // immutable batch; this column is required, unlike the StabilityBatchId link, which is
            // set to null on delete.
            migrationBuilder.AddForeignKey(
                name: "FK_ga_company_master_stability_audits_ga_gazette_stability_bat~7",
                table: "ga_company_master_stability_audits",
                column: "ImmutableBatchId",
                principalTable: "ga_gazette_stability_batches",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops run from dependents to principals: tables holding foreign keys are removed
            // before the tables they reference. For example, the administrative audits go before
            // the merge decisions and canonical identities.
            migrationBuilder.DropTable(
                name: "admin_company_merge_audits");

            // Aliases reference only canonical identities, so they can be dropped at any point
            // before that table.
            migrationBuilder.DropTable(
                name: "ga_canonical_identity_aliases");

            // Merge logs go before the stability batches, canonical identities and canonical merge
            // decisions they reference.
            migrationBuilder.DropTable(
                name: "ga_canonical_identity_merge_logs");

            // Carry match reconciliation audits have no foreign keys, so their place in this
            // sequence does not matter.
            migrationBuilder.DropTable(
                name: "ga_carry_match_reconciliation_audits");

            // Stability audits go before the canonical merge decisions and stability batches they
            // point to; the administrative audits that pointed to them are already gone.
            migrationBuilder.DropTable(
                name: "ga_company_master_stability_audits");

            // Items go before runs because of their foreign key; dropping the table does not
            // depend on the cascade rule.
            migrationBuilder.DropTable(
                name: "ga_gazette_process_items");

            migrationBuilder.DropTable(
                name: "ga_gazette_source_snapshot_captures");

            // Batch items go before reconciliation batches and canonical identities, both of which
            // they reference.
            migrationBuilder.DropTable(
                name: "ga_identity_reconciliation_batch_items");

            // Enrichment requests have no foreign keys either.
            migrationBuilder.DropTable(
                name: "ga_tax_identification_enrichment_requests");

            // Canonical merge decisions can be dropped now that the stability audits and merge
            // logs that referenced them are gone.
            migrationBuilder.DropTable(
                name: "ga_canonical_identity_merge_decisions");

            // The company merge log goes after the administrative audits that referenced it.
            migrationBuilder.DropTable(
                name: "ga_company_identity_merge_decisions");

            // Runs can be dropped once their items are gone.
            migrationBuilder.DropTable(
                name: "ga_gazette_process_runs");

            // Snapshots go after the capture table that referenced them.
            migrationBuilder.DropTable(
                name: "ga_gazette_source_snapshots");

            // Reconciliation batches go after their items.
            migrationBuilder.DropTable(
                name: "ga_identity_reconciliation_batches");

            // Canonical identities are dropped only after every table that references them has
            // gone.
            migrationBuilder.DropTable(
                name: "ga_canonical_identities");

            // Stability batches go last, after the merge logs and stability audits that referenced
            // them.
            migrationBuilder.DropTable(
                name: "ga_gazette_stability_batches");

            // Dropping these columns discards all stored scores. Reapplying Up restores the
            // columns with 0.0 in every row.
            migrationBuilder.DropColumn(
                name: "ActionEligibilityScore",
                table: "commercial_filter_audits");

            // These column drops are independent of the tables above; no constraint ties the added
            // score columns to them.
            migrationBuilder.DropColumn(
                name: "NextActionScore",
                table: "commercial_filter_audits");

            // ProspectingScore is the last of the three added columns to be removed.
            migrationBuilder.DropColumn(
                name: "ProspectingScore",
                table: "commercial_filter_audits");

            // As in Up, the old and new definitions are the same, so reverting leaves the column
            // unchanged.
            migrationBuilder.AlterColumn<bool>(
                name: "HasSignificantVariance",
                table: "ga_financial_matching_links",
                type: "boolean",
                nullable: false,
                defaultValue: false,
                oldClrType: typeof(bool),
                oldType: "boolean",
                oldNullable: false,
                oldDefaultValue: false);

            // The learning audit column is restated with its current definition, like the call
            // above.
            migrationBuilder.AlterColumn<bool>(
                name: "HasSignificantVariance",
                table: "commercial_learning_audits",
                type: "boolean",
                nullable: false,
                defaultValue: false,
                oldClrType: typeof(bool),
                oldType: "boolean",
                oldNullable: false,
                oldDefaultValue: false);

            // The final step restores IsImmutable to a definition equal to its current one,
            // leaving its default of false.
            migrationBuilder.AlterColumn<bool>(
                name: "IsImmutable",
                table: "commercial_decision_snapshots",
                type: "boolean",
                nullable: false,
                defaultValue: false,
                oldClrType: typeof(bool),
                oldType: "boolean",
                oldDefaultValue: false);
        }
    }
}
