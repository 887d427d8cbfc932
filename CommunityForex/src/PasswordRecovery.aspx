<%@ Page Title="Recover your account" Language="C#" MasterPageFile="~/Site.master" CodeBehind="PasswordRecovery.aspx.cs" Inherits="PasswordRecovery" %>
<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Recover your account</h2>
    <p>Enter the email address you registered with; your user name and a new password will be mailed to it.</p>
    <p>Email Address <asp:TextBox ID="txtEmail" runat="server" MaxLength="50" />
        <asp:Button ID="Button1" runat="server" Text="Send" OnClick="Button1_Click" /></p>
    <p><asp:Label ID="lblMessage" runat="server" /></p>
</asp:Content>
