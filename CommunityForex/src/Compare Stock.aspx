<%@ Page Title="Compare Stock" Language="C#" MasterPageFile="~/Site.master" CodeBehind="CompareStock.aspx.cs" Inherits="CompareStock" %>
<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Compare Stock</h2>
    <p>Choose 1 to 4 shares (hold Ctrl to choose several) and the dates, then Compare.</p>
    <asp:ListBox ID="SharesListBox" runat="server" SelectionMode="Multiple" Rows="6"
        DataSourceID="SqlDataSourceShares" DataTextField="ShareSymbol" DataValueField="ShareSymbol" />
    From <input type="date" id="txtStartDate" name="txtStartDate" />
    to <input type="date" id="txtEndDate" name="txtEndDate" />
    <asp:Button ID="Compare_Button" runat="server" Text="Compare" OnClick="Compare_Button_Click" />
    <asp:Label ID="ErrorLabel" runat="server" ForeColor="Red" Visible="false" />
    <p><asp:Label ID="zoom_label" runat="server" Visible="false" Text="Zoom the graph with the mouse wheel; drag it to scroll." /></p>
    <div id="graph"></div>

    <asp:SqlDataSource ID="SqlDataSourceShares" runat="server" ConnectionString="<%$ ConnectionStrings:stockmarketConnectionString %>"
        SelectCommand="SELECT s.ShareSymbol FROM ShareSimulation s INNER JOIN Game g ON g.GameID = s.GameID AND g.GameElapsedDate = s.HistoryDate WHERE s.GameID = @GameID ORDER BY s.ShareSymbol">
        <SelectParameters><asp:SessionParameter Name="GameID" SessionField="GameID" Type="Int32" /></SelectParameters>
    </asp:SqlDataSource>

    <script src="node_modules/jquery/dist/jquery.min.js"></script>
    <script src="node_modules/lightweight-charts/dist/lightweight-charts.standalone.production.js"></script>
    <script src="Scripts/graph.js"></script>
    <script>
        cf.game = '<%= HttpUtility.JavaScriptStringEncode(Convert.ToString(Session["GameID"])) %>';
        $(cf.gameDates);
        function drawGraph() {
            var shares = cf.val('SharesListBox') || [], colors = ['#1d4f73', '#c0392b', '#27ae60', '#8e44ad'];
            cf.call('DisplayCompareStockHistory', { shareSymbol: shares.join(','), gameID: cf.game,
                startDate: $('#txtStartDate').val(), endDate: $('#txtEndDate').val() }).then(function (lists) {
                var chart = cf.chart('graph');
                lists.forEach(function (rows, i) { cf.draw(chart, 'Line', rows, 'Open', colors[i % 4], shares[i]); });
            });
        }
    </script>
</asp:Content>
