/*
 * Watches every keyboard and mouse input in the process through InputManager while its window is
 * active, and collects fast bursts of scanner characters. The keys are not consumed, so they still
 * reach the focused TextBox. When a burst ends, its text and selection, or the state from the
 * captureFields snapshot, are put back. A burst ends with Enter/Tab or 110 ms of silence. Only a
 * burst that passes the speed test is handed to the `scanned` callback. Dispose must be called to
 * detach from the process-wide input hook.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace DorleNix;

internal sealed class EditorBarcodeInput : IDisposable {
    private readonly Window window;
    private readonly Func<string,Task> scanned;
    private readonly Func<Action?>? captureFields;
    private readonly DispatcherTimer timer=new(){Interval=TimeSpan.FromMilliseconds(110)};
    private string text=""; private TextBox? target; private string original=""; private int selection,length;
    private Action? restoreFields; private long start,last; private bool disposed;
    internal EditorBarcodeInput(Window window,Func<string,Task> scanned,Func<Action?>? captureFields=null){this.window=window;this.scanned=scanned;this.captureFields=captureFields;InputManager.Current.PreProcessInput+=Input;timer.Tick+=(_,_)=>{timer.Stop();Dispatch();};}
    internal void Capture(string value,long now,TextBox? focused){
        if(value.Length!=1||!Allowed(value[0])){Reset();return;}
        // A gap over 55 ms or a change of focused box starts a new burst. Keys at 0, 20 and 40 ms
        // stay together, but a key at 100 ms begins again.
        if(now-last>55||!ReferenceEquals(target,focused))Reset();
        // The restore state is taken at the first character of a burst, before any scanned key has
        // changed the box.
        if(text.Length==0){restoreFields=captureFields?.Invoke();start=now;target=focused;original=focused?.Text??"";selection=focused?.SelectionStart??0;length=focused?.SelectionLength??0;}
        text+=value;last=now;if(text.Length>128){Reset();return;}
        // Restarting the timer makes it fire 110 ms after the last character, which ends a burst
        // with no terminator.
        timer.Stop();timer.Start();
    }
    private static bool Allowed(char c)=>char.IsAsciiLetterOrDigit(c)||c is '-'or'.'or'/'or':'or'_';
    /// <summary>
    /// Requires at least 4 characters averaging 30 ms or less apart. For example, 8 characters pass
    /// only if they span at most 210 ms (30 × 7).
    /// </summary>
    internal bool Candidate=>text.Length>=4&&!(last-start>30L*(text.Length-1));
    /// <summary>
    /// Undoes what the scanned keys typed, then clears the burst before returning the code.
    /// </summary>
    internal string? Take(){if(!Candidate){Reset();return null;}var code=text;if(restoreFields is not null)restoreFields();else if(target is not null){target.Text=original;target.Select(selection,length);}Reset();return code;}
    private void Input(object? sender,PreProcessInputEventArgs e){
        if(disposed||!window.IsActive)return;
        // A mouse click abandons any burst in progress.
        if(e.StagingItem.Input is MouseButtonEventArgs){Reset();return;}
        if(e.StagingItem.Input is not KeyEventArgs{RoutedEvent:var route}||route!=Keyboard.PreviewKeyDownEvent)return;
        var args=(KeyEventArgs)e.StagingItem.Input;
        // Modifier keys such as Shift are skipped, so shifted scanner characters do not reset the
        // burst.
        if(ScannerKeyboard.IsModifier(args.Key))return;
        if(ScannerKeyboard.TryRead(args.Key,Keyboard.Modifiers,out var c)){
            // Auto-repeat key events are ignored without resetting. Environment.TickCount64 gives
            // milliseconds for the gap and speed checks.
            if(!args.IsRepeat)Capture(c.ToString(),Environment.TickCount64,Keyboard.FocusedElement as TextBox);
            return;
        }
        // Preview phase only: consume the verified scanner terminator before WPF routes it.
        if(args.Key is Key.Enter or Key.Tab&&Candidate){args.Handled=true;e.Cancel();Dispatch();return;}
        // Any other key resets the burst. Enter/Tab without a valid burst falls through to normal
        // handling and leaves the burst for the timer.
        if(args.Key is not(Key.Enter or Key.Tab))Reset();
    }

    private void Dispatch(){
        // A burst that ends while the window is inactive is discarded, not dispatched.
        if(disposed||!window.IsActive){Reset();return;}
        var code=Take();
        // The callback is queued at Input priority so it runs after the current input processing.
        // It checks disposal and window activity again before running.
        if(code is not null)_=window.Dispatcher.BeginInvoke(async()=>{if(!disposed&&window.IsActive)await scanned(code);},DispatcherPriority.Input);
    }
    private void Reset(){text=""; target=null;restoreFields=null;timer.Stop();}
    public void Dispose(){disposed=true;Reset();InputManager.Current.PreProcessInput-=Input;}
}
