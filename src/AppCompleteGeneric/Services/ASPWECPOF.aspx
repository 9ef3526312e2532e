<%@ Page Title="" Language="C#" MasterPageFile="~/Services/MasterPAge1.Master" AutoEventWireup="true" CodeBehind="ASPWECPOF.aspx.cs" Inherits="AppCompleteGeneric.Services.ASPWECPOF" %>
<%@ Register TagPrefix="eco" Namespace="Eco.Web.UI.WebControls" Assembly="Stubs" %>
<%@ Register TagPrefix="vm" Namespace="SomeNameSpace" Assembly="AppCompleteGeneric" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <eco:EcoSpaceManager ID="EcoSpaceManager1" runat="server" />
    <eco:EcoDataSource ID="EcoDataSource1" runat="server" EcoSpaceManagerID="EcoSpaceManager1" />
    <eco:EcoDataSource ID="EcoDataSource2" runat="server" EcoSpaceManagerID="EcoSpaceManager1" />
    Slot: <asp:DropDownList ID="DropDownList1" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDownList1_SelectedIndexChanged">
        <asp:ListItem></asp:ListItem>
        <asp:ListItem>A0</asp:ListItem>
        <asp:ListItem>A1</asp:ListItem>
        <asp:ListItem>A2</asp:ListItem>
    </asp:DropDownList>
    <asp:Menu ID="NavigationMenu" runat="server" Orientation="Horizontal" />
    <table>
        <tr>
            <td valign="top">
                <asp:Panel ID="modalViewModelPanel" runat="server" Visible="false">
                    <vm:ViewModelUserControlASPNET ID="ViewModelUserControlASPNET_Modality" runat="server" />
                    <asp:Button ID="ButtonOk" runat="server" Text="Ok" />
                    <asp:Button ID="ButtonCancel" runat="server" Text="Cancel" />
                </asp:Panel>
                <vm:ViewModelUserControlASPNET ID="ViewModelUserControlASPNET_Normal" runat="server" />
            </td>
            <td valign="top">
                <asp:Panel ID="commandbuttonslist" runat="server" />
            </td>
        </tr>
    </table>
</asp:Content>
