/*
 * Lists recognition outcomes: a known tenant product, one or several global matches, a possible
 * tenant duplicate, or unknown.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public enum RecognitionKind { KNOWN_TENANT_PRODUCT, GLOBAL_MATCH, POSSIBLE_TENANT_DUPLICATE, MULTIPLE_GLOBAL_CANDIDATES, UNKNOWN }
