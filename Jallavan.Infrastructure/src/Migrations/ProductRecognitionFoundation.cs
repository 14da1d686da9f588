/*
 * Registers an Entity Framework Core migration for FoundationDbContext whose Down step refuses to
 * run, so the schema can only move forward.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NpgsqlTypes;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    [DbContext(typeof(FoundationDbContext))]
    [Migration("20260907084733_ProductRecognitionFoundation")]
    /// <inheritdoc />
    public partial class ProductRecognitionFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting past this migration fails here with NotSupportedException, so undoing its
            // changes needs a new forward migration.
            throw new NotSupportedException("Forward-only migration. Create a reviewed compensating migration instead.");
        }
    }
}
