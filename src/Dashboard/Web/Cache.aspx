<%@ Page Language="C#" Inherits="SelraNia.Dashboard.Web.Cache" %>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>Cache</title>
</head>
<body>
</body>
</html>
