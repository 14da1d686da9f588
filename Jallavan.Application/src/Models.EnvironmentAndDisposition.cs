/*
 * Defines two plain enums: two environments and four web remote dispositions.
 */
namespace Jallavan.Application;

public enum JallavanEnvironment { Live, Tester }
public enum WebRemoteDisposition { SUCCESS, RETRY, UNKNOWN_RESULT, DEAD_LETTER }
