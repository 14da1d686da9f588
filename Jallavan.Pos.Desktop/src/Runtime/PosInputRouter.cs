/*
 * Maps one raw keyboard or scanner input to a POS command for the current screen context. The
 * checks run in a fixed order and the first match wins, so earlier rules hide later ones. Text
 * entry and barcodes are handled before any key mapping, and most keys act only in SalesNormal or
 * Payment. Anything that matches no rule becomes a None command.
 */
namespace Jallavan.Pos.Desktop.Runtime;

/// <summary>
/// Value defaults to empty, so key presses need no text. The router reads it only for barcodes,
/// typed text, digits and letters.
/// </summary>
public sealed record PosInput(PosInputKind Kind, string Value = "", bool IsTextEntry = false, bool IsRepeat = false);
public sealed record PosCommand(PosCommandKind Kind, string? Value = null);

public sealed class PosInputRouter
{
    /// <summary>
    /// Keys are compared ignoring case, so "k" and "K" both give the KÁVÉ category.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Categories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["U"] = "ÜDÍTŐ", ["E"] = "ÉDESSÉG", ["A"] = "AKCIÓ", ["T"] = "VITAMIN", ["R"] = "ALKOHOL", ["H"] = "HŰTŐS", ["F"] = "ÉLELMISZER", ["I"] = "ILLATSZER", ["K"] = "KÁVÉ", ["V"] = "VEGYES", ["D"] = "DRS"
    };

    public PosCommand Route(InputContext context, PosInput input)
    {
        // An auto-repeated Backspace or Space is dropped before any other check, so holding Space
        // cannot open a payment and then confirm it.
        if (input.IsRepeat && input.Kind is PosInputKind.Backspace or PosInputKind.Space)
        {
            return new(PosCommandKind.None);
        }

        if (input.IsTextEntry)
        {
            // Typed text only feeds the search box. In every other context it is swallowed here
            // and never reaches the letter or digit rules below.
            return context == InputContext.SalesSearch ? new(PosCommandKind.SearchText, input.Value) : new(PosCommandKind.None);
        }

        if (input.Kind == PosInputKind.Barcode)
        {
            return context switch
            {
                InputContext.SalesNormal or InputContext.SalesSearch or InputContext.CartDiscount => new(PosCommandKind.AddBarcode, input.Value),
                InputContext.Payment => new(PosCommandKind.PaymentBarcodeInterrupt, input.Value),
                InputContext.ProductLookup or InputContext.ProductEdit => new(PosCommandKind.ProductBarcode, input.Value),
                InputContext.Receiving => new(PosCommandKind.ReceiveBarcode, input.Value),
                InputContext.Stocktake => new(PosCommandKind.StocktakeBarcode, input.Value),
                InputContext.Transfer => new(PosCommandKind.TransferBarcode, input.Value),
                _ => new(PosCommandKind.None)
            };
        }

        // Escape navigates from any context and carries no target value.
        if (input.Kind == PosInputKind.Escape)
        {
            return new(PosCommandKind.Navigate);
        }

        if (input.Kind == PosInputKind.Function3 && context == InputContext.SalesNormal)
        {
            return new(PosCommandKind.OpenSearch);
        }

        if (input.Kind == PosInputKind.Space)
        {
            return context == InputContext.SalesNormal ? new(PosCommandKind.OpenPayment) : (context == InputContext.Payment ? new(PosCommandKind.ConfirmPayment) : new(PosCommandKind.None));
        }

        // In Payment, C and K choose the payment method. Category shortcuts apply only in
        // SalesNormal, where the same K gives the KÁVÉ shortcut instead.
        if (context == InputContext.Payment && input.Kind == PosInputKind.Letter && input.Value.Equals("C", StringComparison.OrdinalIgnoreCase))
        {
            return new(PosCommandKind.SelectCash);
        }

        if (context == InputContext.Payment && input.Kind == PosInputKind.Letter && input.Value.Equals("K", StringComparison.OrdinalIgnoreCase))
        {
            return new(PosCommandKind.SelectCard);
        }

        if (context == InputContext.Payment && input.Kind == PosInputKind.Backspace)
        {
            return new(PosCommandKind.PaymentAmountBackspace);
        }

        // Digits build an amount only in SalesNormal. In Payment they fall through to None.
        if (context == InputContext.SalesNormal && input.Kind == PosInputKind.Digit)
        {
            return new(PosCommandKind.AppendAmount, input.Value);
        }

        if (context == InputContext.SalesNormal && input.Kind == PosInputKind.Backspace)
        {
            return new(PosCommandKind.AmountBackspace);
        }

        if (context == InputContext.SalesNormal && input.Kind == PosInputKind.Plus)
        {
            return new(PosCommandKind.IncrementLine);
        }

        if (context == InputContext.SalesNormal && input.Kind == PosInputKind.Minus)
        {
            return new(PosCommandKind.DecrementLine);
        }

        if (context == InputContext.SalesNormal && input.Kind == PosInputKind.Letter && Categories.TryGetValue(input.Value, out var category))
        {
            return new(PosCommandKind.CategoryShortcut, category);
        }

        return new(PosCommandKind.None);
    }
}
