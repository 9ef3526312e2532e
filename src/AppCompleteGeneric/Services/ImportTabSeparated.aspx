<%@ Page Title="" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ImportTabSeparated.aspx.cs" Inherits="AppCompleteGeneric.Services.ImportTabSeparated" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server">
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h2>Import tab-separated</h2>
    <div>Slot: <asp:DropDownList ID="DropDownList1" runat="server">
        <asp:ListItem>A0</asp:ListItem>
        <asp:ListItem>A1</asp:ListItem>
        <asp:ListItem>A2</asp:ListItem>
    </asp:DropDownList></div>
    <div>ViewModel: <asp:TextBox ID="TextBox1" runat="server" /></div>
    <div>Key column (optional): <asp:TextBox ID="TextBoxKey" runat="server" /></div>
    <div>File (first line: column names): <asp:FileUpload ID="FileUpload1" runat="server" /></div>
    <asp:Button ID="Button1" runat="server" Text="Import" OnClick="Button1_Click" />
</asp:Content>
