<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="PingKeepAlive.aspx.cs" Inherits="AppCompleteGeneric.admin.PingKeepAlive" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Ping</title>
</head>
<body>
    <form id="form1" runat="server">
        <div>ok</div>
    </form>
</body>
</html>
