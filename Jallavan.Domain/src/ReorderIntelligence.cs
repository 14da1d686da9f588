/*
 * Declares reorder settings: which sales quantity drives demand, how package counts are rounded,
 * how suppliers are chosen, and one acknowledgement state.
 */
namespace Jallavan.Domain;

public enum ReorderDemandBasis { GROSS_SALES_QUANTITY, NET_SALES_QUANTITY }

public enum ReorderPackageRoundingMode { ROUND_UP, ROUND_NEAREST, EXACT_IF_ALLOWED }

public enum ReorderSupplierResolutionMode { PREFERRED_ONLY, PREFERRED_THEN_HISTORICAL_CHEAPEST, EXPLICIT_ONLY }

public enum ReorderAcknowledgementState { ORDERED_WAITING_FOR_RECEIVING }
