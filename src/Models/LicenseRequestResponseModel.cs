/*
 * Has no members; tests read it from a bare "<LicenseRequestResponseModel />" body.
 */
namespace LicensingAPI.Models
{
    public class LicenseRequestResponseModel
    {
    }
}
