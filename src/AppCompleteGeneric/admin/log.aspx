<%@ Page Title="" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="log.aspx.cs" Inherits="AppCompleteGeneric.admin.Log" %>
<%@ Register TagPrefix="eco" Namespace="Eco.Web.UI.WebControls" Assembly="Stubs" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server">
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <eco:EcoSpaceManager ID="EcoSpaceManager1" runat="server" />
    <h2>Log</h2>
    <asp:Label ID="LabelLogFile" runat="server" />
    <asp:Panel ID="linkbuttons" runat="server" />
    <div id="DivToPourLogInto" runat="server" style="white-space:pre-wrap;font-family:monospace"></div>
</asp:Content>
