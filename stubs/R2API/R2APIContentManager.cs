// Stand-in for R2API's content-management plug-in identity (its GUID for [BepInDependency]).
namespace R2API.ContentManagement
{
    public static class R2APIContentManager
    {
        public const string PluginGUID = "com.bepis.r2api.content_management";
    }
}
