/*
 * Declares private immutable records that MainWindow uses to carry a checkout layout value and QA
 * catalogue data, each getting value-based equality from the record keyword.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using Microsoft.Data.Sqlite;

namespace DorleNix;

public partial class MainWindow : Window
{
    private sealed record CheckoutLayout(double CatalogueFraction);

    private sealed record QaPackage(string ProductEan, string Barcode, int Quantity, string Kind);

    /// <summary>
    /// Only the first four values are required; every later one defaults to null, so one can be
    /// built from just the fields at hand.
    /// </summary>
    private sealed record QaProductDetails(string Ean, string Category, string Unit, bool Drs, string? Name = null, decimal? Price = null, decimal? Amount = null, int? Stock = null, bool? Webshop = null, string? ImagePath = null);
    /// <summary>
    /// GroupRenames and IllatszerRecovered default to null and false, so a bundle needs only
    /// packages, details and groups.
    /// </summary>
    private sealed record QaCatalogueEdits(
        QaPackage[] Packages,
        QaProductDetails[] Details,
        string[] Groups,
        KeyValuePair<string, string>[]? GroupRenames = null,
        bool IllatszerRecovered = false);
}
