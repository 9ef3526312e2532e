<%@ Page Title="" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Excel.aspx.cs" Inherits="AppCompleteGeneric.Services.Excel" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server">
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h2>Spreadsheet</h2>
    <div>Slot: <asp:DropDownList ID="DropDownList1" runat="server">
        <asp:ListItem>A0</asp:ListItem>
        <asp:ListItem>A1</asp:ListItem>
        <asp:ListItem>A2</asp:ListItem>
    </asp:DropDownList></div>
    <div>OCL-PS: <asp:TextBox ID="TextBox1" runat="server" Columns="60" /></div>
    <div>ViewModel (optional): <asp:TextBox ID="TextBox2" runat="server" /></div>
    <div>Max: <asp:TextBox ID="TextBoxMax" runat="server" Text="100" /> Offset: <asp:TextBox ID="TextBoxOffset" runat="server" Text="0" /></div>
    <asp:Button ID="Button1" runat="server" Text="Download" OnClick="Button1_Click" />
</asp:Content>
