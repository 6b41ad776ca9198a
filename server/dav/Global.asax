<%@ Application Language="C#" %>
<script runat="server">
    // The WebDAV application calls the server's namespace service and storage handlers for every request (and asks
    // for change numbers while it checks a sign-in): its calls go out side by side, as the root app's (../Global.asax).
    void Application_Start(object sender, EventArgs e)
    {
        System.Net.ServicePointManager.DefaultConnectionLimit = 1000;
    }
</script>
