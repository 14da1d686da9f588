/*
 * An Entity Framework Core migration that adds one table of receipt line allocation records when
 * applied and removes it when rolled back. Up creates the table with its columns and primary key,
 * and Down drops that same table, so the two steps exactly undo each other. Each column is given
 * an explicit database type string instead of relying on provider defaults, which pins the stored
 * precision of every amount.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class ReceiptPrintingFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column is declared non-nullable, so each insert must supply a value for all of
            // them, including the identifier strings and the DateOnly business date. The
            // numeric(p,s) types fix how amounts are stored. For example, numeric(18,2) allows 16
            // digits before the point and 2 after, so 1234.5678 is stored rounded to 1234.57.
            // numeric(20,0) holds whole numbers only. numeric(12,3) allows at most 9 integer
            // digits.
            migrationBuilder.CreateTable(
                name: "ReceiptLineAllocationRecords",
                columns: table => new
                {
                    ReceiptAllocationId = table.Column<string>(type: "text", nullable: false),
                    ImportRunId = table.Column<string>(type: "text", nullable: false),
                    PostingBatchID = table.Column<string>(type: "text", nullable: false),
                    BatchId = table.Column<string>(type: "text", nullable: false),
                    RequestId = table.Column<string>(type: "text", nullable: false),
                    LineId = table.Column<string>(type: "text", nullable: false),
                    LineIds = table.Column<string>(type: "text", nullable: false),
                    ReceiptId = table.Column<string>(type: "text", nullable: false),
                    ExDealReceiptLineReference = table.Column<string>(type: "text", nullable: false),
                    ExDealReceiptLineIndex = table.Column<int>(type: "integer", nullable: false),
                    ManualEntryLineId = table.Column<string>(type: "text", nullable: false),
                    CreatedOperationGuid = table.Column<string>(type: "text", nullable: false),
                    FiscalCloseOperationId = table.Column<string>(type: "text", nullable: false),
                    CreatedReceiptSerial = table.Column<string>(type: "text", nullable: false),
                    CreatedReceiptNumber = table.Column<string>(type: "text", nullable: false),
                    CreatedReceiptBusinessDate = table.Column<DateOnly>(type: "date", nullable: false),
                    RouteCode = table.Column<string>(type: "text", nullable: false),
                    CustomerId = table.Column<string>(type: "text", nullable: false),
                    ExamProductID = table.Column<int>(type: "integer", nullable: false),
                    LineQuantity = table.Column<int>(type: "integer", nullable: false),
                    ValOfUnit = table.Column<int>(type: "integer", nullable: false),
                    MeasurementUnitId = table.Column<string>(type: "text", nullable: false),
                    MeasurementAmount = table.Column<decimal>(type: "numeric(12,3)", nullable: false),
                    PileUnitId = table.Column<string>(type: "text", nullable: false),
                    PileAmount = table.Column<decimal>(type: "numeric(18,6)", nullable: false),
                    NetAmount = table.Column<decimal>(type: "numeric(18,2)", nullable: false),
                    NetAmountPoint = table.Column<decimal>(type: "numeric(18,6)", nullable: false),
                    NetAmountRequestedUnit = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                    TicketValueUnitId = table.Column<string>(type: "text", nullable: false),
                    TicketName = table.Column<string>(type: "text", nullable: false),
                    TicketValue = table.Column<decimal>(type: "numeric(18,2)", nullable: false),
                    LinePriceInputModeAmountId = table.Column<string>(type: "text", nullable: false),
                    SavedPriceInputModeCode = table.Column<string>(type: "text", nullable: false),
                    SavedPriceInputModeBreakdownOnly = table.Column<bool>(type: "boolean", nullable: false),
                    DisplayUnitPrice = table.Column<decimal>(type: "numeric(18,2)", nullable: false),
                    DisplayUnitPriceDecimalPlaces = table.Column<int>(type: "integer", nullable: false),
                    NetAmountDisplayAmount = table.Column<decimal>(type: "numeric(18,2)", nullable: false),
                    SquareScriptDisplayInputAmount = table.Column<decimal>(type: "numeric(18,2)", nullable: false),
                    NetAmountMinorUnits = table.Column<decimal>(type: "numeric(20,0)", nullable: false),
                    NetAmountNonMonetaryScaleComponent = table.Column<decimal>(type: "numeric(18,6)", nullable: false),
                    SquareScript = table.Column<string>(type: "text", nullable: false),
                    NonMonetaryScale = table.Column<string>(type: "text", nullable: false),
                    ProjectionInputReference = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    // The key is the single text column ReceiptAllocationId, and inserting a
                    // second row with the same value fails. No other unique constraint, index or
                    // foreign key is declared. Repeated ReceiptId, LineId or batch values are
                    // therefore accepted, and lookups by those columns get no index from this
                    // migration.
                    table.PrimaryKey("PK_ReceiptLineAllocationRecords", x => x.ReceiptAllocationId);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops the whole table, so every stored allocation row is lost rather
            // than kept elsewhere. Because Up only creates this table, dropping it by the same
            // name restores the schema to its state before the migration.
            migrationBuilder.DropTable(
                name: "ReceiptLineAllocationRecords");
        }
    }
}
