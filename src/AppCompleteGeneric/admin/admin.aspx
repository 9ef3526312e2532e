<%@ Page Title="" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="admin.aspx.cs" Inherits="AppCompleteGeneric.admin.admin" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server">
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h2>Admin</h2>
    <div><asp:Literal ID="versionLiteral" runat="server" /></div>
    <div>Build date: <asp:Label ID="LabelVersion" runat="server" /></div>
    <div>Latest version: <asp:Label ID="LabelLatestVersion" runat="server" /></div>
    <div>
        <asp:Button ID="ButtonUseSLLSetting" runat="server" Text="Use SSL setting" OnClick="ButtonUseSLLSetting_Click" />
        <asp:Button ID="ButtonNoSSLSettin" runat="server" Text="Use non-SSL setting" OnClick="ButtonNoSSLSettin_Click" />
    </div>
</asp:Content>
