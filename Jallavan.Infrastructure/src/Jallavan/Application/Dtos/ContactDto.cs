/*
 * Carries a contact's two optional integer identifiers; either stays null when unset.
 */
namespace Jallavan.Application.Dtos
{
    public class ContactDto
    {
        public int? DonplusId { get; set; }
        public int? ExteriorId { get; set; }
    }
}
