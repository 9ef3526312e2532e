<%@ Page Title="" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="exportimport.aspx.cs" Inherits="AppCompleteGeneric.exportimport" %>
<%@ Register TagPrefix="eco" Namespace="Eco.Web.UI.WebControls" Assembly="Stubs" %>
<%@ Register TagPrefix="vm" Namespace="SomeNameSpace" Assembly="AppCompleteGeneric" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server">
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h2>XML export and import</h2>
    <eco:EcoSpaceManager ID="EcoSpaceManager1" runat="server" />
    <eco:EcoDataSource ID="EcoDataSource1" runat="server" EcoSpaceManagerID="EcoSpaceManager1" />
    Slot: <asp:DropDownList ID="DropDownListSystem" runat="server">
        <asp:ListItem>A0</asp:ListItem>
        <asp:ListItem>A1</asp:ListItem>
        <asp:ListItem>A2</asp:ListItem>
    </asp:DropDownList>
    <div>Classes:<br /><asp:ListBox ID="ListBoxClasses" runat="server" Rows="6" /></div>
    <vm:ViewModelUserControlASPNET ID="ViewModelUserControlASPNET" runat="server" />
    <asp:Button ID="ButtonFetch" runat="server" Text="Export" OnClick="ButtonFetch_Click" />
    <asp:Button ID="ButtonImport" runat="server" Text="Import" OnClick="ButtonImport_Click" />
    <asp:Literal ID="LiteralError" runat="server" />
</asp:Content>
