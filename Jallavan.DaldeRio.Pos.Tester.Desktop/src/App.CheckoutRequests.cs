/*
 * Defines three private immutable records inside App, with some properties renamed for
 * System.Text.Json serialization.
 */
using System;
using System.Windows;
using Jallavan.Pos.Desktop.Runtime;

namespace DorleNix;

public partial class App : Application
{
    /// <summary>
    /// The request id is read and written under the JSON name "id", and Probe is false when
    /// omitted.
    /// </summary>
    private sealed record QaCheckoutRelay(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")] Guid CheckoutRequestId,
        string Input,
        string Output,
        bool Probe = false);

    private sealed record QaSaleRequest(
        QaScope Scope,
        PosSaleSubmission Submission,
        bool Local = false);

    /// <summary>
    /// Transition is kept as a raw JsonElement under "command", so its shape is not fixed, and
    /// OrderId may be null.
    /// </summary>
    private sealed record WebTestInput(
        QaScope Scope,
        [property: System.Text.Json.Serialization.JsonPropertyName("id")] Guid? OrderId,
        [property: System.Text.Json.Serialization.JsonPropertyName("command")] System.Text.Json.JsonElement? Transition);
}
