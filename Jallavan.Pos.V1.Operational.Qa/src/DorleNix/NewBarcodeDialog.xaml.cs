/*
 * Shows a barcode and waits for a button choice. Keyboard input is swallowed, and closing is
 * cancelled until Add or Cancel records a decision; AddRequested reports which one. Unless allowQa
 * is set, the constructor first calls Jallavan.M2.Smoke.DenySideEffect.
 */
using System.Windows; using System.Windows.Controls; using System.Windows.Input;
namespace DorleNix;
public partial class NewBarcodeDialog : Window
{
    private bool decisionMade;
    public bool AddRequested { get; private set; }
    public NewBarcodeDialog(
        string barcode
        , bool allowQa = false
    )
    {
        if(!allowQa)
        Jallavan.M2.Smoke.DenySideEffect(
        );
        InitializeComponent(); BarcodeText.Text = barcode;
        UiLanguage.ApplyTree(this);
        PreviewKeyDown += (_, e) => e.Handled = true; PreviewTextInput += (_, e) => e.Handled = true;
        Closing += (_, e) => { if(!decisionMade)e.Cancel=true; };
    }
    private void Add_Click(object sender, RoutedEventArgs e){decisionMade=true;AddRequested=true;Close();}
    private void Cancel_Click(object sender, RoutedEventArgs e){decisionMade=true;Close();}
}
