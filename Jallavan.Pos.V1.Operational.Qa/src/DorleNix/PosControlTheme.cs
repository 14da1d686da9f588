/*
 * Gives every window the same look by parsing one XAML resource dictionary of default styles for
 * buttons, text boxes, list boxes and data-grid parts, then merging it into the target element's
 * resources.
 */
using System.Windows;
using System.Windows.Markup;

namespace DorleNix;

/// <summary>
/// The styles have a TargetType but no key, so they apply implicitly to every matching control
/// under the target that does not set its own style.
/// </summary>
internal static class PosControlTheme
{
    // One code-defined control vocabulary shared by every window and dialog.
    public static void Apply(FrameworkElement target)
    {
        // Each call parses a new dictionary and appends it, so applying the theme twice to one
        // element adds a second copy. The Button template swaps the default chrome for a rounded
        // Border that fades to 0.82 opacity on hover and to 0.45 when disabled.
        target.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Parse("""
<ResourceDictionary xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
 <Style TargetType="Button"><Setter Property="Cursor" Value="Hand"/><Setter Property="FontSize" Value="14"/><Setter Property="FontWeight" Value="SemiBold"/><Setter Property="Foreground" Value="#202A36"/><Setter Property="Background" Value="#E8EDF3"/><Setter Property="Padding" Value="14,10"/><Setter Property="BorderThickness" Value="0"/><Setter Property="Template"><Setter.Value><ControlTemplate TargetType="Button"><Border x:Name="B" Background="{TemplateBinding Background}" CornerRadius="8" Padding="{TemplateBinding Padding}"><ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center"/></Border><ControlTemplate.Triggers><Trigger Property="IsMouseOver" Value="True"><Setter TargetName="B" Property="Opacity" Value="0.82"/></Trigger><Trigger Property="IsEnabled" Value="False"><Setter TargetName="B" Property="Opacity" Value="0.45"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
 <Style TargetType="TextBox"><Setter Property="Foreground" Value="#17202A"/><Setter Property="Padding" Value="10,8"/><Setter Property="BorderBrush" Value="#DDE2E8"/><Setter Property="VerticalContentAlignment" Value="Center"/></Style>
 <Style TargetType="ListBox"><Setter Property="BorderThickness" Value="0"/><Setter Property="Background" Value="White"/><Setter Property="Padding" Value="10"/></Style>
 <Style TargetType="DataGrid"><Setter Property="BorderThickness" Value="0"/><Setter Property="Background" Value="White"/><Setter Property="GridLinesVisibility" Value="Horizontal"/><Setter Property="HorizontalGridLinesBrush" Value="#EEF1F5"/><Setter Property="RowHeaderWidth" Value="0"/></Style>
 <Style TargetType="DataGridColumnHeader"><Setter Property="Padding" Value="12"/><Setter Property="Background" Value="#F5F7FA"/><Setter Property="Foreground" Value="#647182"/><Setter Property="FontWeight" Value="SemiBold"/><Setter Property="BorderThickness" Value="0"/></Style>
 <Style TargetType="DataGridRow"><Setter Property="MinHeight" Value="46"/><Setter Property="Foreground" Value="#17202A"/></Style>
 <Style TargetType="DataGridCell"><Setter Property="Padding" Value="8"/><Setter Property="BorderThickness" Value="0"/></Style>
</ResourceDictionary>
"""));
    }
}
