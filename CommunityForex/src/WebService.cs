/*
 * Exposes script-callable web methods that read a stock-market game's data from SQL Server and
 * return it as lists of Stock or Transaction objects, a Game date range, or a date string. A
 * public method first puts a new SqlConnection in the shared mySqlConnection field. It then calls
 * a private loader that builds a command, fills a DataSet between OpenConnection and
 * CloseConnection, and returns it, and the method maps the named table's rows onto objects. Apart
 * from LoadGraphData and CheckStock, which set the connection themselves, the loaders read it from
 * that field, so it must be assigned before they are called. LoadStockData and CheckStock run
 * inline parameterized SQL, and the other loaders call stored procedures.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using System.Web.Script.Serialization;
using System.Web.Services;
using System.Collections.Generic;
using System.Web.Script.Services;
using System.Data.OleDb;

[WebService(Namespace = "http://tempuri.org/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
[System.Web.Script.Services.ScriptService]
public class WebService : System.Web.Services.WebService {
    /// <summary>
    /// These instance fields are reused by every call. Each loader overwrites the command, adapter
    /// and DataSet, so what a loader returns is whatever myDataSet holds when it finishes.
    /// </summary>
    SqlConnection mySqlConnection;
    SqlCommand mySqlCommand;
    SqlDataAdapter mySqlDataAdapter;
    DataSet myDataSet;

    public WebService () {
    }

    /// <summary>
    /// For a numeric game ID, returns one Stock per GetUserRelatedStockValue row, with the close
    /// value carried in Open and Movement copied as text. A non-numeric ID yields an empty list
    /// without touching the database.
    /// </summary>
    [WebMethod]
    public List<Stock> displayStockOnDefault(string GameID, string UserName) {

        List<Stock> items = new List<Stock>();
        int gameid;

        if (int.TryParse(GameID, out gameid)) {
            mySqlConnection = new SqlConnection(GetConnectionString());

            DataSet dataSet = null;
            dataSet = LoadData(GameID, UserName);
            foreach (DataRow dr in dataSet.Tables["data"].Rows) {
                Stock item = new Stock();
                item.Name = dr["ShareSymbol"].ToString();
                item.Open = Convert.ToDouble(dr["CloseValue"].ToString());
                item.Movement = dr["Movement"].ToString();
                items.Add(item);
            }            
        }

        return items;
    }

    /// <summary>
    /// Load Data From Market
    /// </summary>
    /// <returns></returns>
    private DataSet LoadData(string gameID, string userName) {
        // The only caller parses the same ID first, so the query branch is taken. If it were
        // skipped, myDataSet would be returned as left by an earlier call on this instance, or
        // null.
        int gameid;

        if (int.TryParse(gameID, out gameid)) {
            // The finally block closes the connection whether Fill succeeds or throws, and the
            // catch blocks pass every exception on to the web method's caller.
            try {
                mySqlCommand = mySqlConnection.CreateCommand();
                mySqlCommand.CommandText = "GetUserRelatedStockValue";
                mySqlCommand.CommandType = CommandType.StoredProcedure;
                mySqlCommand.Parameters.AddWithValue("@GameID", gameID);
                mySqlCommand.Parameters.AddWithValue("@UserName", userName);
                mySqlDataAdapter = new SqlDataAdapter();
                mySqlDataAdapter.SelectCommand = mySqlCommand;

                myDataSet = new DataSet();
                OpenConnection();
                mySqlDataAdapter.Fill(myDataSet, "data");
            } catch (SqlException se) {
                throw se;
            } catch (Exception e) {
                throw e;
            } finally {
                CloseConnection();
            }
        }
        return myDataSet;
    }

    /// <summary>
    /// Maps each GetSharePlotGraph row for one share and game onto a Stock with its date and open,
    /// high, low and close values. The date strings go to the procedure as sent, without parsing
    /// here.
    /// </summary>
    [WebMethod]
    public List<Stock> DisplayStockHistory(string shareSymbol, string gameID, string startDate, string endDate) {

        List<Stock> items = new List<Stock>();
        int gameid;

        if (int.TryParse(gameID, out gameid)) {
            mySqlConnection = new SqlConnection(GetConnectionString());

            DataSet dataSet = null;
            dataSet = LoadData(shareSymbol, gameID, startDate, endDate);
            foreach (DataRow dr in dataSet.Tables["sharegraph"].Rows) {
                Stock item = new Stock();
                item.Date = dr["HistoryDate"].ToString();
                item.Open = Convert.ToDouble(dr["OpenValue"].ToString());
                item.High = Convert.ToDouble(dr["HighValue"].ToString());
                item.Low = Convert.ToDouble(dr["LowValue"].ToString());
                item.Close = Convert.ToDouble(dr["CloseValue"].ToString());
                items.Add(item);
            }
        }
        return items;
    }

    /// <summary>
    /// Lists the shares the user currently holds, each with its close value on its game's elapsed
    /// date carried in Open. No game ID is taken, so holdings from all of that user's games are
    /// returned together.
    /// </summary>
    [WebMethod]
    public List<Stock> DisplayOwnStock(string UserName) {
        List<Stock> items = new List<Stock>();        

        mySqlConnection = new SqlConnection(GetConnectionString());
        DataSet dataSet = null;
        dataSet = LoadStockData(UserName);
        foreach (DataRow dr in dataSet.Tables["data"].Rows) {
            Stock item = new Stock();
            item.Name = dr["ShareName"].ToString();
            item.Open = Convert.ToDouble(dr["CloseValue"].ToString());
            items.Add(item);
        }       
        return items;
    }

    private DataSet LoadStockData(string UserName) {
        try {
            mySqlCommand = mySqlConnection.CreateCommand();

            // The joins match each holding to the ShareSimulation row of the same game and share
            // whose HistoryDate equals that game's GameElapsedDate, which gives the current
            // simulated close. DISTINCT then merges rows that repeat the same user, share and
            // close value, so two holdings of one share at one price come back as one row.
            mySqlCommand.CommandText = "SELECT DISTINCT UserCurrentStock.UserName, UserCurrentStock.ShareName, ShareSimulation.CloseValue FROM UserCurrentStock INNER JOIN Game ON UserCurrentStock.GameID = Game.GameID INNER JOIN ShareSimulation ON UserCurrentStock.GameID = ShareSimulation.GameID AND Game.GameElapsedDate = ShareSimulation.HistoryDate AND UserCurrentStock.ShareName = ShareSimulation.ShareSymbol WHERE (UserCurrentStock.UserName = @UserName)";

            mySqlCommand.CommandType = CommandType.Text;
            mySqlCommand.Parameters.AddWithValue("@UserName", UserName);
            mySqlDataAdapter = new SqlDataAdapter();
            mySqlDataAdapter.SelectCommand = mySqlCommand;

            myDataSet = new DataSet();
            OpenConnection();

            mySqlDataAdapter.Fill(myDataSet, "data");

        } catch (SqlException se) {
            throw se;
        } catch (Exception e) {
            throw e;
        } finally {
            CloseConnection();
        }

        return myDataSet;
    }

    /// <summary>
    /// Splits shareSymbol on commas and runs GetSharePlotGraph once per piece, returning one inner
    /// list per piece in input order. For "AAA,BBB" the result holds two lists, the first for AAA.
    /// Pieces are not trimmed, so "AAA, BBB" sends " BBB" with its leading space. Only HistoryDate
    /// and CloseValue are read, with the close stored in Open.
    /// </summary>
    [WebMethod]
    public List<List<Stock>> DisplayCompareStockHistory(string shareSymbol, string gameID, string startDate, string endDate) {
        List<List<Stock>> Items = new List<List<Stock>>();
        int gameid;

        if (int.TryParse(gameID, out gameid)) {
            char[] delimiterChars = { ',' };

            string[] words = shareSymbol.Split(delimiterChars);

            mySqlConnection = new SqlConnection(GetConnectionString());

            DataSet dataSet = null;

            // The one connection object serves every symbol. Each LoadData call opens and closes
            // it and replaces myDataSet before its rows are copied into that symbol's list.
            for (int i = 0; i < words.Length; i++) {
                dataSet = LoadData(words[i].ToString(), gameID, startDate, endDate);
                List<Stock> items = new List<Stock>();
                foreach (DataRow dr in dataSet.Tables["sharegraph"].Rows) {
                    Stock item = new Stock();
                    item.Date = dr["HistoryDate"].ToString();
                    item.Open = Convert.ToDouble(dr["CloseValue"].ToString());
                    items.Add(item);
                }
                Items.Add(items);
            }
        }
        return Items;
    }

    /// <summary>
    /// Copies GameStart and GameEnd as text into a Game. If several rows come back, the last one
    /// wins. With no rows or a non-numeric ID, the Game is returned without these two properties
    /// assigned.
    /// </summary>
    [WebMethod]
    public Game GetGameDateRange(string gameID) {
        Game theGame = new Game();
        int gameid;

        if (int.TryParse(gameID, out gameid)) {
            mySqlConnection = new SqlConnection(GetConnectionString());

            DataSet dataSet = null;

            dataSet = LoadData(gameID);
            foreach (DataRow dr in dataSet.Tables["dates"].Rows) {
                theGame.StartDate = dr["GameStart"].ToString();
                theGame.EndDate = dr["GameEnd"].ToString();
            }
        }
        return theGame;
    }

    /// <summary>
    /// Loads the Data
    /// </summary>
    /// <returns></returns>
    private DataSet LoadData(string shareSymbol, string gameID, string startDate, string endDate) {
        int gameid;

        if (int.TryParse(gameID, out gameid)) {
            try {
                mySqlCommand = mySqlConnection.CreateCommand();
                mySqlCommand.CommandText = "GetSharePlotGraph";
                mySqlCommand.CommandType = CommandType.StoredProcedure;
                mySqlCommand.Parameters.AddWithValue("@ShareSymbol", shareSymbol);
                mySqlCommand.Parameters.AddWithValue("@GameID", gameID);
                mySqlCommand.Parameters.AddWithValue("@StartDate", startDate);
                mySqlCommand.Parameters.AddWithValue("@EndDate", endDate);
                mySqlDataAdapter = new SqlDataAdapter();
                mySqlDataAdapter.SelectCommand = mySqlCommand;

                myDataSet = new DataSet();
                OpenConnection();

                // The "sharegraph" table name must match what DisplayStockHistory and
                // DisplayCompareStockHistory read back.
                mySqlDataAdapter.Fill(myDataSet, "sharegraph");

            } catch (SqlException se) {
                throw se;
            } catch (Exception e) {
                throw e;
            } finally {
                CloseConnection();
            }
        }
        return myDataSet;
    }

    /// <summary>
    /// Loads the Data
    /// </summary>
    /// <returns></returns>
    private DataSet LoadData(string gameID) {
        // Unlike the other LoadData overloads, this one does not parse gameID, because
        // GetGameDateRange checks it before calling.
        try {
            mySqlCommand = mySqlConnection.CreateCommand();
            mySqlCommand.CommandText = "GetGameDateRange";
            mySqlCommand.CommandType = CommandType.StoredProcedure;
            mySqlCommand.Parameters.AddWithValue("@GameID", gameID);
            mySqlDataAdapter = new SqlDataAdapter();
            mySqlDataAdapter.SelectCommand = mySqlCommand;

            myDataSet = new DataSet();
            OpenConnection();

            mySqlDataAdapter.Fill(myDataSet, "dates");

        } catch (SqlException se) {
            throw se;
        } catch (Exception e) {
            throw e;
        } finally {
            CloseConnection();
        }
        return myDataSet;
    }


    /// <summary>
    /// Closes The Connection
    /// </summary>
    private void CloseConnection() {
        try {
            // Closing only when the state is Open lets every finally block call this, even when
            // OpenConnection threw before the connection opened.
            if (mySqlConnection.State == ConnectionState.Open) mySqlConnection.Close();
        } catch (SqlException se) {
            throw se;
        } catch (Exception e) {
            throw e;
        }
    }

    /// <summary>
    /// Opens The Connection
    /// </summary>
    private void OpenConnection() {
        try {
            // The state check skips Open on a connection that is already open, where
            // SqlConnection.Open would throw InvalidOperationException.
            if (mySqlConnection.State != ConnectionState.Open) mySqlConnection.Open();
        } catch (SqlException se) {
            throw se;
        } catch (Exception e) {
            throw e;
        }
    }

    /// <summary>
    /// Get the default Connection String from the Web.config file
    /// </summary>
    /// <returns></returns>
    private string GetConnectionString() {
        // If the stockmarketConnectionString entry is missing, the indexer returns null and
        // reading ConnectionString throws NullReferenceException.
        return ConfigurationManager.ConnectionStrings["stockmarketConnectionString"].ConnectionString;
    }

    /// <summary>
    /// Maps each GetTransaction row for one share, game and user to a Transaction. Buy fields are
    /// always parsed, and sell fields are parsed only when a sell date is present. A non-numeric
    /// game ID yields an empty list.
    /// </summary>
    [WebMethod]
    public List<Transaction> DisplayTransaction(string ShareName, string GameID, string UserName) {
        List<Transaction> items = new List<Transaction>();
        int gameid;

        if (int.TryParse(GameID, out gameid)) {
            mySqlConnection = new SqlConnection(GetConnectionString());

            DataSet dataSet = null;
            dataSet = LoadTransactionData(ShareName, GameID, UserName);
            foreach (DataRow dr in dataSet.Tables["transaction"].Rows) {
                Transaction item = new Transaction();
                item.TransactionID = Convert.ToInt32(dr["TransactionID"].ToString());
                item.BuyDate = dr["buydate"].ToString();
                item.BuyQuantity = Convert.ToInt32(dr["buyQuantity"].ToString());
                item.BuyValue = Convert.ToDouble(dr["buyValue"].ToString());
                item.BuyTotal = Convert.ToDouble(dr["buyTotal"].ToString());
                item.SellDate = dr["selldate"].ToString();
                // A null selldate becomes an empty string through ToString, which marks a purchase
                // not yet sold. Its sell fields are then set to zero rather than parsed, because
                // converting the empty text of null sell columns would throw FormatException. Both
                // branches add the item.
                if (item.SellDate != "") {
                    item.SellQuantity = Convert.ToInt32(dr["sellQuantity"].ToString());
                    item.SellValue = Convert.ToDouble(dr["sellValue"].ToString());
                    item.SellTotal = Convert.ToDouble(dr["sellTotal"].ToString());
                    items.Add(item);
                } else {
                    item.SellQuantity = 0;
                    item.SellValue = 0;
                    item.SellTotal = 0;
                    items.Add(item);
                }
            }
        }
        return items;
    }

    /// <summary>
    /// Loads the Data
    /// </summary>
    /// <returns></returns>
    private DataSet LoadTransactionData(string ShareName, string GameID, string UserName) {
        try {
            mySqlCommand = mySqlConnection.CreateCommand();
            mySqlCommand.CommandText = "GetTransaction";
            mySqlCommand.CommandType = CommandType.StoredProcedure;
            mySqlCommand.Parameters.AddWithValue("@ShareName", ShareName);
            mySqlCommand.Parameters.AddWithValue("@GameID", GameID);
            mySqlCommand.Parameters.AddWithValue("@UserName", UserName);
            mySqlDataAdapter = new SqlDataAdapter();
            mySqlDataAdapter.SelectCommand = mySqlCommand;

            myDataSet = new DataSet();
            OpenConnection();

            mySqlDataAdapter.Fill(myDataSet, "transaction");

        } catch (SqlException se) {
            throw se;
        } catch (Exception e) {
            throw e;
        } finally {
            CloseConnection();
        }
        return myDataSet;
    }

    /// <summary>
    /// Returns one Stock per GetCurrentMarketValue row for the user, with the share name and its
    /// market value carried in Open. There is no game ID check, so the connection is always
    /// created.
    /// </summary>
    [WebMethod]
    public List<Stock> DisplayCurrentMarketValue(string UserName) {
        mySqlConnection = new SqlConnection(GetConnectionString());

        DataSet dataSet = null;
        List<Stock> items = new List<Stock>();
        dataSet = LoadPieChartData(UserName);
        foreach (DataRow dr in dataSet.Tables["marketvalue"].Rows) {
            Stock item = new Stock();
            item.Name = dr["ShareName"].ToString();
            item.Open = Convert.ToDouble(dr["marketvalue"].ToString());
            items.Add(item);
        }

        return items;
    }

    private DataSet LoadPieChartData(string userID) {
        try {
            mySqlCommand = mySqlConnection.CreateCommand();
            mySqlCommand.CommandText = "GetCurrentMarketValue";
            mySqlCommand.CommandType = CommandType.StoredProcedure;
            mySqlCommand.Parameters.AddWithValue("@UserName", userID);
            mySqlDataAdapter = new SqlDataAdapter();
            mySqlDataAdapter.SelectCommand = mySqlCommand;

            myDataSet = new DataSet();
            OpenConnection();

            mySqlDataAdapter.Fill(myDataSet, "marketvalue");
        } catch (SqlException se) {
            throw se;
        } catch (Exception e) {
            throw e;
        } finally {
            CloseConnection();
        }
        return myDataSet;
    }

    /// <summary>
    /// Returns null when the client sends the literal text "undefined" for graph or duration.
    /// Otherwise each row of the weekly, monthly or yearly result becomes a Stock with its date and
    /// all four prices.
    /// </summary>
    [WebMethod]
    public List<Stock> DisplayStock(string shareSymbol, string gameID, string graph, string duration) {
        if (!graph.Equals("undefined") && !duration.Equals("undefined")) {
            DataTable dataTable = null;

            if (duration.Equals("Weekly")) {
                dataTable = (DataTable)HttpContext.Current.Cache.Get("Weekly");
            } else if (duration.Equals("Monthly")) {
                dataTable = (DataTable)HttpContext.Current.Cache.Get("Monthly");
            } else if (duration.Equals("Yearly")) {
                dataTable = (DataTable)HttpContext.Current.Cache.Get("Yearly");
            }

            List<Stock> items = new List<Stock>();
            dataTable = LoadGraphData(shareSymbol, gameID, graph, duration);
            foreach (DataRow dr in dataTable.Rows) {
                Stock item = new Stock();
                item.Date = dr["HistoryDate"].ToString();
                item.Open = Convert.ToDouble(dr["OpenValue"].ToString());
                item.High = Convert.ToDouble(dr["HighValue"].ToString());
                item.Low = Convert.ToDouble(dr["LowValue"].ToString());
                item.Close = Convert.ToDouble(dr["CloseValue"].ToString());
                items.Add(item);
            }
            return items;
        } else {
            return null;
        }
    }

    /// <summary>
    /// Picks the stored procedure by the exact duration text "Weekly", "Monthly" or "Yearly" and
    /// returns only the filled "marketvalue" table. It assigns its own connection, so callers need
    /// not set mySqlConnection first.
    /// </summary>
    private DataTable LoadGraphData(string shareSymbol, string gameID, string graph, string duration) {
        mySqlConnection = new SqlConnection(GetConnectionString());
        mySqlCommand = mySqlConnection.CreateCommand();

        if (duration.Equals("Weekly")) {
            mySqlCommand.CommandText = "GetSharePlotGraphWeekly";
        } else if (duration.Equals("Monthly")) {
            mySqlCommand.CommandText = "GetSharePlotGraphMonthly";
        } else if (duration.Equals("Yearly")) {
            mySqlCommand.CommandText = "GetSharePlotGraphYearly";
        }

        mySqlCommand.CommandType = CommandType.StoredProcedure;
        mySqlCommand.Parameters.AddWithValue("@ShareSymbol", shareSymbol);
        mySqlCommand.Parameters.AddWithValue("@GameId", gameID);
        mySqlDataAdapter = new SqlDataAdapter();
        mySqlDataAdapter.SelectCommand = mySqlCommand;
        myDataSet = new DataSet();
        // Open runs before the try, so a failed Open does not reach the finally. Once the
        // connection is open, it is closed after Fill whether Fill succeeds or throws.
        OpenConnection();
        try {
            mySqlDataAdapter.Fill(myDataSet, "marketvalue");
        } finally {
            CloseConnection();
        }

        return myDataSet.Tables["marketvalue"];
    }

    /// <summary>
    /// Returns the game's GameElapsedDate as text in the server's current culture's short date
    /// pattern. If no game matches, ExecuteScalar returns null and the cast to DateTime throws,
    /// while the finally still closes the connection.
    /// </summary>
    [WebMethod]
    public string CheckStock(string gameID) {
        mySqlConnection = new SqlConnection(GetConnectionString());
        mySqlCommand = mySqlConnection.CreateCommand();
        mySqlCommand.CommandText = @"
            SELECT
            GameElapsedDate
            from
            Game
            where
            GameID=@GameID";


        mySqlCommand.CommandType = CommandType.Text;
        mySqlCommand.Parameters.AddWithValue("@GameId", gameID);
        OpenConnection();
        try {
            DateTime date = (DateTime)mySqlCommand.ExecuteScalar();
            string dt = date.ToShortDateString();
            return dt;
        } finally {
            CloseConnection();
        }
    }

}
