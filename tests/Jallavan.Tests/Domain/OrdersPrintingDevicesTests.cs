/*
 * Checks the state rules of web orders, print jobs, device activation codes and challenges,
 * devices and installation bindings. Every test builds new objects on top of CheckoutTests.Shop
 * and its fixed time At. The print job tests use the whole checkout chain: a cart with Chained
 * totals, a converted sale, a 92 HUF cash payment and a restored receipt. So a change to the
 * checkout totals or rules also reaches these tests.
 */
using System.Security.Cryptography;
using Jallavan.Domain;

namespace Jallavan.Tests.Domain;

public class WebOrderTests
{
    /// <summary>
    /// 64 uppercase hex characters, which is the form of a SHA-256 hex digest. The order is
    /// expected to store it in lowercase.
    /// </summary>
    static readonly string Hash = new('A', 64);

    static CommerceChannel Channel(string url = "https://shop.example")
    {
        var (tenant, store, _) = CheckoutTests.Shop();
        return new CommerceChannel(tenant, store, "WOO", "Webshop", url, Guid.NewGuid());
    }

    /// <summary>
    /// An empty argument selects Hash. Tests that pass a malformed hash replace it.
    /// </summary>
    static WebOrder NewOrder(string hash = "") => new(Channel(), "1001", "#1001", "HUF", WebPaymentState.PREPAID_VERIFIED,
        hash == "" ? Hash : hash, "customer-1", "{}", null, CheckoutTests.At);

    [Fact]
    public void An_order_moves_forward_through_picking_to_completed()
    {
        var order = NewOrder();
        // Each step runs once in this order, ending in COMPLETED.
        order.Accept();
        order.BeginPicking();
        order.Ready();
        order.Complete();
        Assert.Equal(WebOrderState.COMPLETED, order.State);
    }

    [Fact]
    public void Repeated_or_backward_moves_are_refused()
    {
        var order = NewOrder();
        // BeginPicking is accepted straight from a new order, without Accept. After that,
        // repeating the step or going back to Accept throws.
        order.BeginPicking();
        Assert.Throws<InvalidOperationException>(() => order.BeginPicking());
        Assert.Throws<InvalidOperationException>(() => order.Accept());
    }

    [Fact]
    public void A_completed_order_cannot_be_cancelled_and_a_cancelled_one_cannot_move()
    {
        var completed = NewOrder();
        // Complete is called on a new order, so completion does not need the middle steps.
        completed.Complete();
        // The exception message is the error code itself and is compared exactly.
        Assert.Equal("COMPLETED_ORDER_IMMUTABLE", Assert.Throws<InvalidOperationException>(() => completed.Cancel()).Message);
        var cancelled = NewOrder();
        cancelled.Cancel();
        Assert.Throws<InvalidOperationException>(() => cancelled.Accept());
    }

    [Fact]
    public void A_conflict_marks_open_orders_only()
    {
        var open = NewOrder();
        open.MarkConflict();
        Assert.Equal(WebOrderState.CONFLICT, open.State);
        var completed = NewOrder();
        completed.Complete();
        // MarkConflict on a completed order is expected not to throw and to leave the order
        // COMPLETED.
        completed.MarkConflict();
        Assert.Equal(WebOrderState.COMPLETED, completed.State);
    }

    [Fact]
    public void The_payload_hash_must_be_sha256_hex_and_is_kept_lowercase()
    {
        // The uppercase 'A' digest comes back as lowercase 'a'.
        Assert.Equal(new string('a', 64), NewOrder().PayloadHash);
        // 'g' is not a hex digit, and 63 characters is one short of a SHA-256 hex digest.
        Assert.Throws<ArgumentException>(() => NewOrder(new string('g', 64)));
        Assert.Throws<ArgumentException>(() => NewOrder(new string('a', 63)));
    }

    [Fact]
    public void A_channel_needs_an_https_url() => Assert.Throws<ArgumentException>(() => Channel("http://shop.example"));
}

public class PrintJobTests
{
    static readonly DateTimeOffset At = CheckoutTests.At;
    /// <summary>
    /// A 30 second lease: a claim made at At ends at At + 30 s. The expiry test checks both sides
    /// of that instant.
    /// </summary>
    static readonly TimeSpan Lease = TimeSpan.FromSeconds(30);

    sealed record Setup(Receipt Receipt, Tenant Tenant, Store Store, Terminal Terminal);

    /// <summary>
    /// The receipt goes through the full checkout path. The payment is exactly 92 HUF because
    /// Payment refuses any amount or currency that does not settle the sale.
    /// </summary>
    static Setup Shop()
    {
        var (tenant, store, terminal) = CheckoutTests.Shop();
        var cart = new Cart(tenant, store, terminal);
        cart.SetTotals(CheckoutTests.Chained);
        var sale = CheckoutTests.Checkout(cart);
        var payment = new Payment(sale, PaymentMethod.CASH, 92m, "HUF", At);
        var receipt = Receipt.RestoreOffline(Guid.NewGuid(), sale, payment, "R-1", "token", new string('0', 64), Guid.NewGuid(), At, "Europe/Budapest",
            new DateTime(2026, 3, 1, 10, 0, 0), "ST01", "Jallavan Kft", "Jallavan", "Budapest", "T1", "Till 1", "12345678-2-42", "hu-HU", null, null, null);
        return new(receipt, tenant, store, terminal);
    }

    /// <summary>
    /// Without a terminal the printer is not tied to a till. The reprint test passes a second till
    /// to tie the printer to it.
    /// </summary>
    static PrinterTarget Target(Setup s, PrinterRole role = PrinterRole.RECEIPT_PRINTER, Terminal? terminal = null) =>
        new(s.Tenant, s.Store, role, "printer-1", terminal);

    static PrintJob Job(Setup s, PrinterTarget? target, PrintJobType type = PrintJobType.ORIGINAL_RECEIPT) =>
        new(s.Receipt, target, type, Guid.NewGuid(), At, "anna");

    [Fact]
    public void A_job_with_a_receipt_printer_waits_and_one_without_fails_at_once()
    {
        var s = Shop();
        Assert.Equal(PrintJobState.PENDING, Job(s, Target(s)).State);
        var orphan = Job(s, null);
        // A job without a target is already FAILED when created, with the error code
        // NO_RECEIPT_PRINTER_TARGET and FailedAt set to the creation time.
        Assert.Equal((PrintJobState.FAILED, "NO_RECEIPT_PRINTER_TARGET", At), (orphan.State, orphan.LastError, orphan.FailedAt));
    }

    [Fact]
    public void Only_an_enabled_receipt_printer_takes_a_job()
    {
        var s = Shop();
        // A label printer is refused when the job is built, and so is a receipt printer that has
        // been disabled.
        Assert.Throws<ArgumentException>(() => Job(s, Target(s, PrinterRole.LABEL_PRINTER)));
        var disabled = Target(s);
        disabled.Disable();
        Assert.Throws<ArgumentException>(() => Job(s, disabled));
    }

    [Fact]
    public void The_claimant_completes_within_the_lease_and_the_job_is_then_final()
    {
        var s = Shop();
        var target = Target(s);
        var job = Job(s, target);
        // The first claim returns 1. After the lease expires, the next claim in the expiry test
        // returns 2.
        Assert.Equal(1, job.Claim(target, "agent-1", At, Lease));
        Assert.Throws<InvalidOperationException>(() => job.Claim(target, "agent-2", At, Lease));
        // Only the agent that claimed the job may complete it, so agent-2 is refused.
        Assert.Throws<InvalidOperationException>(() => job.Complete("agent-2", At.AddSeconds(1)));
        // Completing at At + 30 s, the lease end, is still accepted.
        job.Complete("agent-1", At.AddSeconds(30));
        Assert.Equal(PrintJobState.COMPLETED, job.State);
        // A completed job cannot be claimed again, even after its lease has passed.
        Assert.Throws<InvalidOperationException>(() => job.Claim(target, "agent-1", At.AddMinutes(1), Lease));
    }

    [Fact]
    public void A_lapsed_claim_expires_to_failed_and_can_be_claimed_again()
    {
        var s = Shop();
        var target = Target(s);
        var job = Job(s, target);
        job.Claim(target, "agent-1", At, Lease);
        // At 29 s the lease is still running, so expiry is refused.
        Assert.Throws<InvalidOperationException>(() => job.ExpireClaim(At.AddSeconds(29)));
        // At 31 s the lease has passed, so even the agent that claimed the job can no longer fail
        // it.
        Assert.Throws<InvalidOperationException>(() => job.Fail("agent-1", At.AddSeconds(31), "paper out"));
        // Expiry at exactly 30 s succeeds and marks the job FAILED with CLAIM_LEASE_EXPIRED.
        job.ExpireClaim(At.AddSeconds(30));
        Assert.Equal((PrintJobState.FAILED, "CLAIM_LEASE_EXPIRED"), (job.State, job.LastError));
        // A job that failed by expiry accepts a new claim from another agent, and the claim count
        // becomes 2.
        Assert.Equal(2, job.Claim(target, "agent-2", At.AddMinutes(1), Lease));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(86401)]
    public void The_lease_is_over_zero_and_at_most_a_day(int seconds)
    {
        var s = Shop();
        var target = Target(s);
        Assert.Throws<ArgumentOutOfRangeException>(() => Job(s, target).Claim(target, "agent-1", At, TimeSpan.FromSeconds(seconds)));
    }

    [Fact]
    public void A_terminal_printer_claims_other_terminals_jobs_only_as_reprints()
    {
        var s = Shop();
        var otherTill = new Terminal(s.Tenant, s.Store, "T2", "Till 2");
        var tillPrinter = Target(s, terminal: otherTill);
        // The receipt comes from a sale on T1. T2's printer is refused the original with
        // UnauthorizedAccessException but may claim a reprint.
        Assert.Throws<UnauthorizedAccessException>(() => Job(s, Target(s)).Claim(tillPrinter, "agent-1", At, Lease));
        Assert.Equal(1, Job(s, Target(s), PrintJobType.REPRINT_RECEIPT).Claim(tillPrinter, "agent-1", At, Lease));
    }
}

public class DeviceActivationTests
{
    static readonly DateTimeOffset At = CheckoutTests.At;

    /// <summary>
    /// The code expires at At + 10 minutes and allows 3 failed attempts unless a test passes
    /// another limit.
    /// </summary>
    static DeviceActivationCode Code(int attempts = 3) => new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), DeviceReleaseChannel.TESTER,
        DeviceActivationPurpose.NEW_DEVICE, "code-1", "hash", "salt", "protected", At.AddMinutes(10), attempts, Guid.NewGuid(), "fp", "admin", "new till", At);

    [Fact]
    public void A_code_is_consumed_once_before_it_expires()
    {
        // At the exact expiry instant the code is no longer available, so a code must be used
        // before that instant.
        Assert.False(Code().Available(At.AddMinutes(10)));
        var code = Code();
        code.Consume(At.AddMinutes(9));
        Assert.Equal(DeviceActivationCodeStatus.CONSUMED, code.Status);
        Assert.Throws<InvalidOperationException>(() => code.Consume(At.AddMinutes(9)));
        // Revoking a consumed code does not throw and leaves it CONSUMED.
        code.Revoke(At.AddMinutes(9));
        Assert.Equal(DeviceActivationCodeStatus.CONSUMED, code.Status);
    }

    [Fact]
    public void Reaching_the_attempt_limit_revokes_the_code()
    {
        var code = Code(attempts: 2);
        // With a limit of 2, one failure leaves the code available and the second failure revokes
        // it. After that, both failing and consuming throw.
        code.Failed(At);
        Assert.True(code.Available(At));
        code.Failed(At);
        Assert.Equal(DeviceActivationCodeStatus.REVOKED, code.Status);
        Assert.Throws<InvalidOperationException>(() => code.Failed(At));
        Assert.Throws<InvalidOperationException>(() => code.Consume(At));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(21)]
    public void The_attempt_limit_is_one_to_twenty(int attempts) => Assert.Throws<ArgumentException>(() => Code(attempts));

    [Fact]
    public void A_challenge_is_consumed_once_strictly_before_expiry()
    {
        // Each challenge expires at At + 2 minutes. Consuming at that instant throws, while
        // consuming a minute earlier succeeds once.
        DeviceActivationChallenge Challenge() => new(Code(), new string('a', 64), "protected", "fp", Guid.NewGuid(), At, At.AddMinutes(2));
        Assert.Throws<InvalidOperationException>(() => Challenge().Consume(At.AddMinutes(2)));
        var challenge = Challenge();
        challenge.Consume(At.AddMinutes(1));
        Assert.Throws<InvalidOperationException>(() => challenge.Consume(At.AddMinutes(1)));
    }

    /// <summary>
    /// Makes a new key on the given curve and keeps only its public SubjectPublicKeyInfo as base64.
    /// The key itself is disposed when the method returns.
    /// </summary>
    static (Device Device, string Spki) PendingDevice(ECCurve curve)
    {
        var (tenant, _, terminal) = CheckoutTests.Shop();
        using var key = ECDsa.Create(curve);
        return (new Device(tenant, terminal), Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
    }

    [Fact]
    public void A_pending_device_activates_once_with_a_p256_key_and_is_seen_forward_only()
    {
        var (device, spki) = PendingDevice(ECCurve.NamedCurves.nistP256);
        device.Activate(spki, "ECDSA_P256_SHA256", At);
        Assert.Equal(DeviceStatus.ACTIVE, device.Status);
        // The fingerprint is expected to be the lowercase hex SHA-256 of the decoded SPKI bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(spki))), device.KeyFingerprint);
        Assert.Throws<InvalidOperationException>(() => device.Activate(spki, "ECDSA_P256_SHA256", At));
        device.Seen(At.AddMinutes(5));
        // Seen times must not go backwards: 4 minutes after a sighting at 5 minutes is refused.
        Assert.Throws<InvalidOperationException>(() => device.Seen(At.AddMinutes(4)));
        device.Revoke(At.AddMinutes(6));
        // After Revoke the device can no longer be seen.
        Assert.Throws<InvalidOperationException>(() => device.Seen(At.AddMinutes(7)));
    }

    [Fact]
    public void Other_algorithms_and_curves_are_refused()
    {
        var (p256, spki) = PendingDevice(ECCurve.NamedCurves.nistP256);
        // The algorithm name and the key's curve must both be P-256: an RSA name with a P-256 key
        // is refused, and so is a P-384 key with the P-256 name.
        Assert.Throws<ArgumentException>(() => p256.Activate(spki, "RSA_SHA256", At));
        var (p384, spki384) = PendingDevice(ECCurve.NamedCurves.nistP384);
        Assert.Throws<ArgumentException>(() => p384.Activate(spki384, "ECDSA_P256_SHA256", At));
    }

    [Fact]
    public void A_binding_is_superseded_once_and_a_later_revoke_changes_nothing()
    {
        var (tenant, store, terminal) = CheckoutTests.Shop();
        var device = new Device(tenant, terminal);
        var binding = new DeviceInstallationBinding(tenant.Id, store.Id, terminal.Id, device, DeviceReleaseChannel.TESTER, "install-1", "Till PC", Guid.NewGuid(), null, At);
        // Supersede works once. A later Revoke does not throw, and the status and end time stay
        // those of the first Supersede.
        binding.Supersede(Guid.NewGuid(), At.AddDays(1));
        Assert.Throws<InvalidOperationException>(() => binding.Supersede(Guid.NewGuid(), At.AddDays(2)));
        binding.Revoke(At.AddDays(3));
        Assert.Equal((DeviceInstallationBindingStatus.SUPERSEDED, At.AddDays(1)), (binding.Status, binding.EndedAtUtc));
    }
}
