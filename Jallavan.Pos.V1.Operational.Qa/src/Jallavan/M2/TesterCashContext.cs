/*
 * Loads tester cash-session authority from a JSON file and refuses it unless it is small, strict
 * and complete. Read rejects files over 16384 bytes, duplicate keys and unmapped properties. It
 * then checks the scope, session id, checkpoint, expiry, approval reference and required receipt
 * text. An attached printer approval validates itself.
 */
namespace Jallavan.M2;
using System;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Jallavan.Application;
using Jallavan.M1Qa;
using Jallavan.M2Correction;
using Jallavan.M4;
sealed record TesterCashContext(ReaderScope Scope,Guid CashSessionId,long CheckpointVersion,DateTimeOffset AuthorityExpiresAt,string ApprovalReference,OfflineReceiptSnapshot Receipt,TesterPrinterApproval? Printer=null){
 /// <summary>
 /// The size check runs before any parsing.
 /// </summary>
 internal static async Task<TesterCashContext> Read(string path){using var s=File.OpenRead(path);if(s.Length>16384)throw new InvalidDataException("TESTER_CONTEXT_TOO_LARGE");using var d=await JsonDocument.ParseAsync(s);StrictJson.NoDuplicates(d.RootElement);
 var o=new JsonSerializerOptions{UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};var c=JsonSerializer.Deserialize<TesterCashContext>(d.RootElement,o)??throw new InvalidDataException();CatalogueDigest.Scope(c.Scope);
 // An empty session id, a checkpoint below 1 or an expiry not after now all fail here. Time-zone
 // and locale ids the system cannot resolve make these lookups throw.
 if(c.CashSessionId==Guid.Empty||c.CheckpointVersion<1||c.AuthorityExpiresAt<=DateTimeOffset.UtcNow||string.IsNullOrWhiteSpace(c.ApprovalReference)||c.Receipt==null||new[]{c.Receipt.StoreCode,c.Receipt.LegalBusinessName,c.Receipt.StoreDisplayName,c.Receipt.Address,c.Receipt.TaxNumber,c.Receipt.Locale,c.Receipt.StoreTimeZoneId,c.Receipt.TerminalCode,c.Receipt.TerminalName}.Any(string.IsNullOrWhiteSpace))throw new InvalidDataException("TESTER_CASH_AUTHORITY_REQUIRED");TimeZoneInfo.FindSystemTimeZoneById(c.Receipt.StoreTimeZoneId);_=CultureInfo.GetCultureInfo(c.Receipt.Locale);c.Printer?.Validate();return c;}}
