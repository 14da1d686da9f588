/*
 * Defines the navigation and command vocabulary of the desktop point of sale: menu routes, the two
 * workspaces, the source of a navigation, command classes and command kinds.
 */
namespace Jallavan.Pos.Desktop.Runtime;

public enum MenuRoute
{
    Home,
    Products,
    ProductDetail,
    Settings
}

public enum PosWorkspace
{
    Sales,
    Menu
}

public enum NavigationSource
{
    Logo,
    Escape,
    MenuReturn
}

public enum PosCommandClass
{
    BUSINESS_MUTATING,
    SYSTEM_SAFE,
    RECOVERY,
    NAVIGATION
}

public enum PosCommandKind
{
    /// <summary>
    /// As the first member, None is the default value, so an unset kind reads as None.
    /// </summary>
    None,
    AppendAmount,
    SearchText,
    SearchBarcode,
    AddBarcode,
    PaymentBarcodeInterrupt,
    ProductBarcode,
    ReceiveBarcode,
    StocktakeBarcode,
    TransferBarcode,
    OpenSearch,
    Navigate,
    OpenPayment,
    ConfirmPayment,
    SelectCash,
    SelectCard,
    PaymentAmountBackspace,
    AmountBackspace,
    IncrementLine,
    DecrementLine,
    SelectLine,
    CategoryShortcut
}
