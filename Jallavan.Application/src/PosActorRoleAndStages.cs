/*
 * Defines the POS actor roles, the provisioning stages from activated through to ready, and the
 * update stages, which end in succeeded, failed or rolled back.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public enum PosActorRole
{
    STAFF,
    MANAGER,
    ADMIN,
    OWNER
}

public enum PosProvisioningStage
{
    ACTIVATED,
    BOOTSTRAP_REQUESTED,
    SNAPSHOT_DOWNLOADING,
    SNAPSHOT_APPLIED,
    DELTA_REPLAYING,
    CAUGHT_UP,
    REALTIME_CONNECTED,
    INTEGRITY_PASS,
    READY
}

public enum PosUpdateStage
{
    CHECKED,
    DOWNLOADING,
    VERIFIED,
    PREPARED,
    INSTALLING,
    RESTARTING,
    SUCCEEDED,
    FAILED,
    ROLLED_BACK
}
