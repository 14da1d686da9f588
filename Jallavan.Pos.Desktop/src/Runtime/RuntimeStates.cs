/*
 * Gathers the runtime status enums: sync, catch-up and connection states, local storage health,
 * product conflict outcomes, receiving button tone, stocktake modes and the Hungarian or
 * Vietnamese UI language.
 */
namespace Jallavan.Pos.Desktop.Runtime;

public enum DistributedSyncState { Synchronizing, OfflineLocal, ConflictAttention, CaughtUp, ResyncRequired }
public enum LocalOperationalHealth { ABSENT, HEALTHY, REPAIR_REQUIRED, RECOVERY_REQUIRED }
public enum LocalProductConflictDisposition { AlreadyConverged, RebasedLocal, GenuineConflict }
public enum PosConnectionState { OnlineSynchronized, OnlinePending, OnlineSynchronizing, Offline, OfflinePending, AuthenticationRequired, Conflict, StorageUnavailable, UpdateRequired }
public enum ReceivingFinalizeVisualTone { NeutralDisabled, SuccessPrimary }
public enum StocktakeWorkspaceMode { START, COUNT, REVIEW, HISTORY, FINALIZED }
public enum SyncCatchUpState { CaughtUp, Pending, Syncing, Error }
public enum UiLanguage { Hungarian, Vietnamese }
