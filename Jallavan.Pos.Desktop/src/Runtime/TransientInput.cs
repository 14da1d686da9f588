/*
 * Classifies raw input as keys, digits, text or barcodes, and names the screen context each input
 * arrives in.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Jallavan.Pos.Desktop;

namespace Jallavan.Pos.Desktop.Runtime;

public enum PosInputKind { Digit, Text, Barcode, Enter, Escape, Space, Backspace, Plus, Function3, Letter, DecimalSeparator, Minus, Separator }
public enum InputContext { SalesNormal, SalesSearch, CartDiscount, Payment, ProductLookup, ProductEdit, Receiving, Stocktake, Transfer, MenuNonScanner }
