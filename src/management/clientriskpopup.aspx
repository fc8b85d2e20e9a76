<%@ Page Language="C#" AutoEventWireup="true" CodeFile="clientriskpopup.aspx.cs" Inherits="management_clientriskpopup" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Client Risk</title>
    <script type="text/javascript">
        var lastRow;
        // Row ids are "tr_id<n>&<colour>": the clicked row is highlighted, the one before gets its colour back.
        function heightlight(id) {
            if (lastRow) document.getElementById(lastRow).style.backgroundColor = lastRow.split('&')[1];
            document.getElementById(id).style.backgroundColor = '#ffe4b5';
            lastRow = id;
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <div id="DivDateDisply" runat="server"></div>
    </form>
</body>
</html>
