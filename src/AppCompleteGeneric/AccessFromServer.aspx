<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="AccessFromServer.aspx.cs" Inherits="AppCompleteGeneric.AccessFromServer" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>AccessFromServer</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Image ID="Image1" runat="server" AlternateText="AppCompleteGeneric" />
        <asp:Panel ID="PanelNoSecure" runat="server">
            The server is set to use SSL, but this request was not secure. Use https.
        </asp:Panel>
        <asp:Panel ID="PanelMissingConfig" runat="server" Visible="false">
            The service configuration was missing: the HTTP-only setting and Forms authentication have been written.
        </asp:Panel>
        <asp:Panel ID="PanelNoDatabase" runat="server">
            There was no admin database: it is created and evolved now.
        </asp:Panel>
        <asp:Panel ID="PanelException" runat="server">
            The admin database could not be used:
            <pre><asp:Literal ID="LiteralForException" runat="server" /></pre>
            <asp:Button ID="ButtonAutoFixSingleton" runat="server" Text="Remove duplicate GlobalSettings" OnClick="ButtonAutoFixSingleton_Click" />
        </asp:Panel>
        <asp:Panel ID="Panel1" runat="server">
            <h3>Admin database</h3>
            <asp:Button ID="ButtonCreateDB" runat="server" Text="Create admin database" OnClick="ButtonCreateDB_Click" />
            <asp:Button ID="ButtonEvolveAdminDB" runat="server" Text="Evolve admin database" OnClick="ButtonEvolveAdminDB_Click" />
            <h3>Service configuration</h3>
            <asp:Button ID="ButtonUseSLLSetting" runat="server" Text="Use SSL setting" OnClick="ButtonUseSLLSetting_Click" />
            <asp:Button ID="ButtonUseHttpOnlySetting" runat="server" Text="Use HTTP-only setting" OnClick="ButtonUseHttpOnlySetting_Click" />
            <h3>Authentication</h3>
            <asp:Button ID="ButtonForms" runat="server" Text="Use Forms authentication" OnClick="ButtonUseFormsAuth" />
            <asp:Button ID="ButtonWindows" runat="server" Text="Use Windows authentication" OnClick="ButtonUseWindowsAuth" />
            <pre><asp:Literal ID="Literal1" runat="server" /></pre>
        </asp:Panel>
    </form>
</body>
</html>
