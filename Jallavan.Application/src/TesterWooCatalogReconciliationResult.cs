/*
 * Counts from one catalog reconciliation, its request fingerprint and whether it was replayed.
 */
namespace Jallavan.Application;

public sealed record TesterWooCatalogReconciliationResult(string RequestFingerprint, int WooProductCount, int LinkedCount, int AlreadyLinkedCount, int UnmatchedWooCount, int ConflictCount, bool Replayed);
