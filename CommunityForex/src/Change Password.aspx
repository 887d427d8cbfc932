<%@ Page Title="Change Password" Language="C#" MasterPageFile="~/Site.master" CodeBehind="Change_Pasword.aspx.cs" Inherits="Change_Pasword2" %>
<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Change Password</h2>
    <table>
        <tr><td>Current Password</td><td><asp:TextBox ID="CurrentPassword" runat="server" TextMode="Password" />
            <asp:RequiredFieldValidator ID="RequiredFieldValidator1" runat="server" ControlToValidate="CurrentPassword" ErrorMessage="Required" ForeColor="Red" />
            <asp:Label ID="currentpassworderror" runat="server" Visible="false" /></td></tr>
        <tr><td>New Password</td><td><asp:TextBox ID="NewPassword" runat="server" TextMode="Password" />
            <asp:RequiredFieldValidator ID="RequiredFieldValidator2" runat="server" ControlToValidate="NewPassword" ErrorMessage="Required" ForeColor="Red" />
            <asp:CompareValidator ID="CompareValidator2" runat="server" ControlToValidate="NewPassword" ControlToCompare="CurrentPassword" Operator="NotEqual" ErrorMessage="The new password must differ from the current one" ForeColor="Red" />
            <asp:Label ID="newpassworderror" runat="server" ForeColor="Red" Visible="false" /></td></tr>
        <tr><td>Confirm New Password</td><td><asp:TextBox ID="ConfirmPassword" runat="server" TextMode="Password" />
            <asp:RequiredFieldValidator ID="RequiredFieldValidator3" runat="server" ControlToValidate="ConfirmPassword" ErrorMessage="Required" ForeColor="Red" />
            <asp:CompareValidator ID="CompareValidator1" runat="server" ControlToValidate="ConfirmPassword" ControlToCompare="NewPassword" ErrorMessage="Passwords do not match" ForeColor="Red" /></td></tr>
    </table>
    <asp:Button ID="btnSubmit" runat="server" Text="Change Password" OnClick="btnSubmit_Click" />
</asp:Content>
