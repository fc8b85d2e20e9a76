<%@ Page Language="C#" AutoEventWireup="true" CodeFile="frmImportNsdlClients.aspx.cs" Inherits="management_frmImportNsdlClients" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Import NSDL Clients</title>
    <script type="text/javascript">
        function SignOff() { window.location = '../Login.aspx'; }
        function height() { if (window.frameElement) window.frameElement.height = document.body.scrollHeight; }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <h3>Import NSDL Clients</h3>
        <p>Client file <asp:FileUpload ID="FileUpload1" runat="server" />
            <asp:DropDownList ID="ddlVersion" runat="server">
                <asp:ListItem Value="1">Version 1: BenAccountID~BenType~Name</asp:ListItem>
                <asp:ListItem Value="2">Version 2: BenAccountID~BenType~Name~PAN</asp:ListItem>
            </asp:DropDownList></p>
        <p><asp:CheckBox ID="CheckBox1" runat="server" Text="Import signatures too" /></p>
        <asp:Button ID="btnImport" runat="server" Text="Import" OnClick="btnImport_Click" />
        <p><asp:Label ID="lblImportStatus" runat="server" /></p>
    </form>
</body>
</html>
