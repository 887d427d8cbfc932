<%@ Page Title="Contact Us" Language="C#" MasterPageFile="~/Site.master" CodeBehind="Contact_Us.aspx.cs" Inherits="Contact_Us" %>
<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Contact Us</h2>
    <table>
        <tr><td>Category</td><td><asp:DropDownList ID="DropDownListCategory" runat="server">
            <asp:ListItem>General Enquiry</asp:ListItem><asp:ListItem>Technical Problem</asp:ListItem>
            <asp:ListItem>Game Suggestion</asp:ListItem><asp:ListItem>Account</asp:ListItem><asp:ListItem>Other</asp:ListItem>
        </asp:DropDownList></td></tr>
        <tr><td>Description</td><td><asp:TextBox ID="txtDescription" runat="server" TextMode="MultiLine" Rows="6" Columns="50" /></td></tr>
        <tr><td>Your Email</td><td><asp:TextBox ID="txtEmail" runat="server" MaxLength="30" /></td></tr>
    </table>
    <asp:Button ID="ButtonSubmit" runat="server" Text="Submit" OnClick="ButtonSubmit_click" />
</asp:Content>
