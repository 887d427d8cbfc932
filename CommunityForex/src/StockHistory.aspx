<%@ Page Title="Stock History" Language="C#" MasterPageFile="~/Site.master" CodeBehind="StockHistory.aspx.cs" Inherits="StockHistory" %>
<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Stock History</h2>
    <p>Game date: <span id="gameDate"></span></p>
    Share: <asp:DropDownList ID="DropDownListComName" runat="server" AutoPostBack="true" AppendDataBoundItems="true"
        DataSourceID="SqlDataSourceShares" DataTextField="ShareSymbol" DataValueField="ShareSymbol"
        OnSelectedIndexChanged="DropDownListComName_SelectedIndexChanged">
        <asp:ListItem Value="">-- Choose a share --</asp:ListItem>
    </asp:DropDownList>
    From <input type="date" id="txtStartDate" name="txtStartDate" onchange="redraw()" />
    to <input type="date" id="txtEndDate" name="txtEndDate" onchange="redraw()" />
    <input type="submit" value="Show" onclick="return redraw()" />
    <asp:RadioButtonList ID="RadioButtonListType" runat="server" AutoPostBack="true" RepeatDirection="Horizontal"
        OnSelectedIndexChanged="RadioButtonListType_SelectedIndexChanged">
        <asp:ListItem Selected="True">Text Based</asp:ListItem>
        <asp:ListItem>Graph</asp:ListItem>
        <asp:ListItem>Compare</asp:ListItem>
    </asp:RadioButtonList>
    <asp:Label ID="zoom_label" runat="server" Visible="false" Text="Zoom the graph with the mouse wheel; drag it to scroll." />
    <asp:GridView ID="GridViewStockDetails" runat="server" AutoGenerateColumns="false" CellPadding="4">
        <Columns>
            <asp:BoundField DataField="HistoryDate" HeaderText="Date" DataFormatString="{0:yyyy-MM-dd}" />
            <asp:BoundField DataField="OpenValue" HeaderText="Open" />
            <asp:BoundField DataField="HighValue" HeaderText="High" />
            <asp:BoundField DataField="LowValue" HeaderText="Low" />
            <asp:BoundField DataField="CloseValue" HeaderText="Close" />
        </Columns>
    </asp:GridView>
    <div id="graph"></div>

    <asp:SqlDataSource ID="SqlDataSourceShares" runat="server" ConnectionString="<%$ ConnectionStrings:stockmarketConnectionString %>"
        SelectCommand="SELECT s.ShareSymbol FROM ShareSimulation s INNER JOIN Game g ON g.GameID = s.GameID AND g.GameElapsedDate = s.HistoryDate WHERE s.GameID = @GameID ORDER BY s.ShareSymbol">
        <SelectParameters><asp:SessionParameter Name="GameID" SessionField="GameID" Type="Int32" /></SelectParameters>
    </asp:SqlDataSource>
    <asp:SqlDataSource ID="SqlDataSourceStockDetails" runat="server" ConnectionString="<%$ ConnectionStrings:stockmarketConnectionString %>"
        SelectCommand="GetSharePlotGraph" SelectCommandType="StoredProcedure" CancelSelectOnNullParameter="false">
        <SelectParameters>
            <asp:ControlParameter Name="ShareSymbol" ControlID="DropDownListComName" PropertyName="SelectedValue" Type="String" />
            <asp:SessionParameter Name="GameID" SessionField="GameID" Type="Int32" />
            <asp:FormParameter Name="StartDate" FormField="txtStartDate" Type="String" />
            <asp:FormParameter Name="EndDate" FormField="txtEndDate" Type="String" />
        </SelectParameters>
    </asp:SqlDataSource>

    <script src="node_modules/jquery/dist/jquery.min.js"></script>
    <script src="node_modules/lightweight-charts/dist/lightweight-charts.standalone.production.js"></script>
    <script src="Scripts/graph.js"></script>
    <script>
        cf.game = '<%= HttpUtility.JavaScriptStringEncode(Convert.ToString(Session["GameID"])) %>';
        $(cf.gameDates);
        function drawGraph() {
            var share = cf.val('DropDownListComName');
            if (!share) return;
            cf.call('DisplayStockHistory', { shareSymbol: share, gameID: cf.game, startDate: $('#txtStartDate').val(), endDate: $('#txtEndDate').val() })
                .then(function (rows) { cf.draw(cf.chart('graph'), 'Candlestick', rows); });
        }
        // the graph is redrawn here; a post-back (Text Based) rebinds the grid between the dates
        function redraw() { if (cf.val('RadioButtonListType') !== 'Graph') return true; drawGraph(); return false; }
    </script>
</asp:Content>
