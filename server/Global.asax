<%@ Application Language="C#" %>
<script runat="server">
    // The cloud node's manager starts with the web app: it opens the TCP listener the storage nodes connect to.
    // This app serves the namespace service too (/namespace/n.svc): its change numbers come from the database, as the
    // namespace keeps them, rather than over HTTP from itself (the manager's start asks for one).
    // The app's calls to itself (the storage node's reports to the namespace, its file-server tickets) go out side by
    // side from the first one on, as the handlers' own static settings of the connection limit mean.
    void Application_Start(object sender, EventArgs e)
    {
        System.Net.ServicePointManager.DefaultConnectionLimit = 1000;
        user.GladConfigChangeNotificationMgr.mInNameSpace = true;
        StartNodeMgr();
    }

    // A method of its own: Mono runs the manager's static constructor when it compiles the method that names it.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void StartNodeMgr()
    {
        Application["NodeMgr"] = VelteZo.GladCloudNodeMgr.gNodeMgr;
    }
</script>
