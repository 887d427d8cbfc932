/*
 * Shows the market-value leaderboard for the current game. A visitor who is not signed in is sent
 * to the login page, and a session whose GameID is "-1" is sent to game selection. Otherwise the
 * GetMarketValue stored procedure runs for that game and its result is bound to the grid.
 */
using System;
using System.Configuration;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;

public partial class LeadershipBoard : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!HttpContext.Current.Request.IsAuthenticated)
        {
            Response.Redirect("~/login.aspx");
        }
        else
        {
            // GameID is read from the session as a string, so the check compares against the text
            // "-1", not a number.
            if ((String)Session["GameID"] == "-1")
                Response.Redirect("~/GameMode.aspx");
            else
            {
                GetMarketValue((String)Session["GameID"]);
            }
        }
    }

    public void GetMarketValue(String GameID)
    {
        String strConnString = ConfigurationManager.ConnectionStrings["stockmarketConnectionString"].ConnectionString;
        SqlCommand DatabaseCommand = new SqlCommand();
        using SqlConnection DatabaseConnection = new SqlConnection(strConnString);
        SqlDataAdapter DatabaseAdapter = new SqlDataAdapter();
        DataSet DatabaseDataset = new DataSet();

        DatabaseCommand = DatabaseConnection.CreateCommand();
        DatabaseCommand.CommandText = "GetMarketValue";
        DatabaseCommand.Parameters.AddWithValue("@GameID", GameID);
        DatabaseCommand.CommandType = CommandType.StoredProcedure;
        DatabaseAdapter.SelectCommand = DatabaseCommand;
        DatabaseConnection.Open();
        // Fill puts the procedure's first result set into a table named MarketValue. The grid
        // binds to the DataSet without a member name, so it shows that first table.
        DatabaseAdapter.Fill(DatabaseDataset, "MarketValue");
        DatabaseConnection.Close();
        GridViewLeadershipBoard.DataSource = DatabaseDataset;
        GridViewLeadershipBoard.DataBind();
    }
}
