/*
 * Lists three observed device states: available, unavailable and error.
 */
namespace Jallavan.Application;

public enum ObservedDeviceStatus { AVAILABLE, UNAVAILABLE, ERROR }
