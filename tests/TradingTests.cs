/*
 * Drives the game-mode, buy/sell, leadership board, stock history, compare and home pages, and the
 * JSON web service, as a logged-in player would. Page labels, alerts and service answers are
 * checked against the database rows behind them. Player makes a fresh user and joins a game, Rate
 * selects a share and reads its displayed rate, Label and Alert scrape page text, Json posts to
 * the service, and Count counts regex matches. Numbers are parsed and formatted with the invariant
 * culture so decimal points match both the page and the queries.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// The game and trading pages, the home page and the web service, as a player uses them.
public class TradingTests
{
    private const string Password = "Secret#1x";
    /// <summary>
    /// Used for every parse and format so that a machine's local decimal separator can't change the
    /// numbers.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // a new player, logged in, and in the game unless game is 0 (test players stay: keep the game from filling up)
    private static WebSite Player(out string user, int game = 1)
    {
        WebSite site = WebSite.NewUser(Password, out user);
        if (game > 0)
        {
            // Refills the game's free slots when fewer than two remain, because each join takes a
            // slot and test players stay joined. Without the refill, repeated runs would
            // eventually find the game full.
            TestDatabase.Scalar("UPDATE Game SET GameAllowedUser = 10 WHERE GameID = @g AND GameAllowedUser < 2", "@g", game);
            site.Get("GameMode.aspx");
            // Joining posts the chosen game id from the list together with the Join button.
            site.Post("Gamelist", game.ToString(), "Button1", "Join");
        }
        return site;
    }

    // chooses the share on BuySell.aspx and returns its rate
    private static double Rate(WebSite site, string share)
    {
        site.Get("BuySell.aspx");
        // Choosing a share is a post-back on the dropdown itself. The rate then appears in the
        // lblRates label.
        site.PostBack("ShareCompanyDropdown", "", "ShareCompanyDropdown", share);
        return double.Parse(Label(site, "lblRates"), Inv);
    }

    private static string Label(WebSite site, string id)
    {
        // Matches the element whose generated id ends in an underscore plus the given id, since
        // server controls get container prefixes, and returns its text up to the next tag. The
        // result is empty when no element matches.
        return Regex.Match(site.Html, "id=\"[^\"]*_" + id + "\"[^>]*>([^<]*)<").Groups[1].Value;
    }

    private static string Alert(WebSite site)
    {
        // Returns the text of the first alert('...') in the page, or an empty string when there is
        // none.
        return Regex.Match(site.Html, @"alert\('([^']*)'\)").Groups[1].Value;
    }

    private static double Number(string sql, string user)
    {
        // Runs a query with a single @u parameter and converts the result to double. The
        // web-service test also passes a share symbol as that parameter.
        return Convert.ToDouble(TestDatabase.Scalar(sql, "@u", user));
    }

    private static int Slots(int game)
    {
        return Convert.ToInt32(TestDatabase.Scalar("SELECT GameAllowedUser FROM Game WHERE GameID = @g", "@g", game));
    }

    private static string Json(WebSite site, string method, string args)
    {
        // Posts the arguments as a JSON object to the named service method and returns the raw
        // JSON text. The answers are expected to come wrapped in a d property.
        return site.PostJson("WebService.asmx/" + method, "{" + args + "}");
    }

    private static int Count(string text, string pattern)
    {
        return Regex.Matches(text, pattern).Count;
    }

    [Fact]
    public void JoinTakesASlotRefusesAFullGameAndLeaveGivesItBackWithoutTheHoldings()
    {
        string user;
        WebSite site = Player(out user, 0);
        // Setting game 3's free slots to 0 makes it full. A refused join must leave no GameUsers
        // row.
        TestDatabase.Scalar("UPDATE Game SET GameAllowedUser = 0 WHERE GameID = 3");
        site.Get("GameMode.aspx");
        Assert.Contains("This Game is full.", site.Post("Gamelist", "3", "Button1", "Join"));
        Assert.Null(TestDatabase.Scalar("SELECT GameID FROM GameUsers WHERE UserName = @u", "@u", user));

        int slots = Slots(2);
        // A successful join takes exactly one slot, and the page then offers Leave.
        Assert.Contains("You have sucessfully join the game.", site.Post("Gamelist", "2", "Button1", "Join"));
        Assert.Equal(slots - 1, Slots(2));
        Assert.Contains("value=\"Leave\"", site.Get("GameMode.aspx"));
        // Buying 2 MSFT creates a holding, so leaving can be shown to clear it.
        Rate(site, "MSFT");
        site.Post("txtBuyAvailShareQuantity", "2", "btnBuyAvailable", "Buy");
        Assert.Equal(1, Number("SELECT COUNT(*) FROM UserCurrentStock WHERE UserName = @u", user));

        site.Get("GameMode.aspx");
        Assert.Contains("You have sucessfully leave the game.", site.Post("Button1", "Leave"));
        Assert.Equal(slots, Slots(2));
        // Leaving gives the slot back and removes both the user's holdings and transactions.
        Assert.Equal(0, Number("SELECT COUNT(*) FROM UserCurrentStock WHERE UserName = @u", user)
            + Number("SELECT COUNT(*) FROM [Transaction] WHERE UserName = @u", user));
    }

    [Fact]
    public void TradeBuysBuysMoreSellsPartRefusesTooManySellsTheRestAndEditsTpSl()
    {
        string user;
        WebSite site = Player(out user);
        double start = Number("SELECT AccountAmount FROM [User] WHERE UserName = @u", user);
        double rate = Rate(site, "DBS");
        Assert.True(rate > 0);
        // The T/P is above the rate and the S/L below it, so the buy passes validation.
        site.Post("txtBuyAvailShareQuantity", "10", "txtBuyTP", (rate + 5).ToString(Inv), "txtBuySL", (rate / 2).ToString(Inv), "btnBuyAvailable", "Buy");
        // Example: with a start of 10000 and a rate of 12.5, buying 10 must leave 9875. The
        // precision of 6 absorbs floating-point rounding.
        Assert.Equal(start - 10 * rate, Number("SELECT AccountAmount FROM [User] WHERE UserName = @u", user), 6);

        // Buying 3 more through the first row of the holdings grid raises the total to 10 + 3 =
        // 13.
        site.PostBack("GridView_UserExistingStock", "BuyStock$0", "txt_QtyUserExisitingStock", "3");
        Assert.Equal(13, Number("SELECT SUM(ShareQuantity) FROM UserCurrentStock WHERE UserName = @u", user));
        // The sums imply that the two buys are kept as separate rows of 10 and 3. Selling 4 from
        // the first row leaves 6 + 3 = 9, selling 7 is more than that row's 6 and is refused, and
        // selling 6 empties it, leaving one row of 3.
        site.PostBack("GridView_SellStock", "SellStock$0", "txtSellShareQuantity", "4");
        Assert.Equal(9, Number("SELECT SUM(ShareQuantity) FROM UserCurrentStock WHERE UserName = @u", user));
        site.PostBack("GridView_SellStock", "SellStock$0", "txtSellShareQuantity", "7");
        Assert.Equal("Unable to sell, Please contact administrator.", Alert(site));
        site.PostBack("GridView_SellStock", "SellStock$0", "txtSellShareQuantity", "6");
        Assert.Equal(3, Number("SELECT SUM(ShareQuantity) FROM UserCurrentStock WHERE UserName = @u", user));
        Assert.Equal(1, Number("SELECT COUNT(*) FROM UserCurrentStock WHERE UserName = @u", user));

        double cash = Number("SELECT AccountAmount FROM [User] WHERE UserName = @u", user);
        // Cash must equal the start plus the signed value of every transaction, negative for buys
        // and positive for the rest.
        Assert.Equal(start + Number("SELECT SUM(CASE TransactionType WHEN 'BUY' THEN -1 ELSE 1 END * ShareValue * ShareQuantity) FROM [Transaction] WHERE UserName = @u", user), cash, 6);
        Assert.Equal(cash, double.Parse(Label(site, "lblCashOnHand"), Inv), 6);
        // net worth is the cash and the shares at the rate; the floating profit is that rate less the price paid
        double cost = Number("SELECT SUM(ShareValue * ShareQuantity) FROM UserCurrentStock WHERE UserName = @u", user);
        // Example: cash of 9900, a cost of 30 and a floating profit of 1.5 give a net worth of
        // 9931.5.
        Assert.Equal(cash + cost + double.Parse(Label(site, "lblFloatingPL"), Inv), double.Parse(Label(site, "lblTotalNetworth"), Inv), 6);
        Assert.Contains("drawGraph();", site.Html);

        site.PostBack("GridView_EditTPSL", "Edit$0");
        // The Update link's post-back target is read from the edit row's HTML, where its quotes
        // appear encoded as &#39;.
        string update = Regex.Match(site.Html, "__doPostBack\\(&#39;([^&]*)&#39;,&#39;&#39;\\)\">Update").Groups[1].Value;
        // The new T/P and S/L are posted through that target and must be stored in the user's
        // holding.
        site.PostBack(update, "", "txtTP", "99.5", "txtSL", "1.25");
        Assert.Equal(99.5, Number("SELECT ShareTP FROM UserCurrentStock WHERE UserName = @u", user));
        Assert.Equal(1.25, Number("SELECT ShareSL FROM UserCurrentStock WHERE UserName = @u", user));

        // when the session has expired and the login has not, the page asks for the login again
        site.ForgetSession();
        Assert.Contains("Login1", site.Get("BuySell.aspx"));
    }

    [Fact]
    public void EachBuyMistakeAnswersWithItsAlertAndBuysNothing()
    {
        string user;
        WebSite site = Player(out user);
        double rate = Rate(site, "SGX");
        // Each case holds the quantity, T/P, S/L and expected alert, and breaks one rule: T/P
        // below the rate, S/L above it, a negative T/P, a non-numeric S/L, a non-numeric quantity,
        // a zero quantity, and a quantity too costly for the cash.
        string[][] cases =
        {
            new[] { "5", (rate - 1).ToString(Inv), "", "T/P must be more than the buying price." },
            new[] { "5", "", (rate + 1).ToString(Inv), "S/L must be less than the buying price." },
            new[] { "5", "-3", "", "Only positive numbers allowed in T/P!" },
            new[] { "5", "", "low", "Only positive numbers allowed in S/L!" },
            new[] { "five", "", "", "Please enter numeric values." },
            new[] { "0", "", "", "You cannot have 0 quantity!" },
            new[] { "900000000", "", "", "You do not have enough cash to buy so much!" },
        };
        foreach (string[] c in cases)
        {
            site.Post("txtBuyAvailShareQuantity", c[0], "txtBuyTP", c[1], "txtBuySL", c[2], "btnBuyAvailable", "Buy");
            Assert.Equal(c[3], Alert(site));
        }
        // None of the refused buys may create a transaction.
        Assert.Equal(0, Number("SELECT COUNT(*) FROM [Transaction] WHERE UserName = @u", user));
    }

    [Fact]
    public void BoardRanksTheGamesPlayersByNetWorth()
    {
        string user;
        WebSite site = Player(out user);
        // Each board row is matched as rank, user name, two skipped columns and net worth. Every
        // call loads the page again, so the later call sees the changed cash.
        Func<MatchCollection> rows = () => Regex.Matches(site.Get("LeadershipBoard.aspx"),
            @"<td>(\d+)</td><td>([^<]*)</td><td>[^<]*</td><td>[^<]*</td><td>([^<]*)</td>");
        // NumberStyles.Any accepts thousands separators and a currency sign in the net-worth text.
        double[] worth = rows().Cast<Match>().Select(m => double.Parse(m.Groups[3].Value, NumberStyles.Any, Inv)).ToArray();
        Assert.Equal(Convert.ToInt32(TestDatabase.Scalar("SELECT COUNT(*) FROM GameUsers WHERE GameID = 1")), worth.Length);
        // There must be one row per player of game 1, sorted by net worth from highest to lowest.
        Assert.Equal(worth.OrderByDescending(w => w), worth);

        // Giving the user 1000 more cash than the current leader's net worth must move them to
        // rank 1.
        TestDatabase.Scalar("UPDATE [User] SET AccountAmount = @a WHERE UserName = @u", "@a", worth[0] + 1000, "@u", user);
        Match first = rows()[0];
        Assert.Equal(new[] { "1", user }, new[] { first.Groups[1].Value, first.Groups[2].Value });
    }

    [Fact]
    public void HistoryShowsTheGridBetweenTwoDatesTheGraphAndLeadsToCompare()
    {
        string user;
        WebSite site = Player(out user);
        site.Get("StockHistory.aspx");
        site.PostBack("DropDownListComName", "", "DropDownListComName", "UOB");
        // The grid lists one dated row per week, and at least 12 must be present for UOB.
        Assert.True(Count(site.Html, @"<td>\d{4}-\d\d-\d\d</td>") >= 12);

        // The start date is posted in ISO form and the end date as month/day/year. The grid must
        // list only the weekly dates inside the range, and the start date must be written back
        // into the page's script.
        site.Post("txtStartDate", "2014-11-20", "txtEndDate", "12/20/2014");
        string[] dates = Regex.Matches(site.Html, @"<td>(\d{4}-\d\d-\d\d)</td>").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(new[] { "2014-11-21", "2014-11-28", "2014-12-05", "2014-12-12", "2014-12-19" }, dates);
        Assert.Contains("$('#txtStartDate').val('2014-11-20');", site.Html);

        site.PostBack("RadioButtonListType", "", "RadioButtonListType", "Graph");
        Assert.Contains("drawGraph();", site.Html);
        Assert.Contains("Zoom the graph", site.Html);
        // In graph mode the grid is gone and the page calls drawGraph instead.
        Assert.Equal(0, Count(site.Html, @"<td>\d{4}-\d\d-\d\d</td>"));
        // Show in Graph mode draws on the page, without a post-back: the candles drawGraph() asks for lie between the dates
        Assert.Contains("value=\"Show\" onclick=\"return redraw()\"", site.Html);
        Assert.Contains("!== 'Graph') return true; drawGraph(); return false;", site.Html);
        // The service's history for the same range holds five candles, matching the grid's five
        // rows.
        Assert.Equal(5, Count(Json(site, "DisplayStockHistory", "shareSymbol:'UOB',gameID:'1',startDate:'2014-11-20',endDate:'2014-12-20'"), "\"Date\""));

        site.PostBack("RadioButtonListType", "", "RadioButtonListType", "Compare");
        // The page name contains a space, so the URL is unescaped before comparing.
        Assert.EndsWith("Compare Stock.aspx", Uri.UnescapeDataString(site.Url));
        Assert.Contains("SharesListBox", site.Html);
    }

    [Fact]
    public void CompareDrawsOneToFourSharesAndRefusesNoneOrMore()
    {
        string user;
        WebSite site = Player(out user);
        site.Get("Compare Stock.aspx");
        // Both no selection and five selections are refused, while two shares are drawn.
        Assert.Contains("Invalid Selection", site.Post("Compare_Button", "Compare"));
        Assert.Contains("Invalid Selection", site.Post("SharesListBox", "DBS", "SharesListBox", "SGX", "SharesListBox", "UOB",
            "SharesListBox", "KEPPEL", "SharesListBox", "SINGTEL", "Compare_Button", "Compare"));
        site.Post("SharesListBox", "DBS", "SharesListBox", "UOB", "Compare_Button", "Compare");
        Assert.DoesNotContain("Invalid Selection", site.Html);
        Assert.Contains("drawGraph();", site.Html);
        Assert.Contains("Zoom the graph", site.Html);
    }

    [Fact]
    public void HomeCallsTheServiceForTheUsersGameAndHoldings()
    {
        string user;
        WebSite site = Player(out user);
        Rate(site, "UOB");
        site.Post("txtBuyAvailShareQuantity", "4", "btnBuyAvailable", "Buy");
        // The site root returns the home page. Its script must carry the game and user and call
        // the three service methods.
        string home = site.Get("");
        Assert.Contains("cf.game = '1'", home);
        Assert.Contains("cf.user = '" + user + "'", home);
        foreach (string method in new[] { "displayStockOnDefault", "DisplayOwnStock", "DisplayCurrentMarketValue" })
            Assert.Contains("cf.call('" + method + "'", home);
        // The service then lists the bought UOB among the user's holdings.
        Assert.Contains("\"Name\":\"UOB\"", Json(site, "DisplayOwnStock", "UserName:'" + user + "'"));
    }

    [Fact]
    public void EveryWebMethodAnswersAJsonPostFromTheDatabase()
    {
        string user;
        WebSite site = Player(out user);
        Rate(site, "KEPPEL");
        site.Post("txtBuyAvailShareQuantity", "5", "btnBuyAvailable", "Buy");
        // Dates are written as month/day/year to match the service's answers.
        string gameDate = ((DateTime)TestDatabase.Scalar("SELECT GameElapsedDate FROM Game WHERE GameID = 1")).ToString("MM/dd/yyyy", Inv);
        string first = ((DateTime)TestDatabase.Scalar("SELECT MIN(HistoryDate) FROM ShareSimulation WHERE GameID = 1")).ToString("MM/dd/yyyy", Inv);
        // KEPPEL's close on the game's current date, through Number with the symbol as @u.
        double close = Number("SELECT s.CloseValue FROM ShareSimulation s INNER JOIN Game g ON g.GameID = s.GameID AND g.GameElapsedDate = s.HistoryDate WHERE s.GameID = 1 AND s.ShareSymbol = @u", "KEPPEL");
        int weeks = (int)Number("SELECT COUNT(*) FROM ShareSimulation WHERE GameID = 1 AND ShareSymbol = @u", "KEPPEL");
        // "R" gives round-trip digits, which must match the service's number text exactly.
        string price = close.ToString("R", Inv);

        Assert.Equal("{\"d\":\"" + gameDate + "\"}", Json(site, "CheckStock", "gameID:'1'"));
        Assert.Contains("\"StartDate\":\"" + first, Json(site, "GetGameDateRange", "gameID:'1'"));
        Assert.Contains("{\"Name\":\"KEPPEL\",\"Open\":" + price + ",", Json(site, "displayStockOnDefault", "GameID:'1',UserName:'" + user + "'"));
        // With an empty user name, the call returns five entries.
        Assert.Equal(5, Count(Json(site, "displayStockOnDefault", "GameID:'1',UserName:''"), "\"Name\""));
        Assert.Contains("{\"Name\":\"KEPPEL\",\"Open\":" + price + ",", Json(site, "DisplayOwnStock", "UserName:'" + user + "'"));
        string value = Regex.Match(Json(site, "DisplayCurrentMarketValue", "UserName:'" + user + "'"), "\"Open\":([0-9.]+)").Groups[1].Value;
        // The market value of the holding must be quantity times close, 5 × close.
        Assert.Equal(5 * close, double.Parse(value, Inv), 6);
        Assert.Contains("\"BuyQuantity\":5,\"BuyValue\":" + price, Json(site, "DisplayTransaction", "ShareName:'KEPPEL',GameID:'1',UserName:'" + user + "'"));
        Assert.Equal(weeks, Count(Json(site, "DisplayStockHistory", "shareSymbol:'KEPPEL',gameID:'1',startDate:'',endDate:''"), "\"Date\""));
        // Weekly candles give one entry per stored week. Monthly lines group the weeks, so there
        // are fewer entries than weeks but at least one.
        Assert.Equal(weeks, Count(Json(site, "DisplayStock", "shareSymbol:'KEPPEL',gameID:'1',graph:'Candlestick',duration:'Weekly'"), "\"Date\""));
        Assert.InRange(Count(Json(site, "DisplayStock", "shareSymbol:'KEPPEL',gameID:'1',graph:'Line',duration:'Monthly'"), "\"Date\""), 1, weeks - 1);
        // Counts the opening brackets in the answer. Two symbols must give three, which is
        // consistent with an outer array holding one array per share.
        Assert.Equal(3, Count(Json(site, "DisplayCompareStockHistory", "shareSymbol:'KEPPEL,DBS',gameID:'1',startDate:'',endDate:''"), @"\["));
    }
}
