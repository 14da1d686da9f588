/*
 * Declares stocktake type, status and count method, plus six line statuses from NOT_COUNTED to
 * STALE.
 */
namespace Jallavan.Domain;

public enum StocktakeType { FULL_STORE, PARTIAL, CYCLE_COUNT }
public enum StocktakeStatus { DRAFT, OPEN, COUNTING, REVIEW, COMMITTED, CANCELLED }
public enum StocktakeCountMethod { MANUAL_SET, BARCODE_SCAN, IMPORTED_LIST, MOBILE }
public enum StocktakeLineStatus { NOT_COUNTED, COUNTED, MATCH, SURPLUS, SHORTAGE, STALE }
