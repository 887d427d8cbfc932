<%@ Page Title="Home" Language="C#" MasterPageFile="~/Site.master" CodeBehind="Default.aspx.cs" Inherits="_Default" %>
<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Welcome to Community Forex</h2>
    <div id="notInGame" style="display: none"><p>Log in and <a href="GameMode.aspx">join a game</a> to see its prices here.</p></div>
    <div id="inGame" style="display: none">
        <p>Game date: <span id="gameDate"></span></p>
        <h3>Share prices</h3><div id="prices"></div>
        <h3>Your shares</h3><div id="own"></div>
        <h3>Market value of your shares</h3><div id="value"></div>
    </div>
    <script src="node_modules/jquery/dist/jquery.min.js"></script>
    <script src="Scripts/graph.js"></script>
    <script>
        cf.game = '<%= HttpUtility.JavaScriptStringEncode(Convert.ToString(Session["GameID"])) %>';
        cf.user = '<%= HttpUtility.JavaScriptStringEncode(Convert.ToString(Session["UserName"])) %>';
        $(function () {
            if (!cf.user || cf.game === '-1') { $('#notInGame').show(); return; }
            $('#inGame').show();
            cf.gameDates();
            cf.call('displayStockOnDefault', { GameID: cf.game, UserName: cf.user }).then(function (rows) {
                cf.table('prices', rows, [['Share', function (r) { return r.Name; }], ['Price', function (r) { return cf.money(r.Open); }],
                    ['Movement', function (r) { return r.Movement; }]]);
            });
            cf.call('DisplayOwnStock', { UserName: cf.user }).then(function (rows) {
                cf.table('own', rows, [['Share', function (r) { return r.Name; }], ['Current price', function (r) { return cf.money(r.Open); }]],
                    'You hold no shares.');
            });
            cf.call('DisplayCurrentMarketValue', { UserName: cf.user }).then(function (rows) {
                var total = (rows || []).reduce(function (t, r) { return t + r.Open; }, 0);
                cf.table('value', rows.concat(rows.length ? [{ Name: 'Total', Open: total }] : []),
                    [['Share', function (r) { return r.Name; }], ['Market value', function (r) { return cf.money(r.Open); }]], 'You hold no shares.');
            });
        });
    </script>
</asp:Content>
