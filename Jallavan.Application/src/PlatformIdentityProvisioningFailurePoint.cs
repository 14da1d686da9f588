using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// Named steps at which identity provisioning can be failed on purpose.
/// </summary>
public enum PlatformIdentityProvisioningFailurePoint { AFTER_SAVE_BEFORE_COMMIT, AFTER_GLOBAL_CATALOGUE_CUTOVER_BEFORE_SNAPSHOT }
