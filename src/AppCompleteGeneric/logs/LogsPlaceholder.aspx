<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="LogsPlaceholder.aspx.cs" Inherits="AppCompleteGeneric.logs.LogsPlaceholder" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title></title>
</head>
<body>
    <form id="form1" runat="server">
        <div></div>
    </form>
</body>
</html>
