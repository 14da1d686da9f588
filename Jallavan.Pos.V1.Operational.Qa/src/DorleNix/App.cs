/*
 * Defines the data shapes for test web orders shown in a Hungarian or Vietnamese UI, plus the
 * records that carry a page of orders and a state-change command. An order holds its lines and
 * totals, and keeps fulfilment details as raw JSON that Detail reads by key to build the display
 * text.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using SystemEnv = System.Environment;

namespace DorleNix;

internal sealed class TestWebOrder
{
    public Guid Id { get; set; }
    public string ExternalNumber { get; set; } = "";
    public string State { get; set; } = "";
    public long Version { get; set; }
    public DateTimeOffset OccurredAt { get; set; }
    public string Customer { get; set; } = "";
    public JsonElement Fulfilment { get; set; }
    public TestWebLine[] Lines { get; set; } = Array.Empty<TestWebLine>();
    public decimal Merchandise { get; set; }
    public decimal Drs { get; set; }
    public decimal Total { get; set; }
    public bool IsTest { get; set; }
    public string[] Allowed { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Returns an empty string when Fulfilment is not a JSON object, as with an unset default
    /// element, or when the key is absent. Otherwise it returns the value's ToString, so a JSON
    /// string "delivery" becomes delivery.
    /// </summary>
    public string Detail(string key)
        => Fulfilment.ValueKind == JsonValueKind.Object && Fulfilment.TryGetProperty(key, out var v)
            ? v.ToString() : "";
    /// <summary>
    /// Any other method, including missing fulfilment data, is shown as in-store pickup.
    /// </summary>
    public bool Delivery => Detail("method") == "delivery";
    /// <summary>
    /// The total prints with at most two decimals, so 1234.50 shows as 1234.5 Ft.
    /// </summary>
    public string Display => $"#{ExternalNumber} · {Label(State)}\n{(Delivery ? UiLanguage.Choose("Kiszállítás", "Giao hàng") : UiLanguage.Choose("Átvétel", "Nhận tại cửa hàng"))} · {Total:0.##} Ft";
    internal static string Label(string state) => state switch
    {
        "ACCEPTED" => UiLanguage.Choose("Új", "Mới"),
        "PICKING" => UiLanguage.Choose("Összekészítés", "Đang chuẩn bị"),
        "READY" => UiLanguage.Choose("Átadásra kész", "Sẵn sàng giao/nhận"),
        "COMPLETED" => UiLanguage.Choose("Teszt teljesítve", "Đã hoàn thành thử"),
        "CANCELLED" => UiLanguage.Choose("Törölve", "Đã hủy"),
        _ => state
    };
}

internal sealed class TestWebLine
{
    public string Sku { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal UnitPriceBrutto { get; set; }
    public decimal DrsUnitFee { get; set; }
    public decimal DrsQuantity { get; set; }
    public decimal LineTotalBrutto { get; set; }
}

internal sealed record TestWebPage(string Mode, bool LiveStockChanged, bool LiveRevenueChanged, string SourcePos, TestWebOrder[] Orders);
internal sealed record TestWebCommand(Guid OperationId, long ExpectedVersion, string TargetState, string PaymentMethod);
