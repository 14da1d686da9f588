/*
 * Carries a store presentation save: the expected revision, the active value, the branding JSON
 * document, the actor login and an operation id.
 */
using System.Text.Json;

namespace Jallavan.Application;

public sealed record SaveStorePresentationCommand(Guid TenantId, Guid StoreId, string ExpectedRevision, string Active, JsonDocument Branding, string ActorLogin, Guid OperationId);
