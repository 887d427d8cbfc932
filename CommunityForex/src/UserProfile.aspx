<%@ Page Title="My Profile" Language="C#" MasterPageFile="~/Site.master" CodeBehind="UserProfile.aspx.cs" Inherits="UserProfile" %>
<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2>My Profile</h2>
    <table>
        <tr><td>User Name</td><td><asp:Label ID="Label1" runat="server" /></td></tr>
        <tr><td>First Name</td><td><asp:Label ID="Label2" runat="server" /></td></tr>
        <tr><td>Last Name</td><td><asp:Label ID="Label3" runat="server" /></td></tr>
        <tr><td>Nationality</td><td><asp:Label ID="Label4" runat="server" /></td></tr>
        <tr><td>Email</td><td><asp:Label ID="Label6" runat="server" /></td></tr>
        <tr><td>Contact</td><td><asp:Label ID="Label7" runat="server" /></td></tr>
        <tr><td>Occupation</td><td><asp:Label ID="Label8" runat="server" /></td></tr>
        <tr><td>Company</td><td><asp:Label ID="Label9" runat="server" /></td></tr>
        <tr><td>Account Amount</td><td><asp:Label ID="Label10" runat="server" /></td></tr>
        <tr><td>Referral Code</td><td><asp:Label ID="Label111" runat="server" /></td></tr>
    </table>
    <asp:Button ID="Button1" runat="server" Text="Update Profile" OnClick="Button1_Click" OnClientClick="location.href='Update_UserProfile.aspx'; return false;" />
    <asp:Button ID="Button2" runat="server" Text="Change Password" OnClick="Button2_Click" OnClientClick="location.href='Change Password.aspx'; return false;" />
    <asp:Button ID="Button3" runat="server" Text="Refer a Friend" OnClick="Button3_Click" OnClientClick="location.href='Referal.aspx'; return false;" />
    <asp:HyperLink ID="AdminHyperLink1" runat="server" NavigateUrl="~/GlobalSetting.aspx" Text="Global Settings" />
</asp:Content>
