using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Npgsql;
using SysEnv=System.Environment;namespace Jallavan.Infrastructure;

/// <summary>
/// Used by database tooling; without JALLAVAN_TEST_DB it falls back to the local fixture, and any
/// connection string is checked by the guard before a context is built.
/// </summary>
public sealed class DesignTimeFactory:IDesignTimeDbContextFactory<FoundationDbContext>{public FoundationDbContext CreateDbContext(string[] args){var cs=SysEnv.GetEnvironmentVariable("JALLAVAN_TEST_DB") ?? "Host=127.0.0.1;Port=55471;Database=jallavan_phase1_test;Username=jallavan_test;SSL Mode=Disable"; DevelopmentDatabaseGuard.Validate(cs); return new FoundationDbContext(new DbContextOptionsBuilder<FoundationDbContext>().UseNpgsql(cs).Options);}}
public static class DevelopmentDatabaseGuard{public static void Validate(string connection){var b=new NpgsqlConnectionStringBuilder(connection); if(b.Host!="127.0.0.1"||b.Port!=55471||!(b.Database=="jallavan_phase1_test"||b.Database=="jallavan_phase5a_upgrade_test"||b.Database=="jallavan_phase2c_seed_test")||b.Username!="jallavan_test") throw new InvalidOperationException("Migration/test tools allow only dedicated JALLAVAN loopback fixtures.");}}
