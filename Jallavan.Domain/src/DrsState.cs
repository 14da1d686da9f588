/*
 * Declares DrsState as a two-value switch, OFF or ON.
 */
namespace Jallavan.Domain;

public enum DrsState { OFF, ON }
