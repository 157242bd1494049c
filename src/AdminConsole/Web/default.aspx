<%@ Page Language="C#" %>
<!DOCTYPE html>
<html manifest="Manifest.ashx">
<head>
    <meta charset="utf-8" />
    <title>Admin Console</title>
</head>
<body>
</body>
</html>
