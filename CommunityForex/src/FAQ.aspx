<%@ Page Title="FAQ" Language="C#" MasterPageFile="~/Site.master" CodeBehind="FAQ2.aspx.cs" Inherits="FAQ2" %>
<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Frequently Asked Questions</h2>
    <p><asp:Label ID="Label1" runat="server" Text="Search" />
        <asp:TextBox ID="txtSearchString" runat="server" />
        <asp:Button ID="Button1" runat="server" Text="Search" OnClick="Button1_Click" /></p>
    <asp:TreeView ID="TreeView1" runat="server" OnTreeNodePopulate="TreeView1_TreeNodePopulate" ExpandDepth="0">
        <Nodes>
            <asp:TreeNode Text="FAQ" Value="FAQ" PopulateOnDemand="true" SelectAction="Expand" />
        </Nodes>
    </asp:TreeView>
    <asp:Label ID="labelStatus" runat="server" ForeColor="Red" />
    <asp:SqlDataSource ID="SqlDataSource1" runat="server" ConnectionString="<%$ ConnectionStrings:stockmarketConnectionString %>"
        SelectCommand="SELECT CategoryID, CategoryName FROM Category" />
</asp:Content>
