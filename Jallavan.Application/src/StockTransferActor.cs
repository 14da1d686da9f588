/*
 * Identifies a stock transfer actor by a login string only.
 */
using System.Text.Json;
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record StockTransferActor(string Login);
