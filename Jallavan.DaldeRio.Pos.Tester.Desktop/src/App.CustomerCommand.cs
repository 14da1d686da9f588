/*
 * Runs one customer command read as JSON from a file and writes a JSON answer to another file, and
 * keeps a cart grid scrolled to its newest line. The command method opens a session for the
 * activated device, branches on the action, and turns any failure into an error result.
 * CartAutoScroll defers scrolling to the dispatcher and uses a revision counter so only the latest
 * request acts.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using Jallavan.Application;
using Jallavan.Pos.Desktop.Runtime;
namespace DorleNix;

public partial class App : System.Windows.Application
{
    private static async Task RunCustomerCommandAsync(string input, string output)
    {
        object result;
        try
        {
            // From here on any failure, including an unknown action or a missing customer, lands
            // in the catch below, so the output file gets an error result instead of the caller
            // seeing an exception.
            var command = JsonSerializer.Deserialize<CustomerCommand>(await File.ReadAllTextAsync(input), QaJson);
            using var session = TesterCentralRuntimeSession.FromActivatedDevice();
            var customers = session.OpenCustomers(command!.TenantId, command.DeviceId);
            // One 20-second budget is shared by every awaited session call of this command.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            switch (command.Action)
            {
                case "PRODUCT_SALES":
                    // Falls back to the tax number and then to TODAY when no period is given; this
                    // case and LOOKUP write their own output shape and return, skipping the
                    // customer list.
                    var sales = await session.ReadProductSalesAsync(command.Period ?? command.TaxNumber ?? "TODAY", cancellation.Token);
                    await File.WriteAllTextAsync(output, JsonSerializer.Serialize(sales));
                    return;
                case "SAVE":
                    customers.Save(command.Customer ?? throw new ArgumentException("CUSTOMER_REQUIRED"));
                    break;
                case "RESET":
                    var stored = await session.ReadCustomerAsync(
                        (command.Customer ?? throw new ArgumentException("CUSTOMER_REQUIRED")).Id,
                        cancellation.Token);
                    customers.DiscardPending(stored);
                    break;
                case "SYNC":
                    await session.SyncCustomersAsync(customers, cancellation.Token);
                    break;
                case "LOOKUP":
                    var lookup = await session.LookupCustomerTaxAsync(command.TaxNumber ?? "", cancellation.Token);
                    await File.WriteAllTextAsync(output, JsonSerializer.Serialize(new { Data = lookup, Error = (string?)null }));
                    return;
                case "LIST":
                    break;
                default:
                    throw new ArgumentException("CUSTOMER_COMMAND_INVALID");
            }
            result = new PosCustomerResult(customers.Read(), null);
        }
        catch (Exception exception)
        {
            result = new PosCustomerResult(Array.Empty<PosCustomerLocal>(), exception.Message);
        }
        // Serializing as object writes the runtime type's members; this write is outside the try,
        // so a failure here reaches the caller.
        await File.WriteAllTextAsync(output, JsonSerializer.Serialize<object>(result));
    }
}

internal sealed class CartAutoScroll(DataGrid grid)
{
    private readonly DataGrid _grid = grid;
    /// <summary>
    /// Bumped by every Reveal and RevealEnd call; a deferred callback acts only if no later call
    /// came after it was scheduled.
    /// </summary>
    private int revision;
    public void Reveal(object item)
    {
        foreach (var line in _grid.Items.OfType<CartLine>()) line.IsLastAdded = line == item;
        int requested = ++revision;
        _grid.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new System.Action(() =>
        {
            // Example: Reveal(a) then Reveal(b) before the dispatcher is idle leaves revision at
            // 2, so a's callback holds 1 and returns; it also returns if the item has left the
            // grid.
            if (requested != revision || !_grid.Items.Contains(item)) return;
            _grid.UpdateLayout();
            _grid.SelectedItem = item;
            _grid.ScrollIntoView(item);
            _grid.UpdateLayout();
        }));
    }
    public void RevealEnd()
    {
        // Incrementing cancels any pending Reveal callback, and this scroll runs at once instead
        // of being deferred.
        revision++;
        if (_grid.Items.Count == 0) return;
        _grid.UpdateLayout();
        _grid.ScrollIntoView(_grid.Items[_grid.Items.Count - 1]);
        _grid.UpdateLayout();
    }
}
