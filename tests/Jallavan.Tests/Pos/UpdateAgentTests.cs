/*
 * Checks the update agent shipped beside the POS build, using output folders named in the test
 * assembly's metadata. One test captures runtime metadata from the POS assembly in the tester and
 * live folders and expects the agent at the POS version. The other runs the agent with dotnet and
 * a plan file under a temporary HOME. It expects the plan to be refused and no pending status to
 * be written.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using Jallavan.Pos.Desktop.Runtime;

namespace Jallavan.Tests.Pos;

/// <summary>The update agent Jallavan.Pos.ReleaseManager in update-agent/ beside the tester POS, as the build lays it out.</summary>
public sealed class UpdateAgentTests
{
    /// <summary>
    /// Single throws unless the test assembly carries exactly one metadata attribute with that key.
    /// </summary>
    private static string Folder(string key) => typeof(UpdateAgentTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(x => x.Key == key).Value!;

    [Fact]
    public void Capture_beside_the_tester_pos_reports_the_agent_at_the_pos_version()
    {
        // As the readiness pass reads it (App.ReadinessMonitor.xaml.cs): the running POS assembly and its folder, Tester and Live.
        foreach (var folder in new[] { Folder("TesterPosDirectory"), Folder("LivePosDirectory") })
        {
            var pos = Assembly.LoadFile(Path.Combine(folder, "Jallavan.DaldeRio.Pos.Tester.Desktop.dll"));
            var telemetry = PosRuntimeMetadata.Capture(pos, folder, DateTimeOffset.UtcNow);
            // The capture must report capability UPDATE_V1, protocol 1 and an updater version
            // equal to the POS's installed version.
            Assert.Equal(("UPDATE_V1", 1, PosRuntimeMetadata.InstalledVersion(pos)), (telemetry.Capability, telemetry.ProtocolVersion, telemetry.UpdaterVersion));
        }
    }

    [Fact]
    public async Task The_agent_refuses_a_plan_that_points_at_another_binding()
    {
        var home = Directory.CreateTempSubdirectory("jallavan-agent-").FullName;
        try
        {
            var binding = Path.Combine(home, "device-binding.json");
            await File.WriteAllTextAsync(binding, "{}");
            var plan = Path.Combine(home, "pending-plan.json");
            // With the $$ prefix single braces stay literal JSON. The recorded hash is the
            // lowercase hex SHA-256 of the binding file, so it matches the file on disk.
            await File.WriteAllTextAsync(plan, $$"""{ "bindingPath": "{{binding}}", "bindingSha256": "{{Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(binding)))}}" }""");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, UseShellExecute = false };
            foreach (var argument in new[] { Path.Combine(Folder("TesterPosDirectory"), "update-agent", "Jallavan.Pos.ReleaseManager.dll"), "--action", "managed-update", "--plan", plan })
                start.ArgumentList.Add(argument);
            start.Environment["HOME"] = home;
            start.Environment.Remove("XDG_DATA_HOME");
            using var agent = Process.Start(start)!;
            // Standard error is read to the end before waiting, so a full pipe cannot stall the
            // agent; the last line holds the agent's error code.
            var errors = (await agent.StandardError.ReadToEndAsync()).Trim().Split('\n');
            await agent.WaitForExitAsync();

            Assert.Equal((1, "UPDATE_PLAN_SCOPE_INVALID"), (agent.ExitCode, errors[^1].Trim()));
            Assert.False(File.Exists(Path.Combine(home, ".local", "share", "JALLAVAN", "POS", "TESTER", "application", "pending-status.json")));
        }
        finally { Directory.Delete(home, true); }
    }
}
