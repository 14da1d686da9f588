/*
 * Declares ReceiptMutationKind, whose only value is CREATED.
 */
namespace Jallavan.Domain;

public enum ReceiptMutationKind { CREATED }
