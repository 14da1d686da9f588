// The update agent Jallavan.Pos.ReleaseManager. The tester POS starts it from update-agent/ with
// `--action managed-update --plan "<plan.json>"` (MainWindow.update.orchestration.cs) and closes;
// ManagedPosUpdateAgent installs the plan's candidate and restarts the POS. Exit codes: 0 updated,
// 40 rolled back (RunAsync), 1 the update was refused before it started (its failure recorded by
// RecordPreparationFailure, unless the plan itself is refused), 64 unknown arguments.
using Jallavan.Pos.Desktop;

var action = Value("--action");
var plan = Value("--plan");
if (action != "managed-update" || plan is null)
{
    Console.Error.WriteLine("usage: Jallavan.Pos.ReleaseManager --action managed-update --plan <plan.json>");
    return 64;
}
try
{
    return await ManagedPosUpdateAgent.RunAsync(plan);
}
catch (Exception error)
{
    Console.Error.WriteLine(error.Message);
    try { ManagedPosUpdateAgent.RecordPreparationFailure(plan); }
    catch (Exception refusal) { Console.Error.WriteLine(refusal.Message); }
    return 1;
}

string? Value(string name)
{
    var at = Array.IndexOf(args, name);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
}
