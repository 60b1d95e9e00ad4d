/*
 * Has no members; a successful package update body is read into it.
 */
namespace LicensingAPI.Models
{
    public class PackageUpdateResponseModel
    {
    }
}
