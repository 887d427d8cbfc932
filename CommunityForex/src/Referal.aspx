<%@ Page Title="Refer a Friend" Language="C#" MasterPageFile="~/Site.master" CodeBehind="Referal.aspx.cs" Inherits="Referal" %>
<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Refer a Friend</h2>
    <p>Invite your friends with your referral code: enter their email addresses, separated by commas.</p>
    <p><asp:TextBox ID="Email_TextBox" runat="server" TextMode="MultiLine" Rows="3" Columns="60" /></p>
    <asp:Button ID="Button1" runat="server" Text="Send Invitations" OnClick="Button1_Click" />
    <p><asp:Label ID="result" runat="server" /></p>
</asp:Content>
