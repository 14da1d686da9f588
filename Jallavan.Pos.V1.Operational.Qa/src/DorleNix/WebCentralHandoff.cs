namespace DorleNix;

/// <summary>
/// The hand-off from the POS to the web Central: while a session is open the web side may act
/// for this terminal; closing the POS window ends it.
/// </summary>
internal static class WebCentralHandoff
{
    static CancellationTokenSource? session;

    /// <summary>Opens the session (the webshop watch's lifetime); its token ends when the session is stopped.</summary>
    internal static CancellationToken OpenSession(CancellationTokenSource lifetime)
    {
        session = lifetime;
        return lifetime.Token;
    }

    internal static void StopSession()
    {
        Interlocked.Exchange(ref session, null)?.Cancel();
    }
}
