<%@ Page Title="" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="UsersAndRolesAdmin.aspx.cs" Inherits="AppCompleteGeneric.admin.UsersAndRolesAdmin" %>
<%@ Register TagPrefix="eco" Namespace="Eco.Web.UI.WebControls" Assembly="Stubs" %>
<%@ Register TagPrefix="vm" Namespace="SomeNameSpace" Assembly="AppCompleteGeneric" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server">
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h2>Users and roles</h2>
    <eco:EcoSpaceManager ID="EcoSpaceManager1" runat="server" />
    <eco:EcoDataSource ID="EcoDataSource1" runat="server" EcoSpaceManagerID="EcoSpaceManager1" />
    <vm:ViewModelUserControlASPNET ID="ViewModelUserControlASPNET" runat="server" />
    <asp:Button ID="ButtonSubmit" runat="server" Text="Submit" OnClick="ButtonSubmit_Click" />
</asp:Content>
