/*
 * Holds the records used for lot adjustments and management reporting, plus role checks. Each
 * check throws UnauthorizedAccessException when the actor's role ranks too low, and only then
 * passes the actor's reference to Guard.Text with a limit of 256.
 */
namespace Jallavan.Application;

public sealed record LotAdjustmentAllocation(
    System.Guid? LotId,
    bool Unlotted,
    decimal Quantity,
    System.DateOnly? NewLotExpiry = null,
    string? SupplierLotNumber = null);
public static class LotAuthorization
{
    public static void RequireStaff(LotActor actor)
    {
        // Roles are compared by their underlying integer values, so this relies on higher roles
        // having larger enum values.
        if ((int)actor.Role < (int)Jallavan.Domain.PlatformRole.STAFF)
            throw new System.UnauthorizedAccessException();

        Jallavan.Domain.Guard.Text(actor.Reference, 256);
    }
    public static void RequireManager(LotActor actor)
    {
        if ((int)actor.Role < (int)Jallavan.Domain.PlatformRole.MANAGER)
            throw new System.UnauthorizedAccessException("Manager role or above required.");

        Jallavan.Domain.Guard.Text(actor.Reference, 256);
    }
}
public sealed record ManagementActor(string Reference, Jallavan.Domain.PlatformRole Role);

public sealed record ManagementPeriod(System.DateTimeOffset FromUtc, System.DateTimeOffset UntilUtc)
{
    public void Validate()
    {
        // Equal bounds also throw, so a period must span some time; for example, 10:00 to 10:00 is
        // rejected.
        if (UntilUtc <= FromUtc) throw new System.ArgumentException("Invalid reporting period.");
    }
}

public sealed record ManagementKpi(
    decimal? TotalSettlement,
    decimal? CashSettlement,
    decimal? CardSettlement,
    int TransactionCount,
    decimal MerchandiseUnits,
    decimal? DrsAmount,
    decimal? DrsQuantity,
    string Currency);

public sealed record ManagementHourlyPoint(int Hour, decimal? Settlement, int Transactions);
public sealed record ManagementProductPoint(
    System.Guid ProductId,
    string DisplayName,
    decimal Quantity,
    decimal? MerchandiseRevenue);
