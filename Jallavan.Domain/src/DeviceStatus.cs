/*
 * Declares DeviceStatus with three values: PENDING, ACTIVE and REVOKED.
 */
namespace Jallavan.Domain;

public enum DeviceStatus { PENDING, ACTIVE, REVOKED }
