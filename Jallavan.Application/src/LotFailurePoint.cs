/*
 * Names the steps after which ILotFailureInjector.HitAsync can be called, from baseline evidence
 * through to the advisory write.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public enum LotFailurePoint { AFTER_BASELINE_EVIDENCE, AFTER_FIRST_SALE_OUT, AFTER_RETURN_IN, AFTER_RECEIVING_IN, AFTER_ADJUSTMENT_EFFECT, AFTER_STOCKTAKE_EFFECT, AFTER_DISPOSAL_PRODUCT_MOVEMENT, AFTER_ADVISORY_WRITE }
