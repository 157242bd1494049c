/*
 * User records keep these by name, because XmlSerializer writes enum names and Role stores
 * UserRoleEnum names, so a renamed member stops matching stored data.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
    public enum UserRoleEnum
    {
        None,
        SecurityViewer,
        SecurityAnalyst,
        AssetsAnalyst,
        Admin,
        SelraNiaConfiguration,
        SystemGuard,
        SystemExplorer
    }

    public enum ClientType
    {
        Exporer
    }

    public enum UserType
    {
        LocalUser,
        LocalAdmin
    }
}
