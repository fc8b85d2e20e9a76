<%@ Page Language="C#" AutoEventWireup="true" CodeFile="Login.aspx.cs" Inherits="Login" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Sign in</title></head>
<body>
    <form id="form1" runat="server">
        <p>Login id: <asp:TextBox ID="txtLoginId" runat="server" /></p>
        <p>Password: <asp:TextBox ID="txtPassword" runat="server" TextMode="Password" /></p>
        <asp:Button ID="btnLogin" runat="server" Text="Sign in" OnClick="btnLogin_Click" />
        <asp:Label ID="lblMessage" runat="server" ForeColor="Red" />
        <asp:Panel ID="pnlLinks" runat="server" Visible="false">
            <ul>
                <li><a href="management/BannedEntity_History.aspx">Banned entity log</a></li>
                <li><a href="management/TradeProcessing.aspx">Trade processing</a></li>
                <li><a href="management/frmImportNsdlClients.aspx">Import NSDL clients</a></li>
            </ul>
        </asp:Panel>
    </form>
</body>
</html>
