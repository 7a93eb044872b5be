// Stand-in for nopCommerce's standard permission names.
namespace Nop.Services.Security;

/// <summary>
/// System names of the standard permissions.
/// </summary>
public static class StandardPermission
{
    public static class Configuration
    {
        public const string MANAGE_PLUGINS = "Configuration.ManagePlugins";
    }
}
