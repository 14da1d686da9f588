/*
 * Declares four expiry warning bands and two policies for selling expired items.
 */
namespace Jallavan.Domain;

public enum ExpiryWarningBand { NONE, ORANGE, RED, EXPIRED }
public enum ExpiredSalePolicy { BLOCK_NORMAL_SALE, MANAGER_OVERRIDE_FUTURE }
