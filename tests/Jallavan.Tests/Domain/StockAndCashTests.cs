/*
 * Unit tests for three domain state machines: stock transfers and their lines, stocktake sessions,
 * and cash sessions with their movements. Each test builds an entity directly, calls its methods
 * in a set order, and checks the resulting status or the exception type and message. The messages
 * asserted here are therefore the error codes these entities raise. No database or service is
 * involved, and shared timestamps come from CheckoutTests.At.
 */
using Jallavan.Domain;

namespace Jallavan.Tests.Domain;

public class StockTransferTests
{
    static readonly DateTimeOffset At = CheckoutTests.At;

    static StockTransfer NewTransfer() => new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "TR-1", 1, "clerk", Guid.NewGuid(), At, null!);
    /// <summary>
    /// Submit, Dispatch and Cancel each take a user name, an operation Guid and a time. These
    /// wrappers supply a fresh Guid on every call, so no two steps share an operation id.
    /// </summary>
    static void Submit(StockTransfer t) => t.Submit("clerk", Guid.NewGuid(), At);
    static void Dispatch(StockTransfer t) => t.Dispatch("clerk", Guid.NewGuid(), At);
    static void Cancel(StockTransfer t) => t.Cancel("clerk", Guid.NewGuid(), At);

    [Fact]
    public void A_transfer_needs_two_different_stores()
    {
        var store = Guid.NewGuid();
        Assert.Throws<ArgumentException>(() => new StockTransfer(Guid.NewGuid(), store, store, "TR-1", 1, "clerk", Guid.NewGuid(), At, null!));
    }

    [Fact]
    public void A_transfer_is_submitted_dispatched_then_received_in_parts_until_complete()
    {
        var transfer = NewTransfer();
        Submit(transfer);
        Dispatch(transfer);
        // A receipt that is not final moves a dispatched transfer to PARTIALLY_RECEIVED. A second
        // non-final receipt is accepted in that state, and only the final one completes the
        // transfer.
        transfer.ApplyReceipt(false, At);
        Assert.Equal(StockTransferStatus.PARTIALLY_RECEIVED, transfer.Status);
        transfer.ApplyReceipt(false, At);
        // The completion time comes from the final receipt's argument, one hour later here. The
        // assertion shows CompletedAtUtc is taken from that call and not from an earlier receipt.
        transfer.ApplyReceipt(true, At.AddHours(1));
        Assert.Equal((StockTransferStatus.COMPLETED, At.AddHours(1)), (transfer.Status, transfer.CompletedAtUtc));
    }

    [Fact]
    public void Steps_out_of_order_are_refused()
    {
        var transfer = NewTransfer();
        // A fresh draft can be neither dispatched nor received. Once submitted, it no longer
        // accepts draft changes and cannot be submitted a second time.
        Assert.Equal("TRANSFER_REQUIRES_SUBMITTED", Assert.Throws<InvalidOperationException>(() => Dispatch(transfer)).Message);
        Assert.Equal("TRANSFER_NOT_RECEIVABLE", Assert.Throws<InvalidOperationException>(() => transfer.ApplyReceipt(true, At)).Message);
        Submit(transfer);
        Assert.Equal("TRANSFER_REQUIRES_DRAFT", Assert.Throws<InvalidOperationException>(() => transfer.DraftChanged()).Message);
        Assert.Throws<InvalidOperationException>(() => Submit(transfer));
    }

    [Fact]
    public void Cancel_is_allowed_until_dispatch()
    {
        // Cancel works on a submitted transfer but is refused once the transfer has been
        // dispatched.
        var submitted = NewTransfer();
        Submit(submitted);
        Cancel(submitted);
        Assert.Equal(StockTransferStatus.CANCELLED, submitted.Status);
        var dispatched = NewTransfer();
        Submit(dispatched);
        Dispatch(dispatched);
        Assert.Equal("TRANSFER_CANNOT_CANCEL_AFTER_DISPATCH", Assert.Throws<InvalidOperationException>(() => Cancel(dispatched)).Message);
    }

    [Fact]
    public void A_line_dispatches_once_in_full_and_never_receives_more_than_remains()
    {
        // The line starts with 10 units. Dispatch happens once, for the full amount, and after
        // that the line's quantity and name can no longer be changed.
        var line = new StockTransferLine(NewTransfer(), Guid.NewGuid(), 10m, "Water");
        line.Dispatch();
        Assert.Equal("LINE_ALREADY_DISPATCHED", Assert.Throws<InvalidOperationException>(() => line.Dispatch()).Message);
        Assert.Equal("DISPATCHED_LINE_IMMUTABLE", Assert.Throws<InvalidOperationException>(() => line.Change(5m, "Water")).Message);
        // Receiving 6 of 10 leaves 4 remaining. A further receipt of 5 exceeds that remainder and
        // is refused rather than capped at 4.
        line.Receive(6m);
        Assert.Equal(4m, line.RemainingQuantity);
        Assert.Equal("TRANSFER_OVER_RECEIVE", Assert.Throws<InvalidOperationException>(() => line.Receive(5m)).Message);
    }
}

public class StocktakeSessionTests
{
    /// <summary>
    /// Builds a full-store stocktake in OPEN status, for a tenant and store from the shared
    /// checkout fixture.
    /// </summary>
    static StocktakeSession NewSession()
    {
        var (tenant, store, _) = CheckoutTests.Shop();
        return new StocktakeSession(tenant, store, StocktakeType.FULL_STORE, "ST-1", Guid.NewGuid(), "clerk", null);
    }

    [Fact]
    public void A_session_opens_counts_repeatedly_reviews_and_commits()
    {
        var session = NewSession();
        Assert.Equal(StocktakeStatus.OPEN, session.Status);
        // MarkCounting and MarkReview can each be repeated without error, and Commit records the
        // operation id it is given.
        session.MarkCounting();
        session.MarkCounting();
        session.MarkReview();
        session.MarkReview();
        var op = Guid.NewGuid();
        session.Commit(op, CheckoutTests.At);
        Assert.Equal((StocktakeStatus.COMMITTED, op), (session.Status, session.CommitOperationId));
    }

    [Fact]
    public void Commit_needs_review_and_an_operation_id()
    {
        var session = NewSession();
        // From OPEN, Commit is refused, but MarkReview is allowed directly without any counting
        // step. Once in review, an empty operation id is refused and the session cannot go back to
        // counting.
        Assert.Throws<InvalidOperationException>(() => session.Commit(Guid.NewGuid(), CheckoutTests.At));
        session.MarkReview();
        Assert.Throws<InvalidOperationException>(() => session.Commit(Guid.Empty, CheckoutTests.At));
        Assert.Throws<InvalidOperationException>(() => session.MarkCounting());
    }

    [Fact]
    public void Cancel_repeats_harmlessly_keeping_the_first_cancel()
    {
        var session = NewSession();
        var first = Guid.NewGuid();
        session.Cancel(first, CheckoutTests.At);
        // The second cancel, with an empty id and a later time, changes nothing. The first
        // cancel's operation id stays, and CompletedAt keeps the first cancel's time. After
        // cancelling, review is refused.
        session.Cancel(Guid.Empty, CheckoutTests.At.AddHours(1));
        Assert.Equal((StocktakeStatus.CANCELLED, first, CheckoutTests.At), (session.Status, session.CancelOperationId, session.CompletedAt));
        Assert.Throws<InvalidOperationException>(() => session.MarkReview());
    }

    [Fact]
    public void A_committed_session_cannot_be_cancelled()
    {
        var session = NewSession();
        session.MarkReview();
        session.Commit(Guid.NewGuid(), CheckoutTests.At);
        Assert.Throws<InvalidOperationException>(() => session.Cancel(Guid.NewGuid(), CheckoutTests.At));
    }
}

public class CashSessionTests
{
    static readonly DateTimeOffset At = CheckoutTests.At;

    /// <summary>
    /// Opens a session with a default float of 500 in HUF. The other Guids are fresh, so each
    /// session is independent of the others.
    /// </summary>
    static CashSession Open(decimal openingFloat = 500m) =>
        new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "CS-1", 1, openingFloat, "HUF", "anna", At, Guid.NewGuid());

    [Fact]
    public void A_count_equal_to_expected_closes_the_session()
    {
        var session = Open();
        // ConfirmCount takes the expected amount, then the counted amount. 500 against 500 gives a
        // variance of 0, so the session closes at once with the counting user as ClosedBy.
        session.ConfirmCount(500m, 500m, "anna", null, At.AddHours(8), Guid.NewGuid());
        Assert.Equal((CashSessionStatus.CLOSED, "anna", 0m), (session.Status, session.ClosedBy, session.Variance));
    }

    [Fact]
    public void A_variance_needs_a_reason_and_a_second_person_to_close()
    {
        var session = Open();
        // A whitespace-only reason counts as missing. With a real reason, counting 480 against 500
        // gives a variance of 480 − 500 = −20, and the session waits for approval instead of
        // closing.
        Assert.Equal("VARIANCE_REASON_REQUIRED", Assert.Throws<InvalidOperationException>(() => session.ConfirmCount(500m, 480m, "anna", " ", At, Guid.NewGuid())).Message);
        session.ConfirmCount(500m, 480m, "anna", "coins missing", At, Guid.NewGuid());
        Assert.Equal((CashSessionStatus.PENDING_VARIANCE_APPROVAL, -20m), (session.Status, session.Variance));
        // The user who counted may not approve their own variance. Approval by a different user
        // closes the session and records that user as ClosedBy.
        Assert.Throws<UnauthorizedAccessException>(() => session.ApproveVariance("anna", At));
        session.ApproveVariance("bela", At.AddMinutes(5));
        Assert.Equal((CashSessionStatus.CLOSED, "bela"), (session.Status, session.ClosedBy));
    }

    [Fact]
    public void Approval_needs_a_pending_variance_and_a_count_needs_an_open_session()
    {
        var session = Open();
        // Approval before any count is refused, and a closed session cannot be counted again.
        Assert.Equal("VARIANCE_NOT_APPROVABLE", Assert.Throws<InvalidOperationException>(() => session.ApproveVariance("bela", At)).Message);
        session.ConfirmCount(500m, 500m, "anna", null, At, Guid.NewGuid());
        Assert.Equal("CASH_SESSION_NOT_OPEN", Assert.Throws<InvalidOperationException>(() => session.ConfirmCount(500m, 500m, "anna", null, At, Guid.NewGuid())).Message);
    }

    [Fact]
    public void Cash_moves_only_in_an_open_session_and_as_positive_amounts()
    {
        var session = Open();
        // An amount of zero is refused, so movements must be strictly positive. After a cash-out
        // of 100 from the 500 float, the test passes 400 as expected. Once the session is closed,
        // no further movement can be created against it.
        Assert.Throws<ArgumentOutOfRangeException>(() => new CashMovement(session, CashMovementType.CASH_OUT, 0m, "bank", "anna", At, Guid.NewGuid()));
        new CashMovement(session, CashMovementType.CASH_OUT, 100m, "bank", "anna", At, Guid.NewGuid());
        session.ConfirmCount(400m, 400m, "anna", null, At, Guid.NewGuid());
        Assert.Throws<InvalidOperationException>(() => new CashMovement(session, CashMovementType.CASH_IN, 100m, "float", "anna", At, Guid.NewGuid()));
    }

    /// <summary>
    /// Assert.Throws matches the exact type, so a negative float raises ArgumentException itself
    /// and not a derived type such as ArgumentOutOfRangeException.
    /// </summary>
    [Fact]
    public void A_negative_opening_float_is_refused() => Assert.Throws<ArgumentException>(() => Open(-1m));
}
