<%@ Page Language="C#" Inherits="SelraNia.Dashboard.WebNew.ExternalForms.Default" %>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>External Form</title>
    <asp:Literal ID="ExitPointsScriptsL" runat="server" />
    <script>
        var Strings = {};
        <asp:Literal ID="StringsL" runat="server" />
        var Data = <asp:Literal ID="DataL" runat="server" />;
    </script>
</head>
<body>
</body>
</html>
