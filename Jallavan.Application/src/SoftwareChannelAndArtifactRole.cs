/*
 * Defines the release channels tester, canary and stable, and the artifact roles installer and
 * update payload.
 */
using System.Text.Json;
using Jallavan.Domain;

namespace Jallavan.Application;

public enum SoftwareChannel { TESTER, CANARY, STABLE }
public enum SoftwareArtifactRole { INSTALLER, UPDATE_PAYLOAD }
