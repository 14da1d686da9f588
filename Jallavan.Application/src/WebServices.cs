/*
 * Declares result records for a Woo transport call and a web publication dispatch, with nullable
 * fields.
 */
namespace Jallavan.Application;

using System.Text.Json;
using Jallavan.Domain;

public sealed record WooTransportResult(
    int? StatusCode,
    bool TimedOutAfterSend,
    string? RemoteReference,
    string? SafeError);

public sealed record WebPublicationDispatchResult(
    bool Found,
    Guid? PublicationId,
    WebRemoteDisposition? Disposition);
