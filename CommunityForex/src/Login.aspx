<%@ Page Title="Log In" Language="C#" MasterPageFile="~/Site.master" CodeBehind="Login2.aspx.cs" Inherits="Login2" %>
<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Log In</h2>
    <asp:Login ID="Login1" runat="server" DisplayRememberMe="false"
        OnAuthenticate="Login1_Authenticate" OnLoggedIn="Login1_LoggedIn" OnLoginError="Login1_LoginError" />
    <p><asp:HyperLink ID="PasswordRecoverHyperLink1" runat="server" NavigateUrl="~/PasswordRecovery.aspx" Text="Recover your account" /></p>
    <p>New here? <a href="Registration.aspx">Register an account</a></p>
</asp:Content>
