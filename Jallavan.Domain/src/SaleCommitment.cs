/*
 * Declares sale line origin, sale source and sale mutation kinds, plus a single-value sale status
 * and a single-value offline acceptance state.
 */
namespace Jallavan.Domain;

public enum SaleLineOrigin { REGISTERED_PRODUCT, GENERIC_CATEGORY }
public enum SaleSource { POS, WEBSHOP, MOBILE, IMPORT }
public enum SaleMutationKind { SALE_CREATED, PAYMENT_RECORDED, PROMOTION_CONSUMED, CART_CONVERTED }
public enum SaleStatus { COMMITTED }
public enum OfflineAcceptanceState { ACCEPTED }
