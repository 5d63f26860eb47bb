<%@ Application Language="C#" %>
<%@ Import Namespace="System.Web.Http" %>
<script runat="server">
    // The host's part: the route that it gives a [PluginController("MediaUploader")] back-office API controller.
    void Application_Start()
    {
        GlobalConfiguration.Configure(config => config.Routes.MapHttpRoute("MediaUploader", "umbraco/backoffice/MediaUploader/{controller}/{action}"));
    }
</script>
