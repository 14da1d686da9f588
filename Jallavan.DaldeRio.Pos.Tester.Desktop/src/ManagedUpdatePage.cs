/*
 * A WPF panel for managed updates: a heading, three text blocks for summary, progress detail and
 * permission message, then a check button and an apply button whose clicks call the callbacks
 * passed in. SetState rewrites all the text and decides whether apply can be pressed, so callers
 * push each new state through it after the constructor has built the layout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
namespace DorleNix;
/// <summary>Managed-update presentation state with check and start commands.</summary>
internal sealed class ManagedUpdatePage : StackPanel
{
    private readonly TextBlock summary=new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,16,0,16)};
    private readonly TextBlock progress=new(){TextWrapping=TextWrapping.Wrap};
    private readonly TextBlock permission=new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,8)};
    private readonly Button apply=new(){Content="UPDATE / FRISSÍTÉS",HorizontalAlignment=HorizontalAlignment.Left};
    internal ManagedUpdatePage(Action check,Action start)
    {
        Margin=new Thickness(24);TextElement.SetForeground(this,System.Windows.Media.Brushes.Black);
        Children.Add(new TextBlock{Text="UPDATE / FRISSÍTÉS",FontSize=24,FontWeight=FontWeights.Bold});Children.Add(summary);Children.Add(progress);Children.Add(permission);
        // Without this the tooltip set in SetState would not appear while apply is disabled, and
        // that is exactly when it carries the blocked reason.
        ToolTipService.SetShowOnDisabled(apply,true);
        var c=new Button{Content="ELLENŐRZÉS / KIỂM TRA",HorizontalAlignment=HorizontalAlignment.Left};
        c.Click+=(_,_)=>check();Children.Add(c);
        apply.Click+=(_,_)=>start();Children.Add(apply);
    }
    internal void SetState(string current,string latest,string status,string detail,bool allowed,string blockedReason="")
    {
        summary.Text=$"Current: {current}\nLatest: {latest}\nStatus: {status}";
        // The permission line is cleared when allowed, so an earlier blocked reason does not
        // linger.
        progress.Text=detail;permission.Text=allowed?"":blockedReason;
        // A blocked apply is both disabled and dimmed to 55% opacity, with the reason repeated as
        // its tooltip.
        apply.ToolTip=allowed?null:blockedReason;apply.IsEnabled=allowed;apply.Opacity=allowed?1:0.55;
    }
}
