<%@ Page Title="" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="infoAndErrors.aspx.cs" Inherits="AppCompleteGeneric.admin.InfoAndErrors" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server">
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h2>Info and errors</h2>
    <div>Server url: <span id="serverUrl" runat="server"></span></div>
    <pre><asp:Literal ID="LiteralStatus" runat="server" /></pre>
    <div>
        <asp:Button ID="ButtonCreateNewDBFile" runat="server" Text="Create new admin DB file" OnClick="ButtonCreateNewDBFile_Click" />
        <asp:Button ID="ButtonEvolveAdminDB" runat="server" Text="Evolve admin DB" OnClick="ButtonEvolveAdminDB_Click" />
        <asp:Button ID="ButtonCheckDB" runat="server" Text="Check DB connection" OnClick="ButtonCheckDB_Click" />
        <asp:Button ID="ButtonGetEcoSpace" runat="server" Text="Get admin EcoSpace" OnClick="ButtonGetEcoSpace_Click" />
        <asp:Button ID="ButtonGetA0ES" runat="server" Text="Get A0 EcoSpace" OnClick="ButtonGetA0ES_Click" />
        <asp:Button ID="Button1" runat="server" Text="Refresh" OnClick="Button1_Click" />
        <asp:Button ID="ButtonZap" runat="server" Text="Restart server" OnClick="ButtonZap_Click" />
        <asp:Button ID="ButtonDiagnos" runat="server" Text="Diagnostics" OnClick="ButtonDiagnos_Click" />
        <asp:Button ID="ButtonCheckConsistencyA0" runat="server" Text="Check consistency A0" OnClick="ButtonCheckConsistencyA0_Click" />
        <asp:Button ID="ButtonCheckConsistencyA1" runat="server" Text="Check consistency A1" OnClick="ButtonCheckConsistencyA1_Click" />
        <asp:Button ID="ButtonCheckConsistencyA2" runat="server" Text="Check consistency A2" OnClick="ButtonCheckConsistencyA2_Click" />
    </div>
    <pre><asp:Literal ID="Literal1" runat="server" /></pre>
</asp:Content>
