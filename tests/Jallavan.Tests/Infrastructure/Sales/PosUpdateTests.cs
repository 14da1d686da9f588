/*
 * Checks that EfPosUpdateService accepts update stage reports only in order for one operation. A
 * tester till is activated, and a release with one update payload artifact is stored directly
 * through a context. Reports under one operation id then move the terminal's software inventory.
 * VERIFIED sent before DOWNLOADING is refused with UPDATE_OPERATION_NOT_STARTED. After
 * DOWNLOADING, VERIFIED is accepted, and the inventory row records operation, target release and
 * state.
 */
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Tests.Infrastructure.Sales;

[Collection(TestDatabase.Collection)]
public sealed class PosUpdateTests(TestDatabase database)
{
    [Fact]
    public async Task An_update_operation_starts_with_its_downloading_report_and_moves_on()
    {
        var w = new SalesWorld(database);
        var activation = DeviceHarness.Activation(w, DeviceReleaseChannel.TESTER);
        var code = await DeviceHarness.IssueAsync(w, activation, DeviceReleaseChannel.TESTER);
        var scope = await DeviceHarness.ScopeAsync(w, await DeviceHarness.ActivateAsync(w, activation, code.ActivationCode, channel: DeviceReleaseChannel.TESTER));
        var release = Guid.NewGuid();
        // The seed is saved in its own context before the service reads through separate contexts
        // from the factory.
        await using (var db = w.Db())
        {
            db.SoftwareReleases.Add(new SoftwareRelease
            {
                Id = release, Product = "JALLAVAN POS TESTER", Version = "2.0.0", Channel = "TESTER", PublishedAtUtc = w.Clock.UtcNow,
                DescriptorJson = JsonSerializer.Serialize(new SoftwareReleaseMetadata(release, "JALLAVAN POS TESTER", "2.0.0", SoftwareChannel.TESTER,
                    "win-x64", "", 1, 9, "1.0.0", "v1", "1", w.Clock.UtcNow), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            });
            db.SoftwareReleaseArtifacts.Add(new SoftwareReleaseArtifact
            {
                Id = Guid.NewGuid(), ReleaseId = release, Role = "UPDATE_PAYLOAD", FileName = "pos.zip", ContentType = "application/zip",
                Sha256 = new string('a', 64), SigningStatus = "UNSIGNED", StorageKey = "pos.zip", Bytes = 1, PublishedAtUtc = w.Clock.UtcNow
            });
            await db.SaveChangesAsync();
        }
        var updates = new EfPosUpdateService(database.Factory, w.Clock, DeviceReleaseChannel.TESTER);
        var operation = Guid.NewGuid();
        // Operation and release stay fixed while each report gets a fresh id and its own stage.
        PosUpdateReport Report(PosUpdateStage stage) => new(Guid.NewGuid(), operation, release, "1.0.0", SoftwareChannel.TESTER, stage);

        var early = await Assert.ThrowsAsync<InvalidOperationException>(() => updates.ReportAsync(scope, Report(PosUpdateStage.VERIFIED)));
        Assert.Equal("UPDATE_OPERATION_NOT_STARTED", early.Message);
        await updates.ReportAsync(scope, Report(PosUpdateStage.DOWNLOADING));
        await updates.ReportAsync(scope, Report(PosUpdateStage.VERIFIED));

        await using var check = w.Db();
        // SingleAsync requires exactly one inventory row for the device.
        var inventory = await check.TerminalSoftwareInventories.SingleAsync(x => x.DeviceId == scope.DeviceId);
        Assert.Equal((operation, release, "VERIFIED"), (inventory.ActiveOperationId, inventory.TargetReleaseId, inventory.UpdateState));
    }
}
