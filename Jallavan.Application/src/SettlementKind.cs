/*
 * Defines two settlement kinds: cash and non-cash.
 */
namespace Jallavan.Application;

public enum SettlementKind { CASH, NON_CASH }
