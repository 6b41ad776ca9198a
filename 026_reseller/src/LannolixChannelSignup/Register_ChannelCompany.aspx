<%@ Page Language="C#" AutoEventWireup="true" Inherits="LannolixChannelSignup.RegisterChannelCompany" %>
<!DOCTYPE html>
<html>
<head><title>Register a channel company</title></head>
<body>
    <form id="form1" runat="server">
        <h3>Register a channel company</h3>
        <% if (!string.IsNullOrEmpty(ErrorMsg)) { %><p class="error" id="ErrorMsg"><%= HttpUtility.HtmlEncode(ErrorMsg) %></p><% } %>
        <p>Company: <asp:TextBox ID="formGroupCompanyName" runat="server" /></p>
        <p>Url: <asp:TextBox ID="formGroupCompanyUrl" runat="server" /></p>
        <p>Address: <asp:TextBox ID="formGroupCompanyAddr1" runat="server" /> <asp:TextBox ID="formGroupCompanyAddr2" runat="server" /></p>
        <p>City: <asp:TextBox ID="formGroupCompanyCity" runat="server" /> State: <asp:TextBox ID="formGroupCompanyState" runat="server" />
           Zip: <asp:TextBox ID="formGroupCompanyZip" runat="server" /> Country: <asp:TextBox ID="formGroupCompanyCountry" runat="server" /></p>
        <asp:Button ID="BtnRegisterCompany" runat="server" Text="Register" OnClick="BtnRegisterCompany_Click" />
        <asp:HyperLink ID="HyperLink1" runat="server" NavigateUrl="ListChannelCompany.aspx" Text="Channel companies" />
    </form>
</body>
</html>
