/*
 * Lists sales from the last seven days, newest first, shows the selected sale as receipt text and
 * lets the user reprint it. Escape or the close button closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorleNix;

public partial class ReceiptHistoryWindow : Window
{
    private readonly List<SaleRecord> _sales;
    public ReceiptHistoryWindow(IEnumerable<SaleRecord> sales)
    {
        InitializeComponent();
        // The cutoff is local time when the window is built.
        _sales = sales.Where(x => x.CreatedAt >= DateTime.Now.AddDays(-7)).OrderByDescending(x => x.CreatedAt).ToList();
        ReceiptList.ItemsSource = _sales;
        // The newest receipt is selected so the detail pane starts filled.
        if (_sales.Count > 0) ReceiptList.SelectedIndex = 0;
    }
    private void ReceiptList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var s = ReceiptList.SelectedItem as SaleRecord;
        if (s is null) { ReceiptDetail.Text = ""; ReprintButton.IsEnabled = false; return; }
        // The same placeholder is replaced here as in RawPrinter.BuildJob, so the preview matches
        // the printed text.
        ReceiptDetail.Text = ReceiptPrinter.BuildText(s).Replace("[[5T_LOGO]]", "SAROK BOLT");
        ReprintButton.IsEnabled = true;
    }
    private void Reprint_Click(object sender, RoutedEventArgs e)
    {
        // A warning appears only when a selected sale fails to print.
        if (ReceiptList.SelectedItem is SaleRecord s && !ReceiptPrinter.Print(s))
            MessageBox.Show("A blokk nem nyomtatható. Ellenőrizze a Windows nyomtatóbeállításait.", "NYOMTATÁSI HIBA", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Marking the key handled stops Escape from reaching the controls inside the window.
        e.Handled = true;
        Close();
    }
}
