/*
 * Lists purchase order failure points, from the header and line writes through to close and
 * cancel.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public enum PurchaseOrderFailurePoint { AFTER_HEADER, AFTER_LINE, AFTER_READY, AFTER_SEQUENCE, AFTER_SUBMIT, AFTER_ALLOCATION, AFTER_STATUS, AFTER_CLOSE, AFTER_CANCEL }
