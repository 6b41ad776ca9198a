<%@ Application Language="C#" %>
<script runat="server">
    // The cloud node's manager starts with the web app: it opens the TCP listener the storage nodes connect to.
    void Application_Start(object sender, EventArgs e)
    {
        Application["NodeMgr"] = VelteZo.GladCloudNodeMgr.gNodeMgr;
    }
</script>
