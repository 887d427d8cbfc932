<%@ Page Title="Game" Language="C#" MasterPageFile="~/Site.master" CodeBehind="GameMode.aspx.cs" Inherits="GameMode" %>
<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2><asp:Label ID="Label1" runat="server" Text="Game Mode" /></h2>
    <asp:Panel ID="Panel1" runat="server">
        <p><asp:Label ID="Label2" runat="server" Text="Choose a game to play in (one at a time). Leaving a game removes your transactions and holdings in it." /></p>
        <asp:Label ID="Label3" runat="server" Text="Game: " />
        <asp:DropDownList ID="Gamelist" runat="server" />
        <asp:Button ID="Button1" runat="server" Text="Join" OnClick="Button1_Click" />
        <p><asp:Label ID="lblGameModeMessage" runat="server" ForeColor="Red" /></p>
    </asp:Panel>
</asp:Content>
