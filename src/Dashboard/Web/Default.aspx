<%@ Page Language="C#" Inherits="SelraNia.Dashboard.Web.Default" %>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>Dashboard</title>
    <asp:Literal ID="ExitPointsScriptsL" runat="server" />
    <script>
        var Strings = {};
        <asp:Literal ID="StringsL" runat="server" />
        var Config = <asp:Literal ID="ConfigL" runat="server" />;
        <asp:Literal ID="DataL" runat="server" />
    </script>
</head>
<body>
</body>
</html>
