/*
 * Writes a JSON timeline of mouse, touch, click, enablement and countdown observations around a
 * recovery confirm button. It is active only when a test sink is supplied or an environment
 * variable is set. Attach builds an instance and calls Wire. Wire hooks the viewport at once, and
 * on Loaded also hooks the window, the global input pipeline and a one-second guard sampler;
 * Unloaded unhooks the window, the pipeline and the timer. Every observation passes through
 * Record, which filters out unrelated input, drops repeats, tracks a press across down and up, and
 * sends one serialized snapshot to the sink. Rows from Record and RecordPreparation share one
 * sequence counter, and failures while recording are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Jallavan.Infrastructure;
using Jallavan.Pos.Desktop;

namespace DorleNix;

internal sealed partial class RecoveryInteractionDiagnostics
{
    private readonly System.Windows.Controls.Button confirm;
    private readonly RecoveryViewport viewport;
    private readonly Func<object> guards;
    private readonly Action<string> sink;
    /// <summary>
    /// Incremented by both Record and RecordPreparation, so rows from either path can be ordered
    /// within one timelineId.
    /// </summary>
    private long sequence;
    /// <summary>
    /// Sticky flags: set by Record and never cleared, so later rows show whether a confirm click or
    /// callback has ever been seen.
    /// </summary>
    private bool clickObserved;
    private bool handlerEntered;
    /// <summary>
    /// Last event args object and stage recorded, used to drop the same event reaching a second
    /// handler under the same stage name.
    /// </summary>
    private RoutedEventArgs lastInput;
    private string lastInputStage;
    /// <summary>
    /// True from a down event that hits the confirm button until the next up event, so a press that
    /// drifts off the button is still followed.
    /// </summary>
    private bool downInProgress;
    private bool windowWired;
    /// <summary>
    /// Last "enabled:bucket" key seen by the timer, so CountdownChanged is written only when that
    /// key changes.
    /// </summary>
    private string lastGuardBucket;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly Guid timelineId = Guid.NewGuid();
    /// <summary>
    /// Replaced at the start of each new press, grouping the rows of one press attempt; timelineId
    /// stays fixed for the instance.
    /// </summary>
    private Guid attemptId = Guid.NewGuid();
    private RecoveryInteractionDiagnostics(RecoveryViewport viewport, System.Windows.Controls.Button confirm, Func<object> guards, Action<string> sink)
    {
        this.viewport = viewport;
        this.confirm = confirm;
        this.guards = guards;
        this.sink = sink;
    }
    /// <summary>
    /// Returns null unless a test sink is given or the variable is exactly "1", so callers must
    /// allow for a null result.
    /// </summary>
    internal static RecoveryInteractionDiagnostics Attach(RecoveryViewport viewport, System.Windows.Controls.Button confirm, Func<object> guards, Action<string> testSink = null)
    {
        if (testSink == null && Environment.GetEnvironmentVariable("JALLAVAN_RECOVERY_INPUT_DIAGNOSTICS") != "1")
        {
            return null;
        }
        var diagnostics = new RecoveryInteractionDiagnostics(viewport, confirm, guards, testSink ?? Write);
        diagnostics.Wire();
        return diagnostics;
    }
    /// <summary>
    /// Default sink: ensures a folder under local application data keyed by the release namespace,
    /// then appends the row through a new channel on every call.
    /// </summary>
    private static void Write(string json)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALLAVAN", "POS", PosReleaseIdentity.Current.Namespace);
        Directory.CreateDirectory(root);
        new ConfirmDiagnosticChannel(root).Append(json);
    }
    private void Wire()
    {
        foreach (var routedEvent in new RoutedEvent[] { Mouse.PreviewMouseDownEvent, Mouse.MouseDownEvent, Mouse.PreviewMouseUpEvent, Mouse.MouseUpEvent })
        {
            // handledEventsToo is true, so events the button or other elements already marked
            // handled are still observed.
            viewport.AddHandler(routedEvent, new MouseButtonEventHandler(OnMouseEvent), true);
        }
        foreach (var routedEvent in new RoutedEvent[] { UIElement.PreviewTouchDownEvent, UIElement.TouchDownEvent, UIElement.PreviewTouchUpEvent, UIElement.TouchUpEvent })
        {
            viewport.AddHandler(routedEvent, new EventHandler<System.Windows.Input.TouchEventArgs>(OnTouchEvent), true);
        }
        // Clicks from every button bubble here; Record keeps only those whose source is the
        // confirm button.
        viewport.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) => Record("Click", e)), true);
        // Passes no event args, so the input filters in Record do not apply and every enablement
        // change is written.
        confirm.IsEnabledChanged += (_, _) => Record("Confirm.IsEnabledChanged");
        viewport.Loaded += (_, _) =>
        {
            var window = Window.GetWindow(viewport);
            // windowWired stops a second Loaded from adding duplicate window handlers while the
            // first set is still attached.
            if (window == null || windowWired) return;
            windowWired = true;
            foreach (var routedEvent in new RoutedEvent[] { Mouse.PreviewMouseDownEvent, Mouse.MouseDownEvent, Mouse.PreviewMouseUpEvent, Mouse.MouseUpEvent })
            {
                window.AddHandler(routedEvent, new MouseButtonEventHandler(OnMouseEvent), true);
            }
            foreach (var routedEvent in new RoutedEvent[] { UIElement.PreviewTouchDownEvent, UIElement.TouchDownEvent, UIElement.PreviewTouchUpEvent, UIElement.TouchUpEvent })
            {
                window.AddHandler(routedEvent, new EventHandler<System.Windows.Input.TouchEventArgs>(OnTouchEvent), true);
            }
            // PostProcessInput sees input for the whole application; Record filters it down to
            // confirm-related events.
            InputManager.Current.PostProcessInput += OnPostProcessInput;
            var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (_, _) =>
            {
                try
                {
                    // Round-trips the guard object through JSON so a named property can be read
                    // whatever its runtime type is.
                    using var document = JsonDocument.Parse(JsonSerializer.Serialize(guards(), (JsonSerializerOptions)null));
                    var root = document.RootElement;
                    // Groups the remaining validity into five-second buckets: 23.7 becomes
                    // floor(4.74) = 4, and 19.9 becomes 3. A missing property gives 0, and a
                    // non-numeric value throws into the empty catch.
                    double bucket = root.TryGetProperty("remainingValiditySeconds", out var ttl) ? Math.Floor(ttl.GetDouble()/5) : 0;
                    // For example, "True:4". A change in either enablement or bucket produces
                    // exactly one CountdownChanged row.
                    var key = $"{confirm.IsEnabled}:{bucket}";
                    if (lastGuardBucket != key)
                    {
                        lastGuardBucket = key;
                        Record("CountdownChanged");
                    }
                } catch { }
            };
            timer.Start();
            viewport.Unloaded += (_, _) =>
            {
                timer.Stop();
                InputManager.Current.PostProcessInput -= OnPostProcessInput;
                windowWired = false;
                foreach (var routedEvent in new RoutedEvent[] { Mouse.PreviewMouseDownEvent, Mouse.MouseDownEvent, Mouse.PreviewMouseUpEvent, Mouse.MouseUpEvent })
                {
                    // A new delegate over the same method and target compares equal, so this
                    // removes the handler added on Loaded.
                    window.RemoveHandler(routedEvent, new MouseButtonEventHandler(OnMouseEvent));
                }
                foreach (var routedEvent in new RoutedEvent[] { UIElement.PreviewTouchDownEvent, UIElement.TouchDownEvent, UIElement.PreviewTouchUpEvent, UIElement.TouchUpEvent })
                {
                    window.RemoveHandler(routedEvent, new EventHandler<System.Windows.Input.TouchEventArgs>(OnTouchEvent));
                }
            };
            Record("Loaded");
        };
    }
    /// <summary>
    /// Writes one ProofTiming row per proof, each in its own try, so one failing row does not stop
    /// the rest. The guards field here carries the proof's freshness result rather than the guard
    /// object.
    /// </summary>
    internal void RecordPreparation(BatchPreparationTiming timing)
    {
        foreach (var proof in timing.Proofs)
        {
            try
            {
                var timestampUtc = DateTimeOffset.UtcNow;
                // The local shadows the field after incrementing it, so the row carries the shared
                // counter value.
                var sequence = ++this.sequence;
                sink(JsonSerializer.Serialize(new { timestampUtc, timelineId, attemptId, sequence, stage = "ProofTiming", timing.StartedAtUtc, timing.CompletedAtUtc, timing.TotalMilliseconds, timing.LocalPreparationMilliseconds, timing.ProofAcquisitionMilliseconds, timing.ValidationMilliseconds, targetSaleId = proof.TargetSaleId, requestStartedAtUtc = proof.RequestStartedAtUtc, clientReceivedAtUtc = proof.ClientReceivedAtUtc, serverCheckedAtUtc = proof.ServerCheckedAtUtc, serverValidUntilUtc = proof.ServerValidUntilUtc, roundTripMilliseconds = proof.RoundTripMilliseconds, monotonicAgeMilliseconds = proof.MonotonicAgeMilliseconds, guards = proof.FreshnessPassed, rendered = false, visualTreeCount = 0 }));
            }
            catch { }
        }
    }
    internal void Record(string stage, RoutedEventArgs e = null, System.Windows.Point? point=null, Exception error = null)
    {
        try
        {
            // Clicks from any other button are dropped before any work is done.
            if (stage == "Click" && !ReferenceEquals(e?.Source, confirm))
            {
                return;
            }
            if (stage == "Click" && ReferenceEquals(e?.Source, confirm))
            {
                clickObserved = true;
            }
            // Stage name supplied by callers; it marks both the click and the handler entry as
            // seen.
            if (stage == "ConfirmClickCallbackEntered")
            {
                clickObserved = true;
                handlerEntered = true;
            }
            var window = Window.GetWindow(viewport);
            var source = PresentationSource.FromVisual(viewport);
            var transform = source?.CompositionTarget?.TransformToDevice;
            // Button centre in viewport coordinates, used as the probe point when the caller gives
            // no input position.
            var center = confirm.TranslatePoint(new System.Windows.Point(confirm.ActualWidth/2,confirm.ActualHeight/2), viewport);
            var local = point ?? center;
            // The probe point is converted to window coordinates before hit testing, and the
            // result's parent chain is walked below.
            var hit = window?.InputHitTest(viewport.TranslatePoint(local, window));
            var parents = Parents(hit as DependencyObject);
            var ancestors = Parents(confirm);
            var actionBounds = viewport.Actions.TranslatePoint(new System.Windows.Point(0,0), viewport);
            // Inclusive edge test against the action area's rectangle in viewport coordinates.
            bool inActionBounds = local.X >= actionBounds.X && local.X <= actionBounds.X + viewport.Actions.ActualWidth && local.Y >= actionBounds.Y && local.Y <= actionBounds.Y + viewport.Actions.ActualHeight;
            bool sourceIsConfirm = ReferenceEquals(e?.Source, confirm) || ReferenceEquals(e?.OriginalSource, confirm);
            var confirmBounds = confirm.TranslatePoint(new System.Windows.Point(0,0), viewport);
            bool inConfirmBounds = local.X >= confirmBounds.X && local.X <= confirmBounds.X + confirm.ActualWidth && local.Y >= confirmBounds.Y && local.Y <= confirmBounds.Y + confirm.ActualHeight;
            // Treated as confirm-related when the confirm button is the source, the point lies
            // inside it, or it appears in the hit element's parent chain. That last check
            // serializes each parent entry and searches for the isConfirm flag.
            bool identity = sourceIsConfirm
                || inConfirmBounds
                || parents.Any(p => JsonSerializer.Serialize(p).Contains("\"isConfirm\":true"));
            bool lifecycle = identity || downInProgress;
            // Rows without event args always pass. Input rows pass only if tied to the confirm
            // button, inside the action area, or during a press in progress.
            if (e is not null && !sourceIsConfirm && !inActionBounds && !downInProgress && !parents.Any(p => JsonSerializer.Serialize(p).Contains("\"isConfirm\":true"))) return;
            // The viewport and window handlers both see one event under the same name, so the
            // second is dropped. PostProcessInput uses its own stage name and is kept.
            if (e is not null && ReferenceEquals(lastInput, e) && lastInputStage == stage) return;
            if (e is not null)
            {
                lastInput = e;
                lastInputStage = stage;
            }
            // Matches PreviewMouseDown, MouseDown, PreviewTouchDown and TouchDown. Only the first
            // qualifying down of a press starts a new attempt, so its preview and bubbling forms
            // share one attemptId.
            if ((e is MouseButtonEventArgs || e is System.Windows.Input.TouchEventArgs) && e.RoutedEvent.Name.Contains("Down") && !downInProgress && identity)
            {
                attemptId = Guid.NewGuid(); downInProgress = true;
            }
            // Any up event ends the press, even one away from the button.
            if ((e is MouseButtonEventArgs || e is System.Windows.Input.TouchEventArgs) && e.RoutedEvent.Name.Contains("Up")) downInProgress = false;
            // PointToScreen needs a presentation source, so screen points stay null when the
            // viewport is not connected to one.
            System.Windows.Point? screenPoint = source != null ? viewport.PointToScreen(local) : null;
            System.Windows.Point? confirmScreen = source != null ? confirm.PointToScreen(new System.Windows.Point(0,0)) : null;
            // confirmInHitParentChain actually holds the lifecycle value, which is identity or a
            // press in progress. disabledPathPresent skips the first ancestor, the button itself.
            // The dpi values are device scale factors, such as 1.5 at 150 percent scaling.
            var record = new
            {
                timestampUtc = DateTimeOffset.UtcNow,
                timelineId,
                attemptId,
                sequence = ++sequence,
                elapsedMilliseconds = clock.Elapsed.TotalMilliseconds,
                stage,
                clickObserved,
                handlerEntered,
                routedEvent = e?.RoutedEvent?.Name,
                handled = e?.Handled,
                timestamp = (e as InputEventArgs)?.Timestamp,
                inputKind = e is System.Windows.Input.TouchEventArgs ? "TOUCH" : e is MouseButtonEventArgs ? "MOUSE" : null,
                devicePointId = (e as System.Windows.Input.TouchEventArgs)?.TouchDevice.Id,
                changedButton = (e as MouseButtonEventArgs)?.ChangedButton.ToString(),
                focused = window?.IsActive,
                originalSource = Describe(e?.OriginalSource),
                source = Describe(e?.Source),
                hitTestResult = Describe(hit),
                visualParents = parents.Take(5),
                logicalCommandAncestors = ancestors.Take(5),
                confirmInHitParentChain = lifecycle,
                confirmInBounds = inConfirmBounds,
                disabledPathPresent = ancestors.Skip(1).Any(p => JsonSerializer.Serialize(p).Contains("\"IsEnabled\":false") || JsonSerializer.Serialize(p).Contains("\"IsHitTestVisible\":false")),
                confirmInActionBounds = inActionBounds,
                confirmState = new
                {
                    enabled = confirm.IsEnabled,
                    hitTestVisible = confirm.IsHitTestVisible,
                    visibility = confirm.Visibility.ToString(),
                    visible = confirm.IsVisible,
                    width = confirm.ActualWidth,
                    height = confirm.ActualHeight,
                    isPressed = confirm.IsPressed,
                    captured = confirm.IsMouseCaptured,
                    keyboardFocused = confirm.IsKeyboardFocused,
                    windowPoint = window is null ? (System.Windows.Point?)null : confirm.TranslatePoint(new System.Windows.Point(0,0), window),
                    screenPoint = confirmScreen
                },
                pointer = new { x = local.X, y = local.Y },
                screenPoint,
                pointSource = point.HasValue ? "INPUT_EVENT" : "OBSERVATION_CENTER",
                dpi = new { x = transform?.M11, y = transform?.M22 },
                focusOwner = Describe(Keyboard.FocusedElement),
                captureOwner = Describe(Mouse.Captured),
                captures = confirm.TouchesCaptured.Select(t => t.Id).ToArray(),
                adorners = AdornerLayer.GetAdornerLayer(confirm)?.GetAdorners(confirm)?.Length ?? 0,
                dispatcher = new { valid = viewport.Dispatcher.CheckAccess(), threadId = Environment.CurrentManagedThreadId, shutDown = viewport.Dispatcher.HasShutdownStarted },
                publicGuards = guards(),
                errorType = error?.GetType().FullName,
                errorHResult = error?.HResult,
                rendered = false,
                visualTreeCount = 0
            };
            sink(JsonSerializer.Serialize(record));
        }
        catch { }
    }
    /// <summary>
    /// Returns the node first, then up to 31 ancestors, 32 entries at most. Visual and Visual3D
    /// nodes climb the visual tree and other nodes climb the logical tree. A null node gives an
    /// empty array.
    /// </summary>
    private object[] Parents(DependencyObject node)
    {
        var parents=new List<object>();
        for(int depth=0;node!=null&&depth<32;depth++)
        {
            // UIElements carry the isConfirm, enablement and visibility flags that Record searches
            // for in serialized text.
            parents.Add(node is UIElement element?new{Type=node.GetType().Name,isConfirm=ReferenceEquals(node,confirm),IsEnabled=element.IsEnabled,IsHitTestVisible=element.IsHitTestVisible,visible=element.IsVisible,visibility=element.Visibility.ToString()}:new{Type=node.GetType().Name});
            node=node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D?VisualTreeHelper.GetParent(node):LogicalTreeHelper.GetParent(node);
        }
        return parents.ToArray();
    }
    /// <summary>
    /// Names the two watched elements by role; any other object gives its type name, and null gives
    /// null.
    /// </summary>
    private string Describe(object element)
    {
        if (ReferenceEquals(element, confirm)) return "RecoveryConfirm";
        if (ReferenceEquals(element, viewport)) return "RecoveryViewport";
        return element?.GetType().Name;
    }
    private void OnMouseEvent(object sender, MouseButtonEventArgs e)
    {
        // The position is taken relative to the viewport, which is the frame the bounds checks in
        // Record use.
        Record(e.RoutedEvent.Name, e, e.GetPosition(viewport));
    }
    private void OnTouchEvent(object sender, System.Windows.Input.TouchEventArgs e)
    {
        Record(e.RoutedEvent.Name, e, e.GetTouchPoint(viewport).Position);
    }
    /// <summary>
    /// Only mouse button and touch input from the staging area is recorded; keyboard, move and
    /// other input passes by.
    /// </summary>
    private void OnPostProcessInput(object s, ProcessInputEventArgs e)
    {
        if (e.StagingItem.Input is MouseButtonEventArgs mouse)
        {
            Record("PostProcessInput", mouse, mouse.GetPosition(viewport));
            return;
        }
        if (e.StagingItem.Input is System.Windows.Input.TouchEventArgs touch) Record("PostProcessInput", touch, touch.GetTouchPoint(viewport).Position);
    }
}
