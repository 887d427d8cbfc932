/*
 * Drives a trading-game page where a signed-in user buys and sells simulated shares for the game
 * held in session. Page_Load runs first on every request. It checks login and session state, reads
 * the user's cash, values each holding at the close price of the game's current simulated date,
 * and shows cash, net worth and floating profit or loss. It also fills current_username and
 * current_gameid, which every later handler reads. The buy handlers and the sell handler each
 * check their input, then write Transaction, UserCurrentStock and User rows inside one
 * SqlTransaction. After a successful trade they redirect to the same URL so the totals are
 * recomputed.
 */
using System;
using System.Web;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

public partial class BuySell : System.Web.UI.Page
{
    /// <summary>
    /// Key of the connection-strings entry in configuration; every method here opens its own
    /// SqlConnection from it.
    /// </summary>
    private string current_connectionString = "stockmarketConnectionString";
    /// <summary>
    /// Set from Session["UserName"] in Page_Load; the buy and sell handlers run after Page_Load in
    /// the page lifecycle and rely on it already being filled.
    /// </summary>
    private string current_username;
    /// <summary>
    /// Parsed from Session["GameID"] in Page_Load, and overwritten from GameUsers when the share
    /// dropdown changes.
    /// </summary>
    private int current_gameid;

    protected void Page_Load(object sender, EventArgs e)
    {
        // Response.Redirect with one argument ends the response, so no later code or event handler
        // runs for a request that is sent away here or just below.
        if (!HttpContext.Current.Request.IsAuthenticated)
        {
            Response.Redirect("~/login.aspx");
        }
        else
        {
            if (Session["GameID"] == null)      // the session has expired: log in again
                Response.Redirect("~/login.aspx");
            // A stored GameID of "-1" sends the user to the game-mode page rather than letting
            // them trade.
            if ((string)Session["GameID"] == "-1")
                Response.Redirect("~/GameMode.aspx");

            // RegisterStartupScript keeps only the first script registered with the same type and
            // key, so the handlers below can register "graph" again without drawGraph() being
            // emitted twice.
            if (!ClientScript.IsStartupScriptRegistered("graph"))
            {
                Page.ClientScript.RegisterStartupScript(this.GetType(), "graph", "drawGraph();", true);
            }

            // The session holds the game id as a string; int.Parse throws if it is not numeric.
            current_gameid = int.Parse((string)Session["GameID"]);
            current_username = (string)Session["UserName"];
            // Running totals filled by the two queries below; they stay 0 when the queries return
            // no rows.
            double AccountAmount = 0.0;
            double totalSharesVal = 0.0;
            double floatingPL = 0.0;
            // Handlers are attached on every load, including postbacks, so the grid command raised
            // by this request still reaches them.
            GridView_UserExistingStock.RowCommand += new GridViewCommandEventHandler(GridView_UserExistingStock_RowCommand);
            GridView_SellStock.RowCommand += new GridViewCommandEventHandler(GridView_SellStock_RowCommand);
            GridView_EditTPSL.RowUpdated += new GridViewUpdatedEventHandler(GridView_EditTPSL_RowUpdated);

            // Get AccountAmount
            using SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings[current_connectionString].ConnectionString);
            SqlCommand cmd = new SqlCommand("SELECT AccountAmount FROM [User] WHERE UserName = @current_user", conn);
            cmd.Parameters.Add("@current_user", SqlDbType.VarChar).Value = current_username;

            // Get current total value of held shares
            SqlCommand cmd2 = new SqlCommand("SELECT UserCurrentStock.ShareQuantity, UserCurrentStock.ShareValue, ShareSimulation.CloseValue FROM Game INNER JOIN ShareSimulation ON Game.GameID = ShareSimulation.GameID AND Game.GameElapsedDate = ShareSimulation.HistoryDate INNER JOIN UserCurrentStock ON ShareSimulation.GameID = UserCurrentStock.GameID AND ShareSimulation.ShareSymbol = UserCurrentStock.ShareName WHERE (UserCurrentStock.UserName = @current_user) AND (ShareSimulation.GameID = @gameid)", conn);
            // The second query joins Game to ShareSimulation on the game's elapsed date, so each
            // holding row carries its purchase price (ShareValue) together with today's simulated
            // close price (CloseValue).
            cmd2.Parameters.Add("@gameid", SqlDbType.Int).Value = current_gameid;
            cmd2.Parameters.Add("@current_user", SqlDbType.VarChar).Value = current_username;
            // The connection is closed and reopened between the two readers; each query uses it on
            // its own.
            conn.Open();
            cmd.ExecuteNonQuery();
            SqlDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // If the user has no row, cash stays 0.0; if several rows match, the last one read
                // wins.
                AccountAmount = double.Parse(reader["AccountAmount"].ToString());
            }
            conn.Close();
            conn.Open();
            cmd2.ExecuteNonQuery();
            SqlDataReader reader2 = cmd2.ExecuteReader();
            while (reader2.Read())
            {
                // Market value adds quantity times close, and floating P/L adds quantity times the
                // price change. Example: 10 shares bought at 2.0 with a close of 2.5 add 25 to
                // totalSharesVal and 10 × 0.5 = 5 to floatingPL.
                totalSharesVal += int.Parse(reader2["ShareQuantity"].ToString()) * double.Parse(reader2["CloseValue"].ToString());
                floatingPL += int.Parse(reader2["ShareQuantity"].ToString()) * (double.Parse(reader2["CloseValue"].ToString()) - double.Parse(reader2["ShareValue"].ToString()));
            }
            conn.Close();

            lblCashOnHand.Text = Convert.ToString(AccountAmount);
            // Net worth is cash plus market value of holdings; with cash 100 and the holding
            // above, it shows 125.
            lblTotalNetworth.Text = Convert.ToString(AccountAmount + totalSharesVal);
            lblFloatingPL.Text = Convert.ToString(floatingPL);
        }

        // Rebinds the holdings and sell grids on every request that reaches this point, before any
        // postback event handler runs.
        bindgrid_Transaction();
    }

    /// <summary>
    /// Buys the share chosen in ShareCompanyDropdown at the rate shown in lblRates, with an
    /// optional take-profit and stop-loss. The steps are: validate the price and T/P and S/L, parse
    /// the quantity, read cash, check affordability, then run the Transaction insert, cash update
    /// and UserCurrentStock insert as one database transaction.
    /// </summary>
    protected void btn_BuyAvailable_Click(object sender, EventArgs e)
    {
        if (!ClientScript.IsStartupScriptRegistered("graph"))
        {
            Page.ClientScript.RegisterStartupScript(this.GetType(), "graph", "drawGraph();", true);
        }

        string current_transactionType = "BUY";
        string current_shareName = ShareCompanyDropdown.SelectedValue;
        int current_transactionID = 0;

        // -1.0 is the value saved for T/P or S/L when its box is left empty.
        double convert_TP2double = -1.0;
        double convert_SL2double = -1.0;

        //flag to facilitate reloading of page if Buy is successful
        bool isLoadable = false;

        double shareRates;
        
        // lblRates.Text is written by DropDownList_AvailableStock_SelectedIndexChanged; if no
        // share has been priced yet the text does not parse and nothing is bought.
        if(!double.TryParse(lblRates.Text,out shareRates))
            ScriptManager.RegisterStartupScript(this, this.GetType(), "error", "alert('Unable to buy please contact Administrator.');", true);
        else
        {
            // A non-empty T/P must parse as a non-negative number and be at least the buying
            // price. At a price of 2.0, a T/P of 1.5 is rejected and 2.0 is accepted. Negative or
            // non-numeric text is rejected, while an empty box keeps -1.0.
            if (validateValue(txtBuyTP.Text.ToString()))
            {
                double.TryParse(txtBuyTP.Text.ToString(), out convert_TP2double);

                if (convert_TP2double < shareRates)
                {
                    ScriptManager.RegisterStartupScript(this, this.GetType(), "error", "alert('T/P must be more than the buying price.');", true);
                    return;
                }
            }
            else
                if (txtBuyTP.Text.ToString() != string.Empty)
                {
                    ScriptManager.RegisterStartupScript(this, this.GetType(), "error", "alert('Only positive numbers allowed in T/P!');", true);
                    return;
                }

            // S/L follows the same pattern mirrored: it may not exceed the buying price. At 2.0,
            // an S/L of 2.5 is rejected and 1.8 is accepted.
            if (validateValue(txtBuySL.Text.ToString()))
            {
                double.TryParse(txtBuySL.Text.ToString(), out convert_SL2double);

                if (convert_SL2double > shareRates)
                {
                    ScriptManager.RegisterStartupScript(this, this.GetType(), "error", "alert('S/L must be less than the buying price.');", true);
                    return;
                }
            }
            else
                if (txtBuySL.Text.ToString() != string.Empty)
                {
                    ScriptManager.RegisterStartupScript(this, this.GetType(), "error", "alert('Only positive numbers allowed in S/L!');", true);
                    return;
                }


            //step 1: save transaction into Transaction table

            uint current_shareQuantity;

            // uint.TryParse rejects negatives, decimals and text, and the next check rejects 0, so
            // only whole quantities of 1 or more reach the database.
            if (uint.TryParse(txtBuyAvailShareQuantity.Text, out current_shareQuantity))
            {
                if (current_shareQuantity != 0)
                {
                    using SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings[current_connectionString].ConnectionString);

                    // TransactionDate is the game's simulated GameElapsedDate converted with SQL
                    // Server style 101 (mm/dd/yyyy), not the wall-clock date.
                    SqlCommand cmd = new SqlCommand("INSERT INTO [Transaction](UserName, GameID, ShareName, TransactionDate, ShareValue, ShareQuantity, TransactionType, ShareTP, ShareSL)values(@current_user, @gameid, @share_name, (SELECT CONVERT(VARCHAR, GameElapsedDate, 101) AS GameElapsedDate FRom Game WHERE GameID=@gameid), @share_value, @share_qty, @transaction_type, @share_tp, @share_sl)", conn);
                    cmd.Parameters.Add("@current_user", SqlDbType.VarChar).Value = current_username;
                    cmd.Parameters.Add("@gameid", SqlDbType.Int).Value = current_gameid;
                    cmd.Parameters.Add("@share_name", SqlDbType.VarChar).Value = current_shareName;
                    cmd.Parameters.Add("@share_value", SqlDbType.Float).Value = shareRates;
                    // uint is widened to long to match the BigInt parameter.
                    cmd.Parameters.Add("@share_qty", SqlDbType.BigInt).Value = (long)current_shareQuantity;
                    cmd.Parameters.Add("@transaction_type", SqlDbType.VarChar).Value = current_transactionType;
                    cmd.Parameters.Add("@share_tp", SqlDbType.Float).Value = convert_TP2double;
                    cmd.Parameters.Add("@share_sl", SqlDbType.Float).Value = convert_SL2double;
                    // SCOPE_IDENTITY returns the identity created by the last insert in the same
                    // scope on this connection, so it must run after cmd and before any other
                    // insert.
                    SqlCommand cmd1 = new SqlCommand("SELECT SCOPE_IDENTITY() AS CurrID", conn);

                    SqlCommand cmd2 = new SqlCommand("SELECT AccountAmount FROM [User] WHERE UserName = @current_user", conn);
                    SqlCommand cmd3 = new SqlCommand("UPDATE [User] SET AccountAmount = @afterBought_amt WHERE UserName = @current_user", conn);
                    cmd2.Parameters.Add("@current_user", SqlDbType.VarChar).Value = current_username;
                    cmd3.Parameters.Add("@current_user", SqlDbType.VarChar).Value = current_username;

                    // The balance is read and the connection closed before the transaction starts;
                    // the purchase uses this value.
                    conn.Open();
                    cmd2.ExecuteScalar();
                    SqlDataReader reader2 = cmd2.ExecuteReader();
                    double current_amount = 0.0;
                    while (reader2.Read())
                    {
                        double.TryParse(reader2["AccountAmount"].ToString(), out current_amount);
                    }
                    conn.Close();

                    // Cost is quantity times rate: 10 shares at 2.0 need at least 20 in cash, and
                    // exactly 20 is allowed.
                    if (current_amount >= (current_shareQuantity * shareRates))
                    {
                        conn.Open();
                        SqlTransaction trans = conn.BeginTransaction();     // all of the purchase, or none of it
                        // While a local transaction is pending, SqlClient refuses to run a command
                        // on the connection unless its Transaction property is set, so every
                        // command used from here on is enlisted.
                        cmd.Transaction = cmd1.Transaction = cmd3.Transaction = trans;
                        cmd.ExecuteNonQuery();

                        //step 2: save purchased stock into UserCurrentStock table
                        //get the transactionID from transaction table for UserCurrentStock table
                        current_transactionID = int.Parse(cmd1.ExecuteScalar().ToString());
                        // New cash is the balance read above minus the cost; for example 100 − 20
                        // = 80.
                        cmd3.Parameters.Add("@afterBought_amt", SqlDbType.Float).Value = (current_amount - ((current_shareQuantity * shareRates)));
                        cmd3.ExecuteNonQuery();

                        //insert into UserCurrentStock
                        SqlCommand cmd4 = new SqlCommand("INSERT INTO [UserCurrentStock](TransactionID, GameID, UserName, ShareName, ShareValue, ShareQuantity, ShareTP, ShareSL)values(@transaction_id, @gameid, @current_user, @share_name, @share_value, @share_qty, @share_tp, @share_sl)", conn);
                        // The holding row stores the id of its BUY transaction; the sell handler
                        // later reads it from the grid to update or delete this row and to link
                        // the SELL record.
                        cmd4.Parameters.Add("@transaction_id", SqlDbType.Int).Value = current_transactionID;
                        cmd4.Parameters.Add("@gameid", SqlDbType.Int).Value = current_gameid;
                        cmd4.Parameters.Add("@current_user", SqlDbType.VarChar).Value = current_username;
                        cmd4.Parameters.Add("@share_name", SqlDbType.VarChar).Value = current_shareName;
                        cmd4.Parameters.Add("@share_value", SqlDbType.Float).Value = shareRates;
                        cmd4.Parameters.Add("@share_qty", SqlDbType.BigInt).Value = (long)current_shareQuantity;
                        cmd4.Parameters.Add("@share_tp", SqlDbType.Float).Value = convert_TP2double;
                        cmd4.Parameters.Add("@share_sl", SqlDbType.Float).Value = convert_SL2double;
                        cmd4.Transaction = trans;
                        cmd4.ExecuteNonQuery();
                        // Commit is reached only after all three writes succeed. If one throws,
                        // the purchase is never committed and neither the Transaction row nor the
                        // cash change is kept.
                        trans.Commit();
                        bindgrid_Transaction();
                        conn.Close();
                        isLoadable = true;
                    }
                    else
                    {
                        ScriptManager.RegisterStartupScript(this, this.GetType(), "error", "alert('You do not have enough cash to buy so much!');", true);
                        conn.Close();
                    }

                    conn.Close();
                }
                else
                {
                    ScriptManager.RegisterStartupScript(this, this.GetType(), "error", "alert('You cannot have 0 quantity!');", true);
                }
            }
            else
            {
                ScriptManager.RegisterStartupScript(this, this.GetType(), "error", "alert('Please enter numeric values.');", true);
            }
            // Redirecting to the same URL turns the postback into a fresh GET, so Page_Load
            // recomputes cash and P/L, and a browser refresh does not repeat the purchase.
            if (isLoadable) Response.Redirect(Request.RawUrl);
        }
    }

    /// <summary>
    /// Buys more of a share already shown in the holdings grid, at the price in the row's third
    /// cell and under the name in its second cell. It follows the same read-check-write sequence as
    /// the dropdown buy, but T/P and S/L are always saved as -1.0.
    /// </summary>
    protected void GridView_UserExistingStock_RowCommand(Object sender, GridViewCommandEventArgs e)
    {
        if (!ClientScript.IsStartupScriptRegistered("graph"))
        {
            Page.ClientScript.RegisterStartupScript(this.GetType(), "graph", "drawGraph();", true);
        }

        string lblText = e.CommandName;
        // CommandArgument is expected to hold the row index; it is used to pick the row from
        // GridView_UserExistingStock.Rows.
        int row_index = int.Parse(e.CommandArgument.ToString());


        double current_sharePrice = System.Convert.ToDouble(GridView_UserExistingStock.Rows[row_index].Cells[2].Text);

        string current_transactionType = "BUY";
        int current_transactionID = 0;

        //flag to facilitate reloading of page if Buy is successful
        bool isLoadable = false;
        double convert_TP2double = -1.0;
        double convert_SL2double = -1.0;

        // Any other command name falls through with no database work and no redirect.
        if (lblText == "BuyStock")
        {
            uint current_shareQuantity;

            if (uint.TryParse(txt_QtyUserExisitingStock.Text, out current_shareQuantity))
            {
                if (current_shareQuantity != 0)
                {
                    string current_shareName = GridView_UserExistingStock.Rows[row_index].Cells[1].Text;
                    using SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings[current_connectionString].ConnectionString);

                    SqlCommand cmd = new SqlCommand("INSERT INTO [Transaction](UserName, GameID, ShareName, TransactionDate, ShareValue, ShareQuantity, TransactionType, ShareTP, ShareSL)values(@current_user, @gameid, @share_name, (SELECT CONVERT(VARCHAR, GameElapsedDate, 101) AS GameElapsedDate FRom Game WHERE GameID=@gameid), @share_value, @share_qty, @transaction_type, @share_tp, @share_sl)", conn);
                    cmd.Parameters.Add("@current_user", SqlDbType.VarChar).Value = current_username;
                    cmd.Parameters.Add("@gameid", SqlDbType.Int).Value = current_gameid;
                    cmd.Parameters.Add("@share_name", SqlDbType.VarChar).Value = current_shareName;
                    cmd.Parameters.Add("@share_value", SqlDbType.Float).Value = current_sharePrice;
                    cmd.Parameters.Add("@share_qty", SqlDbType.BigInt).Value = (long)current_shareQuantity;
                    cmd.Parameters.Add("@transaction_type", SqlDbType.VarChar).Value = current_transactionType;
                    cmd.Parameters.Add("@share_tp", SqlDbType.Float).Value = convert_TP2double;
                    cmd.Parameters.Add("@share_sl", SqlDbType.Float).Value = convert_SL2double;
                    SqlCommand cmd1 = new SqlCommand("SELECT SCOPE_IDENTITY() AS CurrID", conn);

                    SqlCommand cmd2 = new SqlCommand("SELECT AccountAmount FROM [User] WHERE UserName = @current_user", conn);
                    cmd2.Parameters.Add("@current_user", SqlDbType.VarChar).Value = current_username;

                    SqlCommand cmd3 = new SqlCommand("UPDATE [User] SET AccountAmount = @afterBought_amt WHERE UserName = @current_user", conn);
                    cmd3.Parameters.Add("@current_user", SqlDbType.VarChar).Value = current_username;
                    conn.Open();
                    cmd2.ExecuteScalar();
                    SqlDataReader reader2 = cmd2.ExecuteReader();
                    double current_amount = 0.0;
                    while (reader2.Read())
                    {
                        double.TryParse(reader2["AccountAmount"].ToString(), out current_amount);
                    }
                    conn.Close();

                    if (current_amount >= (current_shareQuantity * current_sharePrice))
                    {
                        conn.Open();
                        SqlTransaction trans = conn.BeginTransaction();     // all of the purchase, or none of it
                        cmd.Transaction = cmd1.Transaction = cmd3.Transaction = trans;
                        cmd.ExecuteNonQuery();

                        // Here the cash update runs before SCOPE_IDENTITY is read. The UPDATE
                        // creates no identity, so cmd1 still returns the id from the Transaction
                        // insert.
                        cmd3.Parameters.Add("@afterBought_amt", SqlDbType.Float).Value = (current_amount - (current_shareQuantity * current_sharePrice));
                        cmd3.ExecuteNonQuery();
                        //step 2: save purchased stock into UserCurrentStock table
                        //get the transactionID from transaction table for UserCurrentStock table
                        current_transactionID = int.Parse(cmd1.ExecuteScalar().ToString());

                        //insert into UserCurrentStock
                        SqlCommand cmd4 = new SqlCommand("INSERT INTO [UserCurrentStock](TransactionID, GameID, UserName, ShareName, ShareValue, ShareQuantity, ShareTP, ShareSL)values(@transaction_id, @gameid, @current_user, @share_name, @share_value, @share_qty, @share_tp, @share_sl)", conn);
                        cmd4.Parameters.Add("@transaction_id", SqlDbType.Int).Value = current_transactionID;
                        cmd4.Parameters.Add("@gameid", SqlDbType.Int).Value = current_gameid;
                        cmd4.Parameters.Add("@current_user", SqlDbType.VarChar).Value = current_username;
                        cmd4.Parameters.Add("@share_name", SqlDbType.VarChar).Value = current_shareName;
                        cmd4.Parameters.Add("@share_value", SqlDbType.Float).Value = current_sharePrice;
                        cmd4.Parameters.Add("@share_qty", SqlDbType.BigInt).Value = (long)current_shareQuantity;
                        cmd4.Parameters.Add("@share_tp", SqlDbType.Float).Value = convert_TP2double;
                        cmd4.Parameters.Add("@share_sl", SqlDbType.Float).Value = convert_SL2double;
                        cmd4.Transaction = trans;
                        cmd4.ExecuteNonQuery();
                        trans.Commit();
                        bindgrid_Transaction();
                        conn.Close();
                        isLoadable = true;
                    }
                    else
                    {
                        ScriptManager.RegisterStartupScript(this, this.GetType(), "error", "alert('You do not have enough cash to buy so much!');", true);
                        conn.Close();
                    }
                }
                else
                {
                    ScriptManager.RegisterStartupScript(this, this.GetType(), "error", "alert('You cannot have 0 quantity!');", true);
                }
            }
            else
            {
                ScriptManager.RegisterStartupScript(this, this.GetType(), "error", "alert('Please enter numeric values.');", true);
            }
        }
        // Redirects only after a committed purchase; on any error the alert script is shown on the
        // re-rendered page instead.
        if (isLoadable) Response.Redirect(Request.RawUrl);
    }

    /// <summary>
    /// Sells part or all of one holding row. The quantity comes from txtSellShareQuantity, and the
    /// row's id, symbol and held quantity come from grid cells 0, 3 and 7. The sale is credited at
    /// the current close price, not the purchase price.
    /// </summary>
    protected void GridView_SellStock_RowCommand(Object sender, GridViewCommandEventArgs e)
    {
        if (!ClientScript.IsStartupScriptRegistered("graph"))
        {
            Page.ClientScript.RegisterStartupScript(this.GetType(), "graph", "drawGraph();", true);
        }

        string lblText = e.CommandName;
        int row_index = Int32.Parse(e.CommandArgument.ToString());
        double Current_Rates = 0.0;

        if (lblText == "SellStock")
        {
            uint txt_qtySell;

            if (uint.TryParse(txtSellShareQuantity.Text, out txt_qtySell))
            {
                if (txt_qtySell != 0)
                {
                    string SE_transactionID = GridView_SellStock.Rows[row_index].Cells[0].Text;
                    string SE_stockSymbol = GridView_SellStock.Rows[row_index].Cells[3].Text;
                    double SE_sharePrice = System.Convert.ToDouble(GridView_SellStock.Rows[row_index].Cells[5].Text);
                    int SE_cellsQty = System.Int32.Parse(GridView_SellStock.Rows[row_index].Cells[7].Text);
                    double accumulated_amount = 0.0;
                    // Remaining quantity equals held minus sold. Holding 10 and selling 4 leaves
                    // 6; selling 12 gives −2 and is refused below. Convert.ToInt32 throws on a
                    // uint above int.MaxValue.
                    int current_qty = SE_cellsQty - System.Convert.ToInt32(txt_qtySell);

                    if (current_qty >= 0)
                    {
                        // The sale price comes from getRates, which returns 0 if there is no close
                        // price for today's simulated date.
                        Current_Rates = getRates(current_gameid, SE_stockSymbol);

                        using SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings[current_connectionString].ConnectionString);
                        // The SELL row has no T/P or S/L and points back to the holding's BUY
                        // transaction through RelatedTransactionID.
                        SqlCommand cmd = new SqlCommand("INSERT INTO [Transaction](UserName, GameID, ShareName, TransactionDate, ShareValue, ShareQuantity, TransactionType, RelatedTransactionID)values(@current_user, @gameid, @share_name, (SELECT CONVERT(VARCHAR, GameElapsedDate, 101) AS GameElapsedDate FRom Game WHERE GameID=@gameid), @share_value, @share_qty, 'SELL', @related_transactionID)", conn);
                        SqlCommand cmd2 = new SqlCommand("UPDATE [UserCurrentStock] SET ShareQuantity = @current_qty WHERE TransactionID = @SE_transactionID", conn);
                        SqlCommand cmd3 = new SqlCommand("SELECT AccountAmount FROM [User] WHERE UserName = @current_user", conn);
                        SqlCommand cmd4 = new SqlCommand("UPDATE [User] SET AccountAmount = @calculated_amt WHERE UserName = @current_user", conn);
                        SqlCommand cmd5 = new SqlCommand("DELETE FROM UserCurrentStock WHERE (TransactionID = @transactionID)", conn);

                        cmd.Parameters.Add("@current_user", SqlDbType.VarChar).Value = current_username;
                        cmd.Parameters.Add("@gameid", SqlDbType.Int).Value = current_gameid;
                        cmd.Parameters.Add("@share_name", SqlDbType.VarChar).Value = SE_stockSymbol;
                        cmd.Parameters.Add("@share_value", SqlDbType.Float).Value = Current_Rates;
                        cmd.Parameters.Add("@share_qty", SqlDbType.BigInt).Value = (long)txt_qtySell;
                        cmd.Parameters.Add("@related_transactionID", SqlDbType.Int).Value = SE_transactionID;
                        cmd2.Parameters.Add("@SE_transactionID", SqlDbType.Int).Value = SE_transactionID;
                        cmd2.Parameters.Add("@current_qty", SqlDbType.Int).Value = current_qty;
                        cmd3.Parameters.Add("@current_user", SqlDbType.VarChar).Value = current_username;
                        cmd4.Parameters.Add("@current_user", SqlDbType.VarChar).Value = current_username;
                        cmd5.Parameters.Add("@transactionID", SqlDbType.Int).Value = SE_transactionID;

                        conn.Open();
                        SqlTransaction trans = conn.BeginTransaction();     // all of the sale, or none of it
                        cmd.Transaction = cmd2.Transaction = cmd3.Transaction = cmd4.Transaction = cmd5.Transaction = trans;
                        cmd.ExecuteNonQuery();
                        cmd2.ExecuteNonQuery();

                        // Unlike the buy handlers, the balance is read inside the transaction,
                        // just before it is updated.
                        accumulated_amount = System.Convert.ToDouble(cmd3.ExecuteScalar());
                        // Proceeds equal rate times quantity sold. With cash 80, a rate of 2.5 and
                        // 4 shares sold, the new balance is 90.
                        double aftersold_amt = accumulated_amount + Current_Rates * txt_qtySell;
                        cmd4.Parameters.Add("@calculated_amt", SqlDbType.Float).Value = aftersold_amt;
                        cmd4.ExecuteNonQuery();

                        // A fully sold holding is first set to 0 and then deleted; a partial sale
                        // keeps the row with its reduced quantity.
                        if (current_qty == 0)
                        {
                            cmd5.ExecuteNonQuery();
                        }
                        trans.Commit();
                        bindgrid_Transaction();
                        conn.Close();
                        // Only a committed sale redirects.
                        Response.Redirect(Request.RawUrl);
                    }
                    else
                    {
                        // Reached when the requested quantity is more than the row holds.
                        ScriptManager.RegisterStartupScript(this, this.GetType(), "error", "alert('Unable to sell, Please contact administrator.');", true);
                    }
                }
                else
                {
                    ScriptManager.RegisterStartupScript(this, this.GetType(), "error", "alert('You cannot sell 0 quantity!');", true);
                }
            }
            else
            {
                ScriptManager.RegisterStartupScript(this, this.GetType(), "error", "alert('Please enter numeric values.');", true);
            }
        }
    }

    /// <summary>
    /// After a T/P or S/L row is edited, the grids are rebound so they show the new values, and the
    /// chart script is registered again.
    /// </summary>
    protected void GridView_EditTPSL_RowUpdated(Object sender, GridViewUpdatedEventArgs e)
    {
        if (!ClientScript.IsStartupScriptRegistered("graph"))
        {
            Page.ClientScript.RegisterStartupScript(this.GetType(), "graph", "drawGraph();", true);
        }
        bindgrid_Transaction();
    }

    /// <summary>
    /// Calls DataBind on the holdings and sell grids so they show rows written by the latest trade;
    /// it runs from Page_Load, after each trade and after a T/P or S/L edit.
    /// </summary>
    public void bindgrid_Transaction()
    {
        SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings[current_connectionString].ConnectionString);
        SqlCommand cmd = new SqlCommand("Select * from [Transaction]", conn);
        conn.Open();
        SqlDataAdapter da = new SqlDataAdapter(cmd);
        DataSet dt = new DataSet();
        da.Fill(dt);
        cmd.ExecuteScalar();
        GridView_UserExistingStock.DataBind();
        GridView_SellStock.DataBind();
        conn.Close();
    }

    /// <summary>
    /// Returns true for any text that parses as a double of 0 or more, such as "0" or "2.5", and
    /// false for "", "-1" or "abc". double.TryParse uses the current culture, so the decimal
    /// separator accepted depends on it.
    /// </summary>
    public bool validateValue(string Input)
    {
        double tmp;
        if (double.TryParse(Input, out tmp))
        {
            if (tmp >= 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Looks up the close price of one symbol on the game's current simulated date. ExecuteScalar
    /// gives the first column of the first row: null when no row matches, and DBNull when the value
    /// is NULL. DBNull turns into empty text that does not parse. In every one of these cases, as
    /// with unparsable text, the result is 0.
    /// </summary>
    public double getRates(int selected_GID, string selected_StockSymbol)
    {
        double current_share_value = 0;

        SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings[current_connectionString].ConnectionString);
        SqlCommand cmd = new SqlCommand("SELECT ShareSimulation.CloseValue FROM Game INNER JOIN ShareSimulation ON Game.GameID = ShareSimulation.GameID AND Game.GameElapsedDate = ShareSimulation.HistoryDate WHERE (ShareSimulation.ShareSymbol = @sharesymbol) AND (Game.GameID = @gameID)", conn);
        cmd.Parameters.Add("@sharesymbol", SqlDbType.VarChar).Value = selected_StockSymbol;
        cmd.Parameters.Add("@gameid", SqlDbType.Int).Value = selected_GID;
        conn.Open();
        bool doubleParsed = false;
        if (cmd.ExecuteScalar() != null)
            doubleParsed = double.TryParse(cmd.ExecuteScalar().ToString(), out current_share_value);
        if (!doubleParsed)
            current_share_value = 0;

        conn.Close();

        return current_share_value;
    }

    /// <summary>
    /// Runs when the available-share dropdown changes; the first entry does nothing. It starts
    /// Timer1, reloads the user's game id from GameUsers, and writes the selected share's current
    /// rate into lblRates, where btn_BuyAvailable_Click later reads the buying price.
    /// </summary>
    protected void DropDownList_AvailableStock_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (ShareCompanyDropdown.SelectedIndex != 0)
        {
            if (!ClientScript.IsStartupScriptRegistered("graph"))
            {
                Page.ClientScript.RegisterStartupScript(this.GetType(), "graph", "drawGraph();", true);
            }

            // The interval is in milliseconds, so the timer fires every 5 seconds once enabled.
            Timer1.Interval = 5000;
            Timer1.Enabled = true;

            // Get current GameID
            SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings[current_connectionString].ConnectionString);
            SqlCommand cmd = new SqlCommand("SELECT GameID FROM [GameUsers] WHERE UserName = @username", conn);
            cmd.Parameters.Add("@username", SqlDbType.VarChar).Value = current_username;
            conn.Open();
            cmd.ExecuteNonQuery();
            SqlDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // If the user has several GameUsers rows, the last one read wins; if there are
                // none, the id from the session stays.
                current_gameid = int.Parse(reader["GameID"].ToString());
            }
            conn.Close();

            string current_shareSymbol = ShareCompanyDropdown.SelectedValue;
            lblRates.Text = Convert.ToString(getRates(current_gameid, current_shareSymbol));
        }
    }
    /// <summary>
    /// Changing the graph type only needs the chart redrawn after the postback, so the handler just
    /// registers drawGraph().
    /// </summary>
    protected void GraphType_Radio_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (!ClientScript.IsStartupScriptRegistered("graph"))
        {
            Page.ClientScript.RegisterStartupScript(this.GetType(), "graph", "drawGraph();", true);
        }
    }
    /// <summary>
    /// Same as for the graph type: a new duration selection redraws the chart through the startup
    /// script.
    /// </summary>
    protected void Duration_Radio_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (!ClientScript.IsStartupScriptRegistered("graph"))
        {
            Page.ClientScript.RegisterStartupScript(this.GetType(), "graph", "drawGraph();", true);
        }
    }
    /// <summary>
    /// A new selected stock likewise only re-registers drawGraph() so the chart is drawn again
    /// after the postback.
    /// </summary>
    protected void DropDownList_SelectedStock_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (!ClientScript.IsStartupScriptRegistered("graph"))
        {
            Page.ClientScript.RegisterStartupScript(this.GetType(), "graph", "drawGraph();", true);
        }
    }
}
