/*
 * Declares server-side verification of a sale abandonment target, which returns a proof.
 */
namespace Jallavan.Application;

public interface ISaleAbandonmentServerVerifier
{
    Task<SaleAbandonmentServerProof> VerifyAsync(SaleAbandonmentTarget target, CancellationToken cancellationToken);
}
