<%@ Page Title="Leadership Board" Language="C#" MasterPageFile="~/Site.master" CodeBehind="LeadershipBoard.aspx.cs" Inherits="LeadershipBoard" %>
<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Leadership Board</h2>
    <p>The players of your game, by net worth: cash plus the shares held at the game's current prices.</p>
    <asp:GridView ID="GridViewLeadershipBoard" runat="server" AutoGenerateColumns="false" CellPadding="4" EmptyDataText="No players yet.">
        <Columns>
            <asp:TemplateField HeaderText="Rank"><ItemTemplate><%# Container.DataItemIndex + 1 %></ItemTemplate></asp:TemplateField>
            <asp:BoundField DataField="UserName" HeaderText="Player" />
            <asp:BoundField DataField="Cash" HeaderText="Cash" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="ShareValue" HeaderText="Shares" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="NetWorth" HeaderText="Net worth" DataFormatString="{0:N2}" />
        </Columns>
    </asp:GridView>
</asp:Content>
