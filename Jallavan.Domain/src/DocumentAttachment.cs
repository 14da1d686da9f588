/*
 * Declares whether a document asset is original or derived, and whether it is available or purged.
 */
namespace Jallavan.Domain;

public enum DocumentAssetKind { ORIGINAL, DERIVED }
public enum DocumentAssetLifecycle { AVAILABLE, PURGED }
