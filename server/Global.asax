<%@ Application Language="C#" %>
<script runat="server">
    // The cloud node's manager starts with the web app: it opens the TCP listener the storage nodes connect to.
    void Application_Start(object sender, EventArgs e)
    {
        // This app serves the node's namespace service (/namespace/n.svc): it keeps the change numbers in the database.
        user.GladConfigChangeNotificationMgr.mInNameSpace = true;
        Application["NodeMgr"] = VelteZo.GladCloudNodeMgr.gNodeMgr;
    }
</script>
