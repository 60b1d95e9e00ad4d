/*
 * Has no members; both activation and confirmation requests send it.
 */
namespace LicensingAPI.Models
{
    public class LicenseRequestModel
    {
    }
}
