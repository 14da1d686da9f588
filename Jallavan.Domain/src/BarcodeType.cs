/*
 * Declares BarcodeType with four values: UNIT, PACKAGE, LEGACY and INTERNAL.
 */
namespace Jallavan.Domain;

public enum BarcodeType { UNIT, PACKAGE, LEGACY, INTERNAL }
