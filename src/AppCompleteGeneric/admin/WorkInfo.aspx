<%@ Page Title="" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="WorkInfo.aspx.cs" Inherits="AppCompleteGeneric.admin.WorkInfo1" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server">
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h2>Work info</h2>
    <asp:Table ID="Table1" runat="server" />
</asp:Content>
