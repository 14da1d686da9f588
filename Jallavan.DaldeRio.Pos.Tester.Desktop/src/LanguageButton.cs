using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace DorleNix;

public sealed class LanguageButton : Button
{
    public LanguageButton()
    {
        Padding = new(4);
        Margin = new(0, 0, 12, 0);
        Background = Brushes.Transparent;
        BorderThickness = new(0);
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        // The template holds only a centred ContentPresenter, so the button shows the flag with no
        // default chrome.
        Template = new ControlTemplate(typeof(Button)) { VisualTree = content };
        RefreshFlag();
        // The subscription is made on Loaded and removed on Unloaded so the static event does not
        // keep an unloaded button alive. Refreshing on Loaded catches a language change made while
        // the button was not loaded.
        Loaded += (_, _) => { RefreshFlag(); UiLanguage.Changed += RefreshFlag; };
        Unloaded += (_, _) => { UiLanguage.Changed -= RefreshFlag; };
        Click += (_, _) =>
        {
            // The menu offers only the other language, captured when the button is clicked.
            bool vi = !UiLanguage.Vietnamese;
            var menu = new ContextMenu();
            var item = new MenuItem { Header = Flag(vi) };
            item.Click += (_, _) => UiLanguage.Set(vi);
            menu.Items.Add(item); menu.PlacementTarget = this; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; menu.IsOpen = true;
        };
    }
    private void RefreshFlag() => Content = Flag(UiLanguage.Vietnamese);
    /// <summary>Magyar: piros-fehér-zöld csíkozású, hagyományos magyar zászló. Vietnámi: piros alapon ötágú sárga csillag.</summary>
    private static FrameworkElement Flag(bool vi)
    {
        // The canvas is 30 by 20, so the centre used for the star is (15, 10).
        var c = new Canvas { Width = 30, Height = 20, Margin = new(3), Background = vi ? Brushes.Red : Brushes.White };
        if (vi)
        {
            var s = new Polygon { Fill = Brushes.Yellow };
            // Ten points step by 36 degrees, starting straight up at -90 degrees, and switch
            // between radius 7 for outer tips and 3 for inner corners, giving a five-pointed star.
            // For example, i = 0 gives (15, 3), the top tip.
            for (int i = 0; i < 10; i++) { double a = -Math.PI / 2 + i * Math.PI / 5; int r = i % 2 == 0 ? 7 : 3; s.Points.Add(new Point(15 + Math.Cos(a) * r, 10 + Math.Sin(a) * r)); }
            c.Children.Add(s);
        }
        else
        {
            // The red and green bands are 7 high, at the top and at 13 to 20; the white canvas
            // background shows through between 7 and 13 as the middle band.
            c.Children.Add(new Rectangle { Width = 30, Height = 7, Fill = Brushes.Firebrick });
            var bottom = new Rectangle { Width = 30, Height = 7, Fill = Brushes.ForestGreen };
            Canvas.SetTop(bottom, 13); c.Children.Add(bottom);
        }
        return c;
    }
}
