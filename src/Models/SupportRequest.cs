/*
 * Has no members; it is the body sent to create a support ticket.
 */
namespace LicensingService.Models
{
    public class SupportRequest
    {
    }
}
