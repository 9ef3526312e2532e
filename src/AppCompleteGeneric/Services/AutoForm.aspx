<%@ Page Title="" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="../AutoForm.cs" Inherits="AppCompleteGeneric.AutoForm" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server">
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h2>AutoForm</h2>
    <asp:DropDownList ID="databaseIdentity" runat="server" AutoPostBack="true" />
    <asp:Literal ID="LabelPicked" runat="server" />
    <asp:PlaceHolder ID="autoFormPlaceHolder" runat="server" Visible="false" />
</asp:Content>
