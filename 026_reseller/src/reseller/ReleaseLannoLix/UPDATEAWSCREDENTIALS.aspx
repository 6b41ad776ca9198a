<%@ Page Language="C#" AutoEventWireup="true" Inherits="reseller.ReleaseLannoLix.UPDATEAWSCREDENTIALS" %>
<!DOCTYPE html>
<html>
<head>
    <title>S3 keys and bucket</title>
</head>
<body>
    <form id="form1" runat="server">
        <p>Access key id: <asp:TextBox ID="TxtAwsAccessKeyId" runat="server" /></p>
        <p>Secret access key: <asp:TextBox ID="TxtAwsSecretAccessKey" runat="server" /></p>
        <p>Bucket: <asp:TextBox ID="TxtAwsBucketName" runat="server" /></p>
        <asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
        <asp:Literal ID="ltlOutput" runat="server" />
    </form>
</body>
</html>
