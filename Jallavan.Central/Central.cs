using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Central;

/// <summary>
/// What the routes share: the tenant context factory, the clock and the keys that 007's services
/// take, built as the tests build them, and the calling device's scope from its Bearer token.
/// LIVE and TESTER devices use the same host; a channel-bound service is built for the channel of
/// the device's active installation binding.
/// </summary>
public sealed class Central(TenantDbContextFactory factory, IClock clock, CentralTokenProtector tokens,
    IActivationResultProtector activationResults, IReceiptLookupTokenProtector receiptTokens)
{
    public TenantDbContextFactory Factory { get; } = factory;
    public IClock Clock { get; } = clock;
    public IReceiptLookupTokenProtector ReceiptTokens { get; } = receiptTokens;
    public EfCentralDeviceAuthentication DeviceAuthentication { get; } = new(factory, tokens, clock);

    /// <summary>
    /// JALLAVAN_TEST_DB (TenantDbContextFactory), JALLAVAN_CENTRAL_TOKEN_KEY (device tokens),
    /// JALLAVAN_ACTIVATION_RESULT_KEY and JALLAVAN_RECEIPT_LOOKUP_KEY: each key Base64 of 32 bytes.
    /// </summary>
    public static Central FromEnvironment()
    {
        byte[] tokenKey;
        try { tokenKey = Convert.FromBase64String(Environment.GetEnvironmentVariable("JALLAVAN_CENTRAL_TOKEN_KEY") ?? ""); }
        catch (FormatException) { throw new InvalidOperationException("CENTRAL_TOKEN_KEY_UNAVAILABLE"); }
        return new(new TenantDbContextFactory(), new SystemClock(), new CentralTokenProtector(tokenKey),
            AesActivationResultProtector.FromEnvironment(), AesReceiptLookupTokenProtector.FromEnvironment());
    }

    public EfDeviceActivationService Activation(DeviceReleaseChannel channel) => new(Factory, Clock, activationResults, channel);

    public EfOperatorAuthentication Operators(DeviceReleaseChannel channel) => new(Factory, Clock, channel);

    /// <summary>The channel of the device's active installation binding.</summary>
    public async Task<DeviceReleaseChannel> ChannelAsync(DeviceScope scope, CancellationToken ct = default)
    {
        await using var db = Factory.Create(scope.TenantId);
        return await db.DeviceInstallationBindings.AsNoTracking()
            .Where(x => x.DeviceId == scope.DeviceId && x.Status == DeviceInstallationBindingStatus.ACTIVE)
            .Select(x => (DeviceReleaseChannel?)x.Channel).SingleOrDefaultAsync(ct)
            ?? throw new UnauthorizedAccessException("DEVICE_SCOPE_INVALID");
    }

    /// <summary>
    /// Who acts on the device: the latest open operator session that this device and credential hold
    /// (operators/login), with the login and the role of its membership; without one, the till's
    /// cashier as the POS itself acts (`device:{id}` as DeviceWebOrderService names it, STAFF as
    /// SalesShellViewModel's cashier), so manager-only steps need a manager's session.
    /// </summary>
    public async Task<(string Reference, PlatformRole Role)> ActorAsync(DeviceScope scope, CancellationToken ct = default)
    {
        await using var db = Factory.Create(scope.TenantId);
        var now = Clock.UtcNow;
        var actor = await (from s in db.OperatorSessions.AsNoTracking()
                           join a in db.OperatorAccounts on s.OperatorId equals a.Id
                           join m in db.OperatorMemberships on s.OperatorId equals m.OperatorId
                           where s.DeviceId == scope.DeviceId && s.CredentialId == scope.CredentialId && s.TerminalId == scope.TerminalId
                                 && !s.Revoked && s.ExpiresAtUtc > now && a.Active && m.Active
                           orderby s.ExpiresAtUtc descending
                           select new { a.Login, m.Role }).FirstOrDefaultAsync(ct);
        return actor is null ? ($"device:{scope.DeviceId:D}", PlatformRole.STAFF) : (actor.Login, actor.Role);
    }

    /// <summary>The api/v1 routes of an authenticated device: a missing or refused token is 401.</summary>
    public RouteGroupBuilder Devices(IEndpointRouteBuilder app) => app.MapGroup("api/v1").AddEndpointFilter(async (context, next) =>
    {
        var header = context.HttpContext.Request.Headers.Authorization.ToString();
        var scope = header.StartsWith("Bearer ", StringComparison.Ordinal)
            ? await DeviceAuthentication.ValidateTokenAsync(header[7..].Trim(), context.HttpContext.RequestAborted) : null;
        if (scope is null) return Results.Unauthorized();
        context.HttpContext.Items[typeof(DeviceScope)] = scope;
        return await next(context);
    });

    /// <summary>The scope that <see cref="Devices"/> resolved for this request.</summary>
    public static DeviceScope Scope(HttpContext http) => (DeviceScope)http.Items[typeof(DeviceScope)]!;

    /// <summary>The operator token that the POS sends beside the device token.</summary>
    public static string OperatorToken(HttpContext http) => http.Request.Headers["X-Jallavan-Operator-Token"].ToString();

    /// <summary>An enum member by the name the POS sends (as declared); any other text is refused (400) with <paramref name="code"/>.</summary>
    public static T Parse<T>(string? name, string code) where T : struct, Enum =>
        name is not null && Enum.GetNames<T>().Contains(name) ? Enum.Parse<T>(name) : throw new ArgumentException(code);
}
