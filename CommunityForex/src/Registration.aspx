<%@ Page Title="Register" Language="C#" MasterPageFile="~/Site.master" CodeBehind="Registration2.aspx.cs" Inherits="Registration2" %>
<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Register</h2>
    <table>
        <tr><td>User Name</td><td><asp:TextBox ID="Usernametxt" runat="server" MaxLength="15" /> <asp:Label ID="lbl_msg1" runat="server" Visible="false" /></td></tr>
        <tr><td>First Name</td><td><asp:TextBox ID="firstnametxt" runat="server" /></td></tr>
        <tr><td>Last Name</td><td><asp:TextBox ID="lastnametxt" runat="server" /></td></tr>
        <tr><td>Password</td><td><asp:TextBox ID="passwordtxt" runat="server" TextMode="Password" /> <asp:Label ID="lblmsg2" runat="server" ForeColor="Red" Visible="false" /></td></tr>
        <tr><td>Confirm Password</td><td><asp:TextBox ID="confirmpwdtxt" runat="server" TextMode="Password" />
            <asp:CompareValidator ID="CompareValidator1" runat="server" ControlToValidate="confirmpwdtxt" ControlToCompare="passwordtxt" ErrorMessage="Passwords do not match" ForeColor="Red" /></td></tr>
        <tr><td>Email</td><td><asp:TextBox ID="emailtxt" runat="server" /> <asp:Label ID="lbl_msg2" runat="server" Visible="false" /></td></tr>
        <tr><td>Contact</td><td><asp:TextBox ID="contacttxt" runat="server" MaxLength="8" /></td></tr>
        <tr><td>Nationality</td><td><asp:DropDownList ID="Countrytxt" runat="server">
            <asp:ListItem>Singapore</asp:ListItem><asp:ListItem>Malaysia</asp:ListItem><asp:ListItem>Indonesia</asp:ListItem>
            <asp:ListItem>Philippines</asp:ListItem><asp:ListItem>Thailand</asp:ListItem><asp:ListItem>China</asp:ListItem>
            <asp:ListItem>India</asp:ListItem><asp:ListItem>Australia</asp:ListItem><asp:ListItem>United Kingdom</asp:ListItem>
            <asp:ListItem>United States</asp:ListItem><asp:ListItem>Other</asp:ListItem>
        </asp:DropDownList></td></tr>
        <tr><td>Occupation</td><td><asp:TextBox ID="Occupationtxt" runat="server" /></td></tr>
        <tr><td>Company</td><td><asp:TextBox ID="companytxt" runat="server" /></td></tr>
        <tr><td>Referral Code</td><td><asp:TextBox ID="ReferalCodeBox" runat="server" /></td></tr>
    </table>
    <asp:Button ID="Button1" runat="server" Text="Register" OnClick="Button1_Click" />
    <asp:Label ID="lblMsg" runat="server" ForeColor="Green" Visible="false" />
</asp:Content>
