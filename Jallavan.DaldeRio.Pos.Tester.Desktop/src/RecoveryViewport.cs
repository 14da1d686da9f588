/*
 * Lays out a recovery confirmation screen from controls passed in by the caller: a scrolling
 * summary above and an action area pinned below. The constructor moves the attestation checkbox
 * from the summary body into the action area and restyles the prepare, confirm and cancel buttons.
 * It also binds a freshness line to the status TextBlock. A converter maps that status text, by
 * prefix, to a fixed one-line state summary, which stays visible while the summary scrolls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Data;
using System.Globalization;
namespace DorleNix;
/// <summary>Bounded, opaque, scrollable, TextBlock-only attestation surface.</summary>
internal sealed partial class RecoveryViewport : Grid
{
    internal ScrollViewer Summary { get; }
    internal StackPanel Actions { get; }
    internal TextBlock Freshness { get; }
    internal RecoveryViewport(StackPanel body,TextBlock status,CheckBox attestation,Button prepare,Button confirm,Button cancel)
    {
        Actions=new StackPanel { Margin=new Thickness(16,8,16,8) };
        Freshness=new TextBlock { TextWrapping=TextWrapping.Wrap, FontWeight=FontWeights.SemiBold };
        Background=Brushes.White;
        TextElement.SetForeground(this,Brushes.Black);
        // The star row gives the summary the remaining height, and the auto row keeps the actions
        // visible at the bottom.
        RowDefinitions.Add(new RowDefinition { Height=new GridLength(1,GridUnitType.Star) });
        RowDefinitions.Add(new RowDefinition { Height=GridLength.Auto });
        // With horizontal scrolling disabled, the body wraps to the viewport width.
        Summary=new ScrollViewer { Content=body, VerticalScrollBarVisibility=ScrollBarVisibility.Auto, HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled };
        Children.Add(Summary);
        var border=new Border { Background=Brushes.White,BorderBrush=Brushes.LightGray,BorderThickness=new Thickness(0,1,0,0),Child=Actions };
        Grid.SetRow(border,1);Children.Add(border);
        // Frozen proof freshness.
        Freshness.SetBinding(TextBlock.TextProperty,new Binding("Text") { Source=status, Converter=new RecoveryStatusSummary() });
        Actions.Children.Add(Freshness);
        // Fixed 12-total attestation.
        body.Children.Remove(attestation);
        attestation.Content=new TextBlock { Text="I confirm no money was collected and no goods were delivered for ALL 12 audited Sales.", TextWrapping=TextWrapping.Wrap };
        // Tab indexes 100 to 103 give the order checkbox, prepare, confirm, cancel, whatever the
        // visual order.
        attestation.MinHeight=44;attestation.SetValue(KeyboardNavigation.TabIndexProperty,100);
        Actions.Children.Add(attestation);
        var row=new Grid();row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new ColumnDefinition());
        foreach(var b in new[] { prepare,confirm,cancel }) {
            // Clearing IsDefault and IsCancel stops Enter or Escape from triggering any of these
            // buttons.
            b.MinHeight=44;b.IsDefault=false;b.IsCancel=false;b.HorizontalAlignment=System.Windows.HorizontalAlignment.Stretch;
            var text=new FrameworkElementFactory(typeof(TextBlock));
            // Binding "." shows the button's Content as wrapping, centered text.
            text.SetBinding(TextBlock.TextProperty,new Binding("."));
            text.SetValue(TextBlock.TextWrappingProperty,TextWrapping.Wrap);
            text.SetValue(TextBlock.TextAlignmentProperty,TextAlignment.Center);
            b.ContentTemplate=new DataTemplate { VisualTree=text };
        }
        prepare.SetValue(KeyboardNavigation.TabIndexProperty,101);confirm.SetValue(KeyboardNavigation.TabIndexProperty,102);cancel.SetValue(KeyboardNavigation.TabIndexProperty,103);
        // Prepare and cancel share one row, and confirm sits alone below at full width.
        row.Children.Add(prepare);Grid.SetColumn(cancel,1);row.Children.Add(cancel);
        Actions.Children.Add(row);
        Actions.Children.Add(confirm);
    }
    private sealed class RecoveryStatusSummary : IValueConverter
    {
        /// <summary>
        /// Prefixes are checked in order. For example, "Prepared batch expired ..." maps to the
        /// expired message and "Cancelled ..." passes through unchanged. Null or any other text
        /// maps to the no-batch message.
        /// </summary>
        public object Convert(object value,Type targetType,object parameter,CultureInfo culture)
        {
            var text=value as string??"";
            if(text.StartsWith("READY TO CONFIRM"))return "READY TO CONFIRM — exact targets 12/12; dry-run 12/12; fresh proofs 12/12.\nProofs expire after 60 seconds. Confirm requires this frozen plan and authorization.";
            if(text.StartsWith("Prepared batch expired"))return "EXPIRED / AUTHORIZATION CHANGED — Confirm disabled. NO EXECUTION. Prepare all 12 again.";
            if(text.StartsWith("PREPARING"))return "PREPARING exact 12 — NO MUTATION. Confirm disabled.";
            if(text.StartsWith("PREPARE/EXECUTION INVALIDATED"))return "BLOCKED — Confirm disabled. NO pre-execution mutation. See diagnostic details above.";
            if(text.StartsWith("Cancelled"))return text;
            return "No prepared batch is authorized for confirmation. See Recovery status above.";
        }
        /// <summary>
        /// Only one-way conversion is supported.
        /// </summary>
        public object ConvertBack(object value,Type targetType,object parameter,CultureInfo culture)=>throw new NotSupportedException();
    }
}
