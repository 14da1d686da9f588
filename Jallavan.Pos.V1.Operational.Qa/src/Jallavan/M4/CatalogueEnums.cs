namespace Jallavan.M4;

/// <summary>Catalogue row status as the central export writes it (an integer).</summary>
public enum CatalogueStatus { Unknown = 0, Active = 1, Retired = 2 }

/// <summary>Whether a product carries the DRS deposit; Unknown is not representable in the legacy POS.</summary>
public enum DrsApplicability { Unknown = 0, Applicable = 1, NotApplicable = 2 }

/// <summary>The kind of a product's legacy identity row; only incoming legacy ids count for the crosswalk.</summary>
public enum LegacyIdentityKind { Unknown = 0, IncomingLegacy = 1 }
