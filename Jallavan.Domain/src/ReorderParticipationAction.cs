/*
 * Declares three reorder participation actions: ENABLED, EXCLUDED and RE_ENABLED.
 */
namespace Jallavan.Domain;

public enum ReorderParticipationAction { ENABLED, EXCLUDED, RE_ENABLED }
