<%@ Page Title="" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="PictureLoad.aspx.cs" Inherits="AppCompleteGeneric.Services.PictureLoad" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server">
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h2>Picture</h2>
    <div>Slot: <asp:DropDownList ID="DropDownList1" runat="server">
        <asp:ListItem Value="RunningModelEcoSpaceA0">A0</asp:ListItem>
        <asp:ListItem Value="RunningModelEcoSpaceA1">A1</asp:ListItem>
        <asp:ListItem Value="RunningModelEcoSpaceA2">A2</asp:ListItem>
        <asp:ListItem Value="AppCompleteAdminEcoSpace">Admin</asp:ListItem>
    </asp:DropDownList></div>
    <div>Object id (Class!key): <asp:TextBox ID="TextBox1" runat="server" /></div>
    <div>Attribute: <asp:TextBox ID="TextBox2" runat="server" /></div>
    <asp:Button ID="Button1" runat="server" Text="Link" OnClick="Button1_Click" />
    <div><asp:HyperLink ID="HyperLink1" runat="server" /></div>
</asp:Content>
