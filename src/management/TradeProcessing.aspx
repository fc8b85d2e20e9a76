<%@ Page Language="C#" AutoEventWireup="true" CodeFile="TradeProcessing.aspx.cs" Inherits="management_TradeProcessing" %>
<%@ Register Assembly="DevExpress.Web.ASPxEditors" Namespace="DevExpress.Web.ASPxEditors" TagPrefix="dxe" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Trade Processing</title>
    <script type="text/javascript">
        var selectionType = 'Client';
        function show(id, visible) { document.getElementById(id).style.display = visible ? 'block' : 'none'; }
        function PageLoad() { show('divSelection', false); }
        function Page_Load() { document.getElementById('dtFrom').focus(); }
        function rdbtnSegAll(type) { if (type == selectionType) show('divSelection', false); }
        function rdbtnSelected(type) {
            selectionType = type;
            document.getElementById('txtSelectionID').value = '';
            document.getElementById('lstOptions').options.length = 0;
            show('divSelection', true);
        }
        // Asks the server for the clients or instruments that match what is typed.
        function showOptions(box, request, e) {
            var x = new XMLHttpRequest();
            x.open('GET', request + '.ashx?type=' + selectionType + '&q=' + encodeURIComponent(box.value), true);
            x.onload = function () {
                var list = document.getElementById('lstOptions');
                list.options.length = 0;
                x.responseText.split('\n').forEach(function (line) {
                    if (line) list.options.add(new Option(line.split(';')[1] + ' [' + line.split(';')[0] + ']', line));
                });
            };
            x.send();
        }
        function AddSelected() {
            var chosen = [], list = document.getElementById('lstOptions');
            for (var i = 0; i < list.options.length; i++) if (list.options[i].selected) chosen.push(list.options[i].value);
            CallServer((selectionType == 'Client' ? 'Clients~' : 'Instruments~') + chosen.join(','), '');
        }
        function ReceiveServerData(rValue) { document.getElementById('spanSelected').innerHTML += rValue.replace('~', ': ') + '<br/>'; }
        function norecord() { alert('No trades found for the selected date.'); }
        function Message(n) {
            if (n == 1) alert('There are no trades to process for this selection on this date.');
            else if (n == 2) alert('The trades were not processed.');
            else if (n == 4) alert('Trades processed successfully.');
            else if (confirm('Brokerage is not set for some clients. Process the other clients?')) document.getElementById('btntrade').click();
            else if (confirm('Process these clients with the default brokerage?')) document.getElementById('btndefault').click();
            else if (confirm('Download the list of these clients?')) document.getElementById('btnclose').click();
        }
        function Message1() { alert('Contract notes are already generated for certain clients: the trades were not processed.'); }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <h3>Trade Processing</h3>
        <p>Trade date <dxe:ASPxDateEdit ID="dtFrom" runat="server" /> (dd-mm-yyyy)
            <asp:TextBox ID="dtFrom_hidden" runat="server" style="display:none" /></p>
        <p>Clients <asp:RadioButton ID="rdClientAll" runat="server" GroupName="Client" Text="All" Checked="true" />
            <asp:RadioButton ID="rdClientSelected" runat="server" GroupName="Client" Text="Selected" /></p>
        <p>Instruments <asp:RadioButton ID="rdInstrumentAll" runat="server" GroupName="Instrument" Text="All" Checked="true" />
            <asp:RadioButton ID="rdInstrumentSelected" runat="server" GroupName="Instrument" Text="Selected" /></p>
        <div id="divSelection">
            <asp:TextBox ID="txtSelectionID" runat="server" autocomplete="off" /><br />
            <select id="lstOptions" multiple="multiple" size="6"></select>
            <input type="button" value="Add" onclick="AddSelected()" />
        </div>
        <p><span id="spanSelected"></span></p>
        <asp:Button ID="btnGenarate" runat="server" Text="Generate" OnClick="btnGenarate_Click" />
        <asp:Button ID="btnReGenarate" runat="server" Text="Regenerate" OnClick="btnReGenarate_Click" />
        <div style="display:none">
            <asp:Button ID="btntrade" runat="server" OnClick="btntrade_Click" />
            <asp:Button ID="btndefault" runat="server" OnClick="btndefault_Click" />
            <asp:Button ID="btnclose" runat="server" OnClick="btnclose_Click" />
        </div>
    </form>
</body>
</html>
