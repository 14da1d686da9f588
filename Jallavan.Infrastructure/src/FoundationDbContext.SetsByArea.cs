/*
 * Exposes the context's entity sets as read-only properties, grouped by business area, with one
 * area per line: tenant features, generic sale policies, cash sessions, stock transfers, devices
 * and central sync, web commerce, and operators with terminal software. Each property is
 * expression-bodied and calls Set<T>() on every read, so it stores no field of its own and hands
 * back the context's set for that entity type. Querying or saving through a set works only when
 * its entity type is part of the context's model.
 */
using Jallavan.Domain;
using Microsoft.EntityFrameworkCore;
namespace Jallavan.Infrastructure;
public sealed partial class FoundationDbContext:DbContext{public DbSet<TenantCapabilityEntitlementMutation> TenantCapabilityEntitlementMutations=>Set<TenantCapabilityEntitlementMutation>(); public DbSet<TenantFeatureConfiguration> TenantFeatureConfigurations=>Set<TenantFeatureConfiguration>(); public DbSet<StoreFeatureOverride> StoreFeatureOverrides=>Set<StoreFeatureOverride>(); public DbSet<FeatureConfigurationMutation> FeatureConfigurationMutations=>Set<FeatureConfigurationMutation>();
/// <summary>
/// Generic sales area: per-category sale policies and their mutation records, plus the cart lines
/// and sale lines. The cart and sale lines sit in separate sets, so each kind of line is queried
/// through its own property.
/// </summary>
public DbSet<GenericCategorySalePolicy> GenericCategorySalePolicies=>Set<GenericCategorySalePolicy>(); public DbSet<GenericPolicyMutation> GenericPolicyMutations=>Set<GenericPolicyMutation>(); public DbSet<GenericCartLine> GenericCartLines=>Set<GenericCartLine>(); public DbSet<GenericSaleLine> GenericSaleLines=>Set<GenericSaleLine>();
/// <summary>
/// Cash area: a dedicated number-sequence set sits beside the sessions, their cash movements,
/// settlement effects and mutation records. The sequence rows are kept apart from the sessions that
/// use them.
/// </summary>
public DbSet<CashSessionNumberSequence> CashSessionNumberSequences=>Set<CashSessionNumberSequence>(); public DbSet<CashSession> CashSessions=>Set<CashSession>(); public DbSet<CashMovement> CashMovements=>Set<CashMovement>(); public DbSet<CashSessionSettlementEffect> CashSessionSettlementEffects=>Set<CashSessionSettlementEffect>(); public DbSet<CashSessionMutation> CashSessionMutations=>Set<CashSessionMutation>();
/// <summary>
/// Stock transfer area: a number-sequence set and the transfer headers with their lines. Dispatches
/// and receipts each have their own header and line sets, so one transfer can be matched against
/// what was sent and what arrived. Lot allocations and mutation records complete the area.
/// </summary>
public DbSet<StockTransferNumberSequence> StockTransferNumberSequences=>Set<StockTransferNumberSequence>(); public DbSet<StockTransfer> StockTransfers=>Set<StockTransfer>(); public DbSet<StockTransferLine> StockTransferLines=>Set<StockTransferLine>(); public DbSet<StockTransferDispatch> StockTransferDispatches=>Set<StockTransferDispatch>(); public DbSet<StockTransferDispatchLine> StockTransferDispatchLines=>Set<StockTransferDispatchLine>(); public DbSet<StockTransferReceipt> StockTransferReceipts=>Set<StockTransferReceipt>(); public DbSet<StockTransferReceiptLine> StockTransferReceiptLines=>Set<StockTransferReceiptLine>(); public DbSet<StockTransferLotAllocation> StockTransferLotAllocations=>Set<StockTransferLotAllocation>(); public DbSet<StockTransferMutation> StockTransferMutations=>Set<StockTransferMutation>();
/// <summary>
/// Device and central sync area: device credentials, activation codes, challenges, installation
/// bindings, receipts and lifecycle mutations, then sync checkpoints, changes, mutations and
/// retention state. Platform identity provisioning, offline sale and stocktake-attempt acceptances,
/// and sync conflicts also live here.
/// </summary>
public DbSet<CentralDeviceCredential> CentralDeviceCredentials=>Set<CentralDeviceCredential>(); public DbSet<DeviceActivationCode> DeviceActivationCodes=>Set<DeviceActivationCode>(); public DbSet<DeviceActivationChallenge> DeviceActivationChallenges=>Set<DeviceActivationChallenge>(); public DbSet<DeviceInstallationBinding> DeviceInstallationBindings=>Set<DeviceInstallationBinding>(); public DbSet<DeviceLifecycleMutation> DeviceLifecycleMutations=>Set<DeviceLifecycleMutation>(); public DbSet<DeviceActivationReceipt> DeviceActivationReceipts=>Set<DeviceActivationReceipt>(); public DbSet<CentralSyncCheckpoint> CentralSyncCheckpoints => Set<CentralSyncCheckpoint>(); public DbSet<CentralSyncChange> CentralSyncChanges => Set<CentralSyncChange>(); public DbSet<CentralSyncMutation> CentralSyncMutations => Set<CentralSyncMutation>(); public DbSet<CentralSyncRetentionState> CentralSyncRetentionStates => Set<CentralSyncRetentionState>(); public DbSet<PlatformIdentityProvisioning> PlatformIdentityProvisionings => Set<PlatformIdentityProvisioning>(); public DbSet<OfflineSaleAcceptance> OfflineSaleAcceptances=>Set<OfflineSaleAcceptance>(); public DbSet<OfflineStocktakeAttemptAcceptance> OfflineStocktakeAttemptAcceptances=>Set<OfflineStocktakeAttemptAcceptance>(); public DbSet<CentralSyncConflict> CentralSyncConflicts=>Set<CentralSyncConflict>();
/// <summary>
/// Web commerce area: channels, product mappings, credential references and bootstrap runs, then
/// web orders with their lines, inventory reservations and deliveries. Order mutations,
/// publications and web conflicts close the area.
/// </summary>
public DbSet<CommerceChannel> CommerceChannels => Set<CommerceChannel>(); public DbSet<CommerceProductMapping> CommerceProductMappings => Set<CommerceProductMapping>(); public DbSet<CommerceCredentialReference> CommerceCredentialReferences => Set<CommerceCredentialReference>(); public DbSet<CommerceBootstrapRun> CommerceBootstrapRuns => Set<CommerceBootstrapRun>(); public DbSet<WebOrder> WebOrders => Set<WebOrder>(); public DbSet<WebOrderLine> WebOrderLines => Set<WebOrderLine>(); public DbSet<WebInventoryReservation> WebInventoryReservations => Set<WebInventoryReservation>(); public DbSet<WebDelivery> WebDeliveries => Set<WebDelivery>(); public DbSet<WebOrderMutation> WebOrderMutations => Set<WebOrderMutation>(); public DbSet<WebPublication> WebPublications => Set<WebPublication>(); public DbSet<WebConflict> WebConflicts => Set<WebConflict>();
/// <summary>
/// Operator sign-in and terminal software sets, used by the operator and POS update services.
/// </summary>
public DbSet<OperatorAccount> OperatorAccounts=>Set<OperatorAccount>(); public DbSet<OperatorMembership> OperatorMemberships=>Set<OperatorMembership>(); public DbSet<OperatorSession> OperatorSessions=>Set<OperatorSession>(); public DbSet<OperatorSecurityEvent> OperatorSecurityEvents=>Set<OperatorSecurityEvent>(); public DbSet<TerminalSoftwareInventory> TerminalSoftwareInventories=>Set<TerminalSoftwareInventory>(); public DbSet<TerminalSoftwareEvent> TerminalSoftwareEvents=>Set<TerminalSoftwareEvent>();
}
