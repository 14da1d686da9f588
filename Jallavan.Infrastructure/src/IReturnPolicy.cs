/*
 * Declares two synchronous boolean checks: one on a single sale line, and one on a sale against a
 * return timestamp.
 */
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public interface IReturnPolicy
{
    bool IsProductEligible(SaleLine line);

    bool IsWithinWindow(Sale sale, DateTimeOffset returnAt);
}
