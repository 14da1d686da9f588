/*
 * A WPF dialog, built entirely in code, takes a one-time activation code and a device label and
 * binds this installation through DeviceActivationCoordinator. Typing a code starts a delayed
 * preview that can fill in a suggested label unless the user has already typed their own. Both
 * buttons run the same activation routine, which differs only in the purpose it passes: a new
 * device or a transfer/replacement. Failures reach the screen and the local log only as short
 * codes filtered by SafeCode and ActivationLocalAudit. On success the dialog result is set to true
 * and the window closes.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Pos.Desktop;

public sealed class DeviceFirstRunWindow : Window
{
    private readonly TextBox code=new() { Height=42, FontSize=17, Margin=new Thickness(0,6,0,14) };
    private readonly TextBox label=new() { Height=42, FontSize=16, Text="" , Margin=new Thickness(0,6,0,14)};
    private readonly TextBlock message=new() { TextWrapping=TextWrapping.Wrap, Foreground=new SolidColorBrush(Color.FromRgb(40,94,156)), Margin=new Thickness(0,0,0,12) };
    private readonly Button activate=new() { Content="ACTIVATE NEW POS", Height=46, MinWidth=190, Background=new SolidColorBrush(Color.FromRgb(215,25,32)), Foreground=Brushes.White };
    private readonly Button transfer=new() { Content="TRANSFER / REPLACE", Height=46, MinWidth=190, Margin=new Thickness(10,0,0,0) };
    /// <summary>
    /// Each preview cancels and replaces this source, so only the request for the most recent code
    /// change can update the screen.
    /// </summary>
    private CancellationTokenSource? previewCancellation;
    /// <summary>
    /// Set while the code itself writes a suggested label, so the label's TextChanged handler does
    /// not count that write as a user edit.
    /// </summary>
    private bool applyingSuggestion;
    /// <summary>
    /// Becomes true on the first user edit of the label. After that, a preview overwrites the label
    /// only if it is blank.
    /// </summary>
    private bool labelEdited;

    public DeviceFirstRunWindow()
    {
        Title="JALLAVAN POS Tester Setup"; Width=720; Height=570; WindowStartupLocation=WindowStartupLocation.CenterOwner; ResizeMode=ResizeMode.NoResize; Background=Brushes.White;
        var root=new Grid{Margin=new Thickness(42)}; root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto}); root.RowDefinitions.Add(new RowDefinition()); root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        var header=new StackPanel(); header.Children.Add(new TextBlock{Text="JALLAVAN POS TESTER", FontSize=29, FontWeight=FontWeights.Bold, Foreground=new SolidColorBrush(Color.FromRgb(215,25,32))});
        header.Children.Add(new TextBlock{Text="FIRST-RUN DEVICE ACTIVATION", FontSize=15, FontWeight=FontWeights.SemiBold, Margin=new Thickness(0,5,0,0)}); header.Children.Add(new TextBlock{Text="TEST ENVIRONMENT  •  api.test.central.example", Foreground=new SolidColorBrush(Color.FromRgb(140,23,66)), FontWeight=FontWeights.Bold, Margin=new Thickness(0,7,0,22)}); Grid.SetRow(header,0); root.Children.Add(header);
        var content=new StackPanel(); message.Text="HU: Illessze be az egyszer használatos kódot; a Tester Central javasolja a következő szabad POS-nevet.\nVI: Dán mã một lần; Tester Central sẽ đề xuất tên POS trống tiếp theo.";
        content.Children.Add(message); content.Children.Add(new TextBlock{Text="One-time activation code / Egyszer használatos aktiválási kód", FontWeight=FontWeights.SemiBold}); content.Children.Add(code); content.Children.Add(new TextBlock{Text="Device label / Tên thiết bị", FontWeight=FontWeights.SemiBold}); content.Children.Add(label);
        var info=new Border{Background=new SolidColorBrush(Color.FromRgb(238,245,255)), CornerRadius=new CornerRadius(8), Padding=new Thickness(14),Child=new TextBlock{Text="TESTER ONLY • api.test.central.example\nHU: Az ACTIVATE NEW POS új terminálhoz való. A TRANSFER / REPLACE visszavonja a korábbi Tester eszközt csak a sikeres befejezéskor.\nVI: ACTIVATE NEW POS dành cho terminal mới. TRANSFER / REPLACE chỉ thu hồi thiết bị Tester cũ sau khi hoàn tất thành công.",TextWrapping=TextWrapping.Wrap}};
        content.Children.Add(info); Grid.SetRow(content,1);root.Children.Add(content);
        var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right}; activate.Click+=async(_,_)=>await Activate(false);transfer.Click+=async(_,_)=>await Activate(true); buttons.Children.Add(activate);buttons.Children.Add(transfer); Grid.SetRow(buttons,2);root.Children.Add(buttons);Content=root;
        // Any change to the code box, including clearing it, restarts PreviewSuggestion and so
        // cancels any pending preview.
        label.TextChanged += (_, _) => { if(!applyingSuggestion) labelEdited=true; }; code.TextChanged += async(_,_)=>await PreviewSuggestion();
    }

    /// <summary>
    /// Waits until the code has gone 300 ms without a change before asking the coordinator for the
    /// terminal code and the suggested label. Codes shorter than 40 characters after trimming are
    /// never sent. Cancellations caused by this method's own token are swallowed silently. Any
    /// other error is shown in red through SafeCode.
    /// </summary>
    private async Task PreviewSuggestion()
    {
        previewCancellation?.Cancel();previewCancellation?.Dispose();previewCancellation=new CancellationTokenSource(); var ct=previewCancellation.Token;
        // The check comes after the cancellation, so cutting the code below 40 characters also
        // stops a preview that is already running.
        var value=code.Text.Trim(); if(value.Length<40)return;
        try { await Task.Delay(300,ct); var identity=PosReleaseIdentity.Current; var coordinator=new DeviceActivationCoordinator(new WindowsDeviceKeyStore(identity),new WindowsDeviceCredentialStore(identity),new WindowsOfflineDataKeyStore(),identity);
            var preview=await coordinator.PreviewAsync(PosOperationalPaths.CentralUri(PosReleaseIdentity.Current),PosOperationalPaths.AuthorityHost(PosReleaseIdentity.Current),value,ct);
            // The flag wraps the assignment because setting Text raises TextChanged at once,
            // before the next statement runs.
            if(!labelEdited || string.IsNullOrWhiteSpace(label.Text)) { applyingSuggestion=true; label.Text=preview.SuggestedDeviceLabel; applyingSuggestion=false; }
            message.Foreground=new SolidColorBrush(Color.FromRgb(40,94,156));message.Text="Tester Central: "+preview.TerminalCode+" · javasolt név / tên đề xuất: "+preview.SuggestedDeviceLabel;
        }
        catch(OperationCanceledException)when(ct.IsCancellationRequested){}catch(Exception error){ message.Foreground=new SolidColorBrush(Color.FromRgb(181,22,44));message.Text="Activation code preview: "+SafeCode(error); }
    }

    /// <summary>
    /// Both buttons are disabled while this runs, so a second click cannot start a parallel
    /// activation. They are enabled again only on failure, because success closes the window.
    /// </summary>
    private async Task Activate(bool replacement)
    {
        if(string.IsNullOrWhiteSpace(code.Text)||string.IsNullOrWhiteSpace(label.Text)) { SetError("Activation code and device label are required."); return; }
        activate.IsEnabled=transfer.IsEnabled=false;message.Foreground=new SolidColorBrush(Color.FromRgb(40,94,156));
        message.Text = replacement ? "Securely transferring the Tester binding…" : "Securely activating this Tester POS…";
        try
        {
            var identity=PosReleaseIdentity.Current;
            var installationId=DeviceFirstRunState.GetOrCreateInstallationId();
            // The runtime instance id is derived from the stored installation id, so both values
            // stay tied to the same installation.
            var runtimeInstanceId="DEVICE-"+installationId;
            var coordinator=new DeviceActivationCoordinator(new WindowsDeviceKeyStore(identity),new WindowsDeviceCredentialStore(identity),new WindowsOfflineDataKeyStore(),identity);
            var purpose=replacement?DeviceActivationPurpose.TRANSFER_REPLACEMENT:DeviceActivationPurpose.NEW_DEVICE;
            // The code is trimmed here just as it is in the preview. The label is trimmed too, and
            // the binding path and purpose are passed to the coordinator.
            await coordinator.ActivateAsync(PosOperationalPaths.CentralUri(PosReleaseIdentity.Current),PosOperationalPaths.AuthorityHost(identity),code.Text.Trim(),runtimeInstanceId,installationId,label.Text.Trim(),
                DeviceFirstRunState.BindingPath,purpose);
            // This success entry is written only after ActivateAsync returns without throwing.
            ActivationLocalAudit.Write("activation", replacement ? "TRANSFER_COMPLETED" : "NEW_DEVICE_COMPLETED");
            DialogResult=true;Close();
        }
        catch(Exception error){ var code=SafeCode(error);ActivationLocalAudit.Write("activation",code);SetError("Activation was not completed. Reference: "+code);activate.IsEnabled=transfer.IsEnabled=true; }
    }

    private void SetError(string value){ message.Foreground=new SolidColorBrush(Color.FromRgb(181,22,44));message.Text=value; }

    /// <summary>
    /// Returns the exception message unchanged only if it has 1 to 80 characters, all ASCII
    /// letters, digits, hyphens or underscores. For example, "AUTH_EXPIRED" comes back as is, while
    /// an empty message or "Timeout occurred", which contains a space, becomes
    /// TESTER_ACTIVATION_FAILED.
    /// </summary>
    internal static string SafeCode(Exception error)
    {
        var value=error.Message;
        return value.Length>0&&value.Length<=80&&value.All(c=>char.IsAsciiLetterOrDigit(c)||c=='-'||c=='_') ? value : "TESTER_ACTIVATION_FAILED";
    }
}

/// <summary>
/// Appends one line per event to activation-events.log under DeviceFirstRunState.DataRoot, creating
/// the folder first and writing UTF-8 without a byte-order mark.
/// </summary>
internal static class ActivationLocalAudit
{
    public static void Write(string stage,string result)
    { try { Directory.CreateDirectory(DeviceFirstRunState.DataRoot);
        // Each line is a UTC round-trip ISO 8601 timestamp followed by the stage and the result,
        // separated by pipes. Filtering the fields keeps any pipe out of them.
        string line=$"{DateTimeOffset.UtcNow:O}|stage={Safe(stage)}|result={Safe(result)}"+Environment.NewLine;
        File.AppendAllText(Path.Combine(DeviceFirstRunState.DataRoot,"activation-events.log"),line,new UTF8Encoding(false));
      } catch { /* audit must not expose details or block recovery */ } }
    /// <summary>
    /// Unlike SafeCode, this drops disallowed characters instead of replacing the whole value, then
    /// cuts the result to 100 characters. For example, "a b|c" becomes "abc".
    /// </summary>
    private static string Safe(string value)=>new(value.Where(c=>char.IsAsciiLetterOrDigit(c)||c=='-'||c=='_').Take(100).ToArray());
}
