/*
 * Switches the window between full business use and a restricted shell. ApplyBusinessReadiness
 * stores the readiness flag and details, rebuilds the menu's tab access and readiness text, and
 * enables or disables the cashier area and every root row below the first. The keyboard and mouse
 * filters read the same flag, so while it is false only Escape, which opens the menu, the menu
 * button and the connection indicators react.
 */
using System.Windows;
using Jallavan.Application;
using Jallavan.Pos.Desktop;

namespace DorleNix;

public partial class MainWindow
{
    internal bool BusinessUsable=>businessUsable;
    internal void ApplyBusinessReadiness(bool usable,string details)
    {
        businessUsable=usable;readinessDetails=details;
        if(Content is MenuWindow menu)ConfigureRestrictedMenu(menu);
        if(FindName("CashierOperations") is UIElement cashier)cashier.IsEnabled=usable;
        // Row 0 of the root grid stays enabled; every child in any other row follows the readiness
        // flag.
        if(Content is System.Windows.Controls.Grid root)foreach(UIElement child in root.Children)if(System.Windows.Controls.Grid.GetRow(child)!=0)child.IsEnabled=usable;
        // Going unusable drops any partial scan and closes an open payment, except one already
        // completing.
        if(!usable){_scanCommitTimer.Stop();_scanBuffer="";if(_payment is not null&&!_payment.IsCompleting)_payment.Close();}
        if(_newEditor!=null)_newEditor.IsEnabled=usable;
    }
    void ConfigureRestrictedMenu(MenuWindow menu)
    {
        var tabs=(System.Windows.Controls.TabControl)menu.FindName("MenuTabs");
        var system=(System.Windows.Controls.TabItem)menu.FindName("SystemTab");
        // While not usable, only the System tab stays enabled, and it is selected so the readiness
        // and recovery pages are shown.
        foreach(System.Windows.Controls.TabItem tab in tabs.Items)tab.IsEnabled=businessUsable||tab==system;
        if(!businessUsable)system.IsSelected=true;
        ((System.Windows.Controls.ContentControl)menu.FindName("ReadinessPageHost")).Content=new System.Windows.Controls.TextBlock
        {
            Margin=new(24),TextWrapping=System.Windows.TextWrapping.Wrap,
            Text=(businessUsable?"BUSINESS READY":"POS NOT READY — restricted shell")+"\n\n"+readinessDetails
        };
        ConfigureRecoveryPage(menu);
    }
    bool RestrictedKeyboard(System.Windows.Input.Key key)
    {
        // Returns true for every key while restricted, meaning the key is consumed. Escape also
        // opens the menu first.
        if(businessUsable||_menuOpen)return false;
        if(key==System.Windows.Input.Key.Escape)
        {
            OpenMenu(null,null);
            return true;
        }
        return true;
    }
    bool RestrictedMouse(object? source)
    {
        if(businessUsable||_menuOpen)return false;
        // The walk goes from the clicked element up through its input parents. A click inside the
        // menu button, status dot or connection text is allowed through.
        for(System.Windows.DependencyObject? element=source as System.Windows.DependencyObject;element is not null;element=InputParent(element))
            if(element==MenuButton||element==StatusDot||element==ConnectionText)return false;
        return true;
    }
}
