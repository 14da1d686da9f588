/*
 * Checks the purchase order lifecycle (draft, ready, submitted, receiving, closed, cancelled) and
 * the receiving draft, which moves between review, ready, finalized and cancelled. Many assertions
 * compare exact error-code messages. Submitted, Close and Cancel put an order into a state in one
 * call, so each test can start from that state. Header sets a receiving draft's header with an
 * untidy reference and a lowercase currency. Every object is new, and CheckoutTests.At is the only
 * time used.
 */
using Jallavan.Domain;

namespace Jallavan.Tests.Domain;

public class PurchaseOrderTests
{
    static readonly DateTimeOffset At = CheckoutTests.At;

    /// <summary>
    /// Only the currency can vary; the currency test passes malformed values to make the
    /// constructor throw.
    /// </summary>
    static PurchaseOrder NewOrder(string currency = "HUF") => new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), PurchaseOrderSource.MANUAL, null,
        currency, Guid.NewGuid(), "buyer", At, null, null!, null!, "{\"supplier\":1}", "{\"store\":1}");

    /// <summary>
    /// Submit needs a ready order, so Ready is always called first.
    /// </summary>
    static PurchaseOrder Submitted()
    {
        var po = NewOrder();
        po.Ready();
        po.Submit(Guid.NewGuid(), "buyer", PurchaseOrderSubmissionChannel.EMAIL, "PO-1", 1, At);
        return po;
    }

    static void Close(PurchaseOrder po) => po.Close(Guid.NewGuid(), "buyer", "done", 0m, At);
    static void Cancel(PurchaseOrder po) => po.Cancel(Guid.NewGuid(), "buyer", "not needed", At);

    [Fact]
    public void Submit_needs_a_ready_order()
    {
        var po = NewOrder();
        // Submit on a draft throws with the message PO_NOT_READY.
        Assert.Equal("PO_NOT_READY", Assert.Throws<InvalidOperationException>(() => po.Submit(Guid.NewGuid(), "buyer", PurchaseOrderSubmissionChannel.EMAIL, "PO-1", 1, At)).Message);
        po.Ready();
        po.Submit(Guid.NewGuid(), "buyer", PurchaseOrderSubmissionChannel.EMAIL, "PO-1", 1, At);
        Assert.Equal(PurchaseOrderStatus.SUBMITTED, po.Status);
    }

    [Fact]
    public void A_header_edit_sends_a_ready_order_back_to_draft()
    {
        var po = NewOrder();
        po.Ready();
        // Lowercase 'huf' is stored as 'HUF', and the header edit puts the ready order back into
        // DRAFT.
        po.EditHeader(po.StoreId, po.SupplierId, "huf", null, null, null, null, null);
        Assert.Equal((PurchaseOrderStatus.DRAFT, "HUF"), (po.Status, po.Currency));
    }

    [Fact]
    public void A_submitted_order_with_nothing_received_can_be_closed_or_cancelled()
    {
        var closed = Submitted();
        Close(closed);
        Assert.Equal(PurchaseOrderStatus.CLOSED, closed.Status);
        var cancelled = Submitted();
        Cancel(cancelled);
        Assert.Equal(PurchaseOrderStatus.CANCELLED, cancelled.Status);
    }

    /// <summary>
    /// The ordered quantity is 10. Receiving 0 keeps SUBMITTED, 4 is partial, and both 10 and the
    /// over-delivery of 12 count as RECEIVED.
    /// </summary>
    [Theory]
    [InlineData(0, PurchaseOrderStatus.SUBMITTED)]
    [InlineData(4, PurchaseOrderStatus.PARTIALLY_RECEIVED)]
    [InlineData(10, PurchaseOrderStatus.RECEIVED)]
    [InlineData(12, PurchaseOrderStatus.RECEIVED)]
    public void Fulfillment_status_follows_received_against_ordered(int received, PurchaseOrderStatus status)
    {
        var po = Submitted();
        po.ApplyFulfillment(received, 10m);
        Assert.Equal(status, po.Status);
    }

    [Fact]
    public void Fulfillment_needs_a_submitted_open_order()
    {
        // A draft gets PO_NOT_SUBMITTED and a closed order gets PO_CLOSED, so these are two
        // separate checks with their own codes.
        Assert.Equal("PO_NOT_SUBMITTED", Assert.Throws<InvalidOperationException>(() => NewOrder().ApplyFulfillment(1m, 10m)).Message);
        var po = Submitted();
        Close(po);
        Assert.Equal("PO_CLOSED", Assert.Throws<InvalidOperationException>(() => po.ApplyFulfillment(1m, 10m)).Message);
    }

    [Fact]
    public void Once_goods_arrived_an_order_can_be_closed_but_not_cancelled()
    {
        var po = Submitted();
        // 4 of 10 received makes the order partly received. From then on Cancel is refused with
        // PO_NOT_CANCELLABLE, but Close is allowed.
        po.ApplyFulfillment(4m, 10m);
        Assert.Equal("PO_NOT_CANCELLABLE", Assert.Throws<InvalidOperationException>(() => Cancel(po)).Message);
        Close(po);
        Assert.Equal(PurchaseOrderStatus.CLOSED, po.Status);
    }

    [Fact]
    public void Draft_orders_cannot_close_and_finished_orders_refuse_every_change()
    {
        // Closing a draft throws PO_NOT_CLOSABLE. A draft that was cancelled directly then refuses
        // Ready, EnsureDraft, operational updates and Close.
        Assert.Equal("PO_NOT_CLOSABLE", Assert.Throws<InvalidOperationException>(() => Close(NewOrder())).Message);
        var po = NewOrder();
        Cancel(po);
        Assert.Throws<InvalidOperationException>(() => po.Ready());
        Assert.Throws<InvalidOperationException>(() => po.EnsureDraft());
        Assert.Throws<InvalidOperationException>(() => po.UpdateOperational("X", null, null));
        Assert.Throws<InvalidOperationException>(() => Close(po));
    }

    [Fact]
    public void Operational_details_are_kept_only_after_submission()
    {
        // Before submission an operational update throws PO_OPERATION_NOT_ALLOWED. After
        // submission the supplier's reference is stored.
        Assert.Equal("PO_OPERATION_NOT_ALLOWED", Assert.Throws<InvalidOperationException>(() => NewOrder().UpdateOperational("X", null, null)).Message);
        var po = Submitted();
        po.UpdateOperational("SUP-9", new DateOnly(2026, 3, 5), null);
        Assert.Equal("SUP-9", po.SupplierExternalReference);
    }

    [Theory]
    [InlineData("H1F")]
    [InlineData("HU")]
    [InlineData("HUFF")]
    public void Currency_must_be_three_letters(string currency) =>
        Assert.Throws<ArgumentException>(() => NewOrder(currency));

    /// <summary>
    /// First row: an UNKNOWN source that carries a net price of 100 is refused. Second row: a
    /// HISTORICAL_RECEIVING source without a receiving line id is refused. The bool chooses between
    /// a new id and null.
    /// </summary>
    [Theory]
    [InlineData(ExpectedPriceSource.UNKNOWN, 100.0, false, "UNKNOWN_PRICE_HAS_VALUE")]
    [InlineData(ExpectedPriceSource.HISTORICAL_RECEIVING, 100.0, false, "HISTORICAL_SOURCE_REQUIRED")]
    public void Order_line_price_must_match_its_source(ExpectedPriceSource source, double net, bool receivingLine, string code)
    {
        var ex = Assert.Throws<InvalidOperationException>(() => new PurchaseOrderLine(NewOrder(), Guid.NewGuid(), 1, Guid.NewGuid(), Guid.NewGuid(), "ITEM-1", "Water",
            null, null, 2m, "crate", 6m, 12m, (decimal)net, 0.27m, null, source, receivingLine ? Guid.NewGuid() : null, null, null, null, null));
        Assert.Equal(code, ex.Message);
    }
}

public class ReceivingDraftTests
{
    static ReceivingDraft NewDraft() => new(Guid.NewGuid(), Guid.NewGuid(), ReceivingSourceType.MANUAL, Guid.NewGuid(), "clerk", CheckoutTests.At);

    /// <summary>
    /// The same raw reference fills two header fields, and lowercase 'huf' checks that the currency
    /// is normalized.
    /// </summary>
    static void Header(ReceivingDraft draft, string reference = "ab-12 / 3") =>
        draft.SetHeader(Guid.NewGuid(), null, ReceivingDocumentType.INVOICE, reference, reference, null, null, "huf");

    [Fact]
    public void Only_a_ready_draft_finalizes()
    {
        var draft = NewDraft();
        // Finalize on a new draft throws DRAFT_NOT_READY. After Ready it finalizes and records the
        // given receiving id.
        Assert.Equal("DRAFT_NOT_READY", Assert.Throws<InvalidOperationException>(() => draft.Finalize(Guid.NewGuid())).Message);
        draft.Ready();
        var receiving = Guid.NewGuid();
        draft.Finalize(receiving);
        Assert.Equal((ReceivingDraftStatus.FINALIZED, receiving), (draft.Status, draft.GoodsReceivingId));
    }

    [Fact]
    public void A_header_edit_sends_a_ready_draft_back_to_review_with_a_normalized_reference_key()
    {
        var draft = NewDraft();
        draft.Ready();
        Header(draft);
        // 'ab-12 / 3' becomes the key 'AB123': the dash, slash and spaces are dropped and the
        // letters are upper-cased. The status falls back to REVIEW_REQUIRED.
        Assert.Equal((ReceivingDraftStatus.REVIEW_REQUIRED, "AB123", "HUF"), (draft.Status, draft.DocumentReferenceKey, draft.Currency));
    }

    /// <summary>
    /// Each delegate makes one change. The theory runs all five against both a finalized and a
    /// cancelled draft.
    /// </summary>
    public static TheoryData<Action<ReceivingDraft>> Mutators => new()
    {
        d => Header(d), d => d.RequireReview(), d => d.Ready(), d => d.Cancel(), d => d.Finalize(Guid.NewGuid())
    };

    [Theory]
    [MemberData(nameof(Mutators))]
    public void Finalized_and_cancelled_drafts_refuse_every_change(Action<ReceivingDraft> change)
    {
        var finalized = NewDraft();
        finalized.Ready();
        finalized.Finalize(Guid.NewGuid());
        var cancelled = NewDraft();
        cancelled.Cancel();
        Assert.Throws<InvalidOperationException>(() => change(finalized));
        Assert.Throws<InvalidOperationException>(() => change(cancelled));
    }

    /// <summary>
    /// Passes only the physical and sellable quantities; every other Accept argument is null.
    /// </summary>
    static void Accept(ReceivingDraftLine line, decimal? physical, decimal? sellable) =>
        line.Accept(null, null, null, null, null, null, null, null, null, null, physical, sellable, null, null, null, null, null, null, null, null, null);

    [Fact]
    public void Sellable_quantity_may_be_zero_but_never_above_physical()
    {
        var line = new ReceivingDraftLine(NewDraft(), "L1", ReceivingEvidenceProvenance.MANUAL, ReceivingLineClassification.MERCHANDISE, ReceivingLineClassification.MERCHANDISE);
        // Sellable 0 with physical 5 is allowed. Sellable 6 above physical 5 throws
        // InvalidOperationException, and physical 0 throws ArgumentOutOfRangeException.
        Accept(line, 5m, 0m);
        Assert.Throws<InvalidOperationException>(() => Accept(line, 5m, 6m));
        Assert.Throws<ArgumentOutOfRangeException>(() => Accept(line, 0m, null));
    }

    [Fact]
    public void A_non_merchandise_line_drops_its_product_link_and_counts_as_resolved()
    {
        var line = new ReceivingDraftLine(NewDraft(), "L1", ReceivingEvidenceProvenance.MANUAL, ReceivingLineClassification.MERCHANDISE, ReceivingLineClassification.MERCHANDISE);
        // Resolving with a conflict note and acknowledged set to false leaves the line UNRESOLVED.
        line.Resolve(Guid.NewGuid(), 1, Guid.NewGuid(), Guid.NewGuid(), default, null, null, "conflict", acknowledged: false);
        Assert.Equal(ReceivingReviewState.UNRESOLVED, line.ReviewState);
        // Reclassifying the line as freight clears its ProductId and marks it RESOLVED without
        // further review.
        line.Classify(ReceivingLineClassification.FREIGHT_SERVICE);
        Assert.Equal((null, ReceivingReviewState.RESOLVED), (line.ProductId, line.ReviewState));
    }
}
