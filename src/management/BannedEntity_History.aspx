<%@ Page Language="C#" AutoEventWireup="true" CodeFile="BannedEntity_History.aspx.cs" Inherits="management_BannedEntity_History" %>
<%@ Register Assembly="DevExpress.Web.ASPxEditors" Namespace="DevExpress.Web.ASPxEditors" TagPrefix="dxe" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Log Report Of Sebi Banned Entity</title>
    <script type="text/javascript">
        function Page_Load() { document.getElementById('TxtPAN').value = document.getElementById('TxtPAN_hidden').value; }
        function SignOff() { window.location = '../Login.aspx'; }
        function height() { if (window.frameElement) window.frameElement.height = document.body.scrollHeight; }
        function ALLSELECTED() { document.getElementById('divGrid').style.display = 'block'; }
        function NoRecord() { alert('No record found for the selected period.'); document.getElementById('divGrid').style.display = 'none'; }
        function ReceiveServerData(rValue) { }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <h3>Log Report Of Sebi Banned Entity [<asp:Label ID="lblSegment" runat="server" />]</h3>
        <p>From <dxe:ASPxDateEdit ID="dtFrom" runat="server" /> To <dxe:ASPxDateEdit ID="dtTo" runat="server" /> (dd-mm-yyyy)</p>
        <p>PAN (optional) <input type="text" id="TxtPAN" onchange="document.getElementById('TxtPAN_hidden').value = this.value" />
            <asp:TextBox ID="TxtPAN_hidden" runat="server" style="display:none" /></p>
        <p><asp:DropDownList ID="ddlExport" runat="server">
            <asp:ListItem Value="S">Screen</asp:ListItem>
            <asp:ListItem Value="E">Excel</asp:ListItem>
            <asp:ListItem Value="P">PDF</asp:ListItem>
        </asp:DropDownList>
        <asp:Button ID="btnShow" runat="server" Text="Show" OnClick="btn_show_Click" /></p>
        <div id="divGrid">
            <asp:GridView ID="grdContractRegister" runat="server" AllowPaging="true" PageSize="10" OnPageIndexChanging="grdContractRegister_PageIndexChanging" />
        </div>
    </form>
</body>
</html>
