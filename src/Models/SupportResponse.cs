/*
 * Holds only the ticket number that answers a support request.
 */
namespace LicensingService.Models
{
    public class SupportResponse
    {
        public int TicketId { get; set; }
    }
}
