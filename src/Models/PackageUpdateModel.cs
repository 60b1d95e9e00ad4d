/*
 * Has no members; it is the only argument of package update requests.
 */
namespace LicensingAPI.Models
{
    public class PackageUpdateModel
    {
    }
}
