<%@ Page Title="" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" ValidateRequest="false" CodeBehind="EvolveDebugPage.aspx.cs" Inherits="AppCompleteGeneric.admin.EvolveDebugPage" %>
<%@ Register TagPrefix="eco" Namespace="Eco.Web.UI.WebControls" Assembly="Stubs" %>
<%@ Register TagPrefix="vm" Namespace="SomeNameSpace" Assembly="AppCompleteGeneric" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server">
    <style>textarea.dbscript { width: 100%; height: 30em; }</style>
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h2>OR-mapping of the admin database</h2>
    <eco:EcoSpaceManager ID="EcoSpaceManager1" runat="server" />
    <eco:EcoDataSource ID="EcoDataSource1" runat="server" EcoSpaceManagerID="EcoSpaceManager1" />
    <vm:ViewModelUserControlASPNET ID="ViewModelUserControlASPNET" runat="server" />
    <asp:Button ID="ButtonSubmit" runat="server" Text="Submit" OnClick="ButtonSubmit_Click" />
</asp:Content>
