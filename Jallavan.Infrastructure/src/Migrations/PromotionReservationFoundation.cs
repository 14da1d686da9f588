/*
 * Rolling back this migration throws, so the schema can only move forward past it.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    public partial class PromotionReservationFoundation : Migration
    {
        /// <summary>
        /// Throwing, rather than leaving Down empty, stops a rollback with an error instead of
        /// letting it report success without reverting anything.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) => throw new NotSupportedException("Forward-only migration: Promotion quota and reservation evidence cannot be destructively rolled back.");
    }
}
