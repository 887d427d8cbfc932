<%@ Page Title="Update Profile" Language="C#" MasterPageFile="~/Site.master" CodeBehind="Update_UserProfile.aspx.cs" Inherits="UserManagement" %>
<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2><asp:Label ID="Label7" runat="server" Text="Update Profile" /></h2>
    <table>
        <tr><td><asp:Label ID="Label1" runat="server" Text="User Name" /></td><td><asp:Label ID="LabelUserName" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label10" runat="server" Text="First Name" /></td><td><asp:TextBox ID="TextBoxFirstName" runat="server" />
            <asp:RequiredFieldValidator ID="RequiredFieldValidator2" runat="server" ControlToValidate="TextBoxFirstName" ErrorMessage="Required" ForeColor="Red" />
            <asp:RegularExpressionValidator ID="RegularExpressionValidator5" runat="server" ControlToValidate="TextBoxFirstName" ValidationExpression="[A-Za-z ]{1,50}" ErrorMessage="Letters only" ForeColor="Red" /></td></tr>
        <tr><td><asp:Label ID="Label11" runat="server" Text="Last Name" /></td><td><asp:TextBox ID="TextBoxLastName" runat="server" />
            <asp:RequiredFieldValidator ID="RequiredFieldValidator3" runat="server" ControlToValidate="TextBoxLastName" ErrorMessage="Required" ForeColor="Red" />
            <asp:RegularExpressionValidator ID="RegularExpressionValidator6" runat="server" ControlToValidate="TextBoxLastName" ValidationExpression="[A-Za-z ]{1,50}" ErrorMessage="Letters only" ForeColor="Red" /></td></tr>
        <tr><td><asp:Label ID="Label12" runat="server" Text="Nationality" /></td><td><asp:DropDownList ID="Country" runat="server">
            <asp:ListItem>Singapore</asp:ListItem><asp:ListItem>Malaysia</asp:ListItem><asp:ListItem>Indonesia</asp:ListItem>
            <asp:ListItem>Philippines</asp:ListItem><asp:ListItem>Thailand</asp:ListItem><asp:ListItem>China</asp:ListItem>
            <asp:ListItem>India</asp:ListItem><asp:ListItem>Australia</asp:ListItem><asp:ListItem>United Kingdom</asp:ListItem>
            <asp:ListItem>United States</asp:ListItem><asp:ListItem>Other</asp:ListItem>
        </asp:DropDownList></td></tr>
        <tr><td><asp:Label ID="Label13" runat="server" Text="Email" /></td><td><asp:TextBox ID="TextBoxEmail" runat="server" />
            <asp:RequiredFieldValidator ID="RequiredFieldValidator4" runat="server" ControlToValidate="TextBoxEmail" ErrorMessage="Required" ForeColor="Red" />
            <asp:RegularExpressionValidator ID="RegularExpressionValidator1" runat="server" ControlToValidate="TextBoxEmail" ValidationExpression="[^@\s]+@[^@\s]+\.[^@\s]+" ErrorMessage="Invalid email" ForeColor="Red" />
            <asp:Label ID="lbl_msg2" runat="server" ForeColor="Red" Visible="false" /></td></tr>
        <tr><td><asp:Label ID="Label14" runat="server" Text="Contact" /></td><td><asp:TextBox ID="TextBoxContact" runat="server" MaxLength="8" />
            <asp:RequiredFieldValidator ID="RequiredFieldValidator5" runat="server" ControlToValidate="TextBoxContact" ErrorMessage="Required" ForeColor="Red" />
            <asp:RegularExpressionValidator ID="RegularExpressionValidator2" runat="server" ControlToValidate="TextBoxContact" ValidationExpression="\d{8}" ErrorMessage="8 digits" ForeColor="Red" /></td></tr>
        <tr><td>Occupation</td><td><asp:TextBox ID="TextBoxOccupation" runat="server" />
            <asp:RegularExpressionValidator ID="RegularExpressionValidator7" runat="server" ControlToValidate="TextBoxOccupation" ValidationExpression=".{0,30}" ErrorMessage="At most 30 characters" ForeColor="Red" /></td></tr>
        <tr><td>Company</td><td><asp:TextBox ID="TextBoxCompany" runat="server" />
            <asp:RegularExpressionValidator ID="RegularExpressionValidator8" runat="server" ControlToValidate="TextBoxCompany" ValidationExpression=".{0,80}" ErrorMessage="At most 80 characters" ForeColor="Red" /></td></tr>
        <tr><td>Referral Code</td><td><asp:Label ID="RefererID" runat="server" /></td></tr>
        <tr><td>Account Amount</td><td><asp:Label ID="LabelAccountAmount" runat="server" /></td></tr>
    </table>
    <asp:Button ID="Button1" runat="server" Text="Update" OnClick="Button1_Click" />
    <asp:LinkButton ID="LinkButton1" runat="server" OnClientClick="location.href='UserProfile.aspx'; return false;" Text="Back to profile" />
    <asp:HyperLink ID="AdminHyperLink1" runat="server" NavigateUrl="~/GlobalSetting.aspx" Text="Global Settings" />
</asp:Content>
