/*
 * Declares two reorder commands: setting participation, which returns the resulting participation,
 * and acknowledging a reorder, which returns an acknowledgement.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public interface IReorderParticipationService
{
    Task<ReorderParticipation> SetAsync(SetReorderParticipationCommand command, CancellationToken cancellationToken = default);
    Task<ReorderAcknowledgement> AcknowledgeAsync(AcknowledgeReorderCommand command, CancellationToken cancellationToken = default);
}
