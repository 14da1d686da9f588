/*
 * Declares the capability access enums: category, scope, access model, grant source and effect,
 * desired and per-store override states, configuration scope and mutations, entitlement lifecycle,
 * mutations and sources, and catalog import status.
 */
namespace Jallavan.Domain;

public enum CapabilityCategory { CORE, OPERATIONS, DEVICE, INVENTORY, COMMERCE, CUSTOMER, INTEGRATION, INCLUDED_OPTIONAL, PAID_LICENSED }
public enum CapabilityScope { TENANT_ONLY, TENANT_AND_STORE }
public enum CapabilityAccessModel { REQUIRED_CORE, INCLUDED_OPTIONAL, ENTITLEMENT_REQUIRED }
/// <summary>
/// GrantSource spells its add-on member ADDON, while CapabilityEntitlementSource spells it ADD_ON,
/// so converting between the two by name fails for that value.
/// </summary>
public enum GrantSource { PLAN, ADDON, TRIAL, MANUAL }
public enum GrantEffect { GRANT, FORCE_ENABLED, FORCE_DISABLED }
public enum CapabilityDesiredState { DEFAULT, ENABLED, DISABLED }
public enum StoreCapabilityOverrideState { INHERIT, ENABLED, DISABLED }
public enum CapabilityConfigurationScope { TENANT, STORE }
public enum CapabilityConfigurationMutationType { ENABLED, DISABLED, RESET_TO_DEFAULT, STORE_OVERRIDE_ENABLED, STORE_OVERRIDE_DISABLED, STORE_OVERRIDE_RESET }
public enum CapabilityEntitlementLifecycle { ACTIVE, SUSPENDED, ENDED }
public enum CapabilityEntitlementMutationType { GRANTED, SUSPENDED, REACTIVATED, ENDED }
public enum CapabilityEntitlementSource { PLAN, ADD_ON, TRIAL, ADMIN_GRANT, PILOT }
public enum CatalogImportStatus { RUNNING, COMPLETED, FAILED }
