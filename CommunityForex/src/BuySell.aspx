<%@ Page Title="Buy / Sell" Language="C#" MasterPageFile="~/Site.master" CodeBehind="BuySell.aspx.cs" Inherits="BuySell" %>
<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" />
    <h2>Buy / Sell</h2>
    <p>Game date: <span id="gameDate"></span></p>
    <asp:UpdatePanel ID="UpdatePanelAccount" runat="server">
        <ContentTemplate>
            <asp:Timer ID="Timer1" runat="server" Enabled="false" Interval="5000" />
            <p>Cash on hand: <asp:Label ID="lblCashOnHand" runat="server" />
                &middot; Floating P/L: <asp:Label ID="lblFloatingPL" runat="server" />
                &middot; Net worth: <asp:Label ID="lblTotalNetworth" runat="server" /></p>
        </ContentTemplate>
    </asp:UpdatePanel>

    <h3>Buy a share</h3>
    <asp:DropDownList ID="ShareCompanyDropdown" runat="server" AutoPostBack="true" AppendDataBoundItems="true"
        DataSourceID="SqlDataSourceShares" DataTextField="ShareSymbol" DataValueField="ShareSymbol"
        OnSelectedIndexChanged="DropDownList_AvailableStock_SelectedIndexChanged">
        <asp:ListItem Value="">-- Choose a share --</asp:ListItem>
    </asp:DropDownList>
    Rate: <asp:Label ID="lblRates" runat="server" />
    Quantity: <asp:TextBox ID="txtBuyAvailShareQuantity" runat="server" Columns="6" />
    T/P: <asp:TextBox ID="txtBuyTP" runat="server" Columns="6" />
    S/L: <asp:TextBox ID="txtBuySL" runat="server" Columns="6" />
    <asp:Button ID="btnBuyAvailable" runat="server" Text="Buy" OnClick="btn_BuyAvailable_Click" />

    <h3>Buy more of a share you hold</h3>
    Quantity: <asp:TextBox ID="txt_QtyUserExisitingStock" runat="server" Columns="6" />
    <asp:GridView ID="GridView_UserExistingStock" runat="server" DataSourceID="SqlDataSourceHeld" AutoGenerateColumns="false"
        CellPadding="4" EmptyDataText="You hold no shares.">
        <Columns>
            <asp:ButtonField CommandName="BuyStock" Text="Buy" />
            <asp:BoundField DataField="ShareName" HeaderText="Share" />
            <asp:BoundField DataField="CloseValue" HeaderText="Current price" />
            <asp:BoundField DataField="Quantity" HeaderText="Quantity held" />
        </Columns>
    </asp:GridView>

    <h3>Sell</h3>
    Quantity: <asp:TextBox ID="txtSellShareQuantity" runat="server" Columns="6" />
    <asp:GridView ID="GridView_SellStock" runat="server" DataSourceID="SqlDataSourceHoldings" AutoGenerateColumns="false"
        CellPadding="4" EmptyDataText="You hold no shares.">
        <Columns>
            <asp:BoundField DataField="TransactionID" HeaderText="No." />
            <asp:BoundField DataField="TransactionDate" HeaderText="Bought on" DataFormatString="{0:yyyy-MM-dd}" />
            <asp:BoundField DataField="GameName" HeaderText="Game" />
            <asp:BoundField DataField="ShareName" HeaderText="Share" />
            <asp:BoundField DataField="CloseValue" HeaderText="Current price" />
            <asp:BoundField DataField="ShareValue" HeaderText="Price paid" />
            <asp:BoundField DataField="ProfitLoss" HeaderText="Profit / loss" DataFormatString="{0:0.00}" />
            <asp:BoundField DataField="ShareQuantity" HeaderText="Quantity" />
            <asp:ButtonField CommandName="SellStock" Text="Sell" />
        </Columns>
    </asp:GridView>

    <h3>Take profit (T/P) and stop loss (S/L)</h3>
    <asp:GridView ID="GridView_EditTPSL" runat="server" DataSourceID="SqlDataSourceHoldings" DataKeyNames="TransactionID"
        AutoGenerateColumns="false" AutoGenerateEditButton="true" CellPadding="4" EmptyDataText="You hold no shares.">
        <Columns>
            <asp:BoundField DataField="TransactionID" HeaderText="No." ReadOnly="true" />
            <asp:BoundField DataField="ShareName" HeaderText="Share" ReadOnly="true" />
            <asp:BoundField DataField="ShareValue" HeaderText="Price paid" ReadOnly="true" />
            <asp:TemplateField HeaderText="T/P">
                <ItemTemplate><%# Eval("ShareTP") %></ItemTemplate>
                <EditItemTemplate><asp:TextBox ID="txtTP" runat="server" Columns="6" Text='<%# Bind("ShareTP") %>' /></EditItemTemplate>
            </asp:TemplateField>
            <asp:TemplateField HeaderText="S/L">
                <ItemTemplate><%# Eval("ShareSL") %></ItemTemplate>
                <EditItemTemplate><asp:TextBox ID="txtSL" runat="server" Columns="6" Text='<%# Bind("ShareSL") %>' /></EditItemTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>

    <h3>Graph</h3>
    <asp:DropDownList ID="DropDownList_SelectedStock" runat="server" AutoPostBack="true" DataSourceID="SqlDataSourceShares"
        DataTextField="ShareSymbol" DataValueField="ShareSymbol" OnSelectedIndexChanged="DropDownList_SelectedStock_SelectedIndexChanged" />
    <asp:RadioButtonList ID="GraphType_Radio" runat="server" AutoPostBack="true" RepeatDirection="Horizontal" RepeatLayout="Flow"
        OnSelectedIndexChanged="GraphType_Radio_SelectedIndexChanged">
        <asp:ListItem Selected="True">Candlestick</asp:ListItem>
        <asp:ListItem>Line</asp:ListItem>
    </asp:RadioButtonList>
    &middot;
    <asp:RadioButtonList ID="Duration_Radio" runat="server" AutoPostBack="true" RepeatDirection="Horizontal" RepeatLayout="Flow"
        OnSelectedIndexChanged="Duration_Radio_SelectedIndexChanged">
        <asp:ListItem Selected="True">Weekly</asp:ListItem>
        <asp:ListItem>Monthly</asp:ListItem>
        <asp:ListItem>Yearly</asp:ListItem>
    </asp:RadioButtonList>
    <span>(zoom with the mouse wheel, drag to scroll)</span>
    <div id="graph" style="height: 360px"></div>
    <h3>Your transactions in this share</h3>
    <div id="transactions"></div>

    <asp:SqlDataSource ID="SqlDataSourceShares" runat="server" ConnectionString="<%$ ConnectionStrings:stockmarketConnectionString %>"
        SelectCommand="SELECT s.ShareSymbol FROM ShareSimulation s INNER JOIN Game g ON g.GameID = s.GameID AND g.GameElapsedDate = s.HistoryDate WHERE s.GameID = @GameID ORDER BY s.ShareSymbol">
        <SelectParameters><asp:SessionParameter Name="GameID" SessionField="GameID" Type="Int32" /></SelectParameters>
    </asp:SqlDataSource>
    <asp:SqlDataSource ID="SqlDataSourceHeld" runat="server" ConnectionString="<%$ ConnectionStrings:stockmarketConnectionString %>"
        SelectCommand="SELECT c.ShareName, s.CloseValue, SUM(c.ShareQuantity) AS Quantity FROM UserCurrentStock c INNER JOIN Game g ON g.GameID = c.GameID INNER JOIN ShareSimulation s ON s.GameID = c.GameID AND s.ShareSymbol = c.ShareName AND s.HistoryDate = g.GameElapsedDate WHERE c.UserName = @UserName AND c.GameID = @GameID GROUP BY c.ShareName, s.CloseValue ORDER BY c.ShareName">
        <SelectParameters>
            <asp:SessionParameter Name="UserName" SessionField="UserName" Type="String" />
            <asp:SessionParameter Name="GameID" SessionField="GameID" Type="Int32" />
        </SelectParameters>
    </asp:SqlDataSource>
    <asp:SqlDataSource ID="SqlDataSourceHoldings" runat="server" ConnectionString="<%$ ConnectionStrings:stockmarketConnectionString %>"
        SelectCommand="SELECT c.TransactionID, t.TransactionDate, g.GameName, c.ShareName, s.CloseValue, c.ShareValue, (s.CloseValue - c.ShareValue) * c.ShareQuantity AS ProfitLoss, c.ShareQuantity, c.ShareTP, c.ShareSL FROM UserCurrentStock c INNER JOIN [Transaction] t ON t.TransactionID = c.TransactionID INNER JOIN Game g ON g.GameID = c.GameID INNER JOIN ShareSimulation s ON s.GameID = c.GameID AND s.ShareSymbol = c.ShareName AND s.HistoryDate = g.GameElapsedDate WHERE c.UserName = @UserName AND c.GameID = @GameID ORDER BY c.TransactionID"
        UpdateCommand="UPDATE UserCurrentStock SET ShareTP = @ShareTP, ShareSL = @ShareSL WHERE TransactionID = @TransactionID">
        <SelectParameters>
            <asp:SessionParameter Name="UserName" SessionField="UserName" Type="String" />
            <asp:SessionParameter Name="GameID" SessionField="GameID" Type="Int32" />
        </SelectParameters>
        <UpdateParameters>
            <asp:Parameter Name="ShareTP" Type="Double" />
            <asp:Parameter Name="ShareSL" Type="Double" />
            <asp:Parameter Name="TransactionID" Type="Int32" />
        </UpdateParameters>
    </asp:SqlDataSource>

    <script src="node_modules/jquery/dist/jquery.min.js"></script>
    <script src="node_modules/lightweight-charts/dist/lightweight-charts.standalone.production.js"></script>
    <script src="Scripts/graph.js"></script>
    <script>
        cf.game = '<%= HttpUtility.JavaScriptStringEncode(Convert.ToString(Session["GameID"])) %>';
        cf.user = '<%= HttpUtility.JavaScriptStringEncode(Convert.ToString(Session["UserName"])) %>';
        function drawGraph() {
            var share = cf.val('DropDownList_SelectedStock'), type = cf.val('GraphType_Radio');
            cf.gameDates();
            if (!share) return;
            cf.call('DisplayStock', { shareSymbol: share, gameID: cf.game, graph: type, duration: cf.val('Duration_Radio') })
                .then(function (rows) { cf.draw(cf.chart('graph'), type, rows); });
            cf.call('DisplayTransaction', { ShareName: share, GameID: cf.game, UserName: cf.user }).then(function (rows) {
                cf.table('transactions', rows, [['No.', function (r) { return r.TransactionID; }],
                    ['Bought on', function (r) { return cf.day(r.BuyDate); }], ['Quantity', function (r) { return r.BuyQuantity; }],
                    ['Price', function (r) { return cf.money(r.BuyValue); }], ['Total', function (r) { return cf.money(r.BuyTotal); }],
                    ['Sold on', function (r) { return cf.day(r.SellDate); }], ['Quantity', function (r) { return r.SellQuantity || ''; }],
                    ['Price', function (r) { return r.SellDate ? cf.money(r.SellValue) : ''; }],
                    ['Total', function (r) { return r.SellDate ? cf.money(r.SellTotal) : ''; }]], 'No transactions in ' + share + '.');
            });
        }
    </script>
</asp:Content>
