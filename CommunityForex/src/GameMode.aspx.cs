/*
 * Lets a signed-in user join a game or leave the one they are in, keeping a count of free places
 * per game in Game.GameAllowedUser. Page_Load reads the user's GameUsers row on every request and
 * sets the dropdown and the button text from it. Button1_Click then uses that button text, "Join"
 * or "Leave", to decide what to do. Joining adds a GameUsers row and takes one place; leaving
 * removes the row, gives the place back, and deletes the user's Transaction and UserCurrentStock
 * rows for that game. The chosen game is also kept in Session["GameID"].
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Drawing;
using System.Data.SqlClient;

public class GameMode : System.Web.UI.Page
{
    protected Label Label1;
    protected Label Label2;
    protected Label Label3;
    protected DropDownList Gamelist;
    protected Button Button1;
    protected Label lblGameModeMessage;
    protected Panel Panel1;

    protected void Page_Load(object sender, EventArgs e)
    {
        if (!HttpContext.Current.Request.IsAuthenticated)
        {
            Response.Redirect("~/login.aspx");
        }
        else
        {

            // Hidden on each load; only a later branch or the click handler shows it.
            lblGameModeMessage.Visible = false;

            string conn = ConfigurationManager.ConnectionStrings["stockmarketConnectionString"].ConnectionString;
            SqlConnection myConnection = new SqlConnection(conn);
            string gamefield = "SELECT Game.GameID, Game.GameName + '  ('+ SimulationCategory.Category+')' AS Gametbl  FROM Game INNER JOIN SimulationCategory ON Game.CategoryID = SimulationCategory.CategoryID ORDER BY Game.GameID";
            SqlCommand mygamefieldCommand = new SqlCommand(gamefield, myConnection);
            string check1 = "Select UserName, GameID from [GameUsers] where UserName =@username";
            SqlCommand check1Command = new SqlCommand(check1, myConnection);
            check1Command.Parameters.Add("@username", SqlDbType.VarChar).Value = User.Identity.Name;
            DataSet myDataSet = new DataSet();
            SqlDataAdapter myDataAdapter = new SqlDataAdapter(check1Command);
            // Fill runs before the try block and opens and closes the connection on its own. An
            // exception from it therefore propagates instead of appearing in the label below. The
            // same query is run again as a reader inside the try.
            myDataAdapter.Fill(myDataSet);
            try
            {
                myConnection.Open();

                SqlDataReader myReader = check1Command.ExecuteReader();

                // A GameUsers row means the user is in a game. The list is then rebound on every
                // request, postbacks included, and set to that game, so a Leave click acts on the
                // game the user is actually in.
                if (myReader.HasRows == true)
                {
                    myReader.Close();
                    SqlDataReader SqlReader = mygamefieldCommand.ExecuteReader();
                    Gamelist.DataSource = SqlReader;
                    Gamelist.DataTextField = "Gametbl";
                    Gamelist.DataValueField = "GameID";
                    Gamelist.DataBind();
                    // Only the first GameUsers row of the user is used to pick the selected game.
                    Gamelist.SelectedValue = myDataSet.Tables[0].Rows[0]["GameID"].ToString();
                    Gamelist.Enabled = false;
                    Button1.Text = "Leave";
                    lblGameModeMessage.Visible = true;
                    lblGameModeMessage.Text = "You are currently in a game.";
                    lblGameModeMessage.ForeColor = Color.Green;

                }
                else
                {

                    myReader.Close();
                    SqlDataReader SqlReader = mygamefieldCommand.ExecuteReader();
                    // Users not in a game get the list bound only on the first load, so the item
                    // they pick survives the postback to the click handler.
                    if (this.IsPostBack == false)
                    {
                        Gamelist.DataSource = SqlReader;
                        Gamelist.DataTextField = "Gametbl";
                        Gamelist.DataValueField = "GameID";
                        Gamelist.DataBind();
                    }
                }
            }
            catch (Exception ex)
            {
                lblGameModeMessage.Visible = true;
                lblGameModeMessage.Text = "Error reading list of games. ";
                lblGameModeMessage.Text += ex.Message;
            }
            finally
            {
                myConnection.Close();
            }
        }
    }
    protected void Button1_Click(object sender, EventArgs e)
    {
        string conn = ConfigurationManager.ConnectionStrings["stockmarketConnectionString"].ConnectionString;
        SqlConnection myConnection = new SqlConnection(conn);
        string queryString = "Insert into [GameUsers] (UserName,GameID) values (@username , @gameid)";
        string delqueryString = "Delete From [GameUsers] Where UserName=@username";
        string delqueryString1 = "Delete From [Transaction] Where UserName=@username AND GameID =@gameid";
        string delqueryString2 = "Delete From [UserCurrentStock] Where UserName=@username AND GameID =@gameid";


        string gameAllowField = "SELECT  GameAllowedUser,GameID FROM [Game] where GameID=@gameid";
        SqlCommand gameAllowFieldCommand = new SqlCommand(gameAllowField, myConnection);
        // Selects the free-place count for the chosen game; ExecuteScalar returns the first
        // column, GameAllowedUser.
        gameAllowFieldCommand.Parameters.Add("@gameid", SqlDbType.VarChar).Value = Gamelist.SelectedItem.Value;

       
        try
        {
            myConnection.Open();

            string asl = gameAllowFieldCommand.ExecuteScalar().ToString();
            int Gamealloweduser = System.Convert.ToInt32(asl);

            // The button text, set by Page_Load or by a previous click, is the only thing that
            // chooses between join and leave.
            if (Button1.Text.Equals("Join"))
            {
                // Zero free places blocks the join. Example: with GameAllowedUser at 1 the join
                // succeeds and stores 0, so the next user who tries sees "This Game is full."
                if (Gamealloweduser == 0)
                {
                    lblGameModeMessage.Visible = true;
                    lblGameModeMessage.Text = " This Game is full.";
                }
                else
                {
                    String setString1 = "Update [Game] set Gamealloweduser = Gamealloweduser - 1 where GameID=@gameid";
                    SqlCommand queryCommand = new SqlCommand(queryString, myConnection);
                    queryCommand.Parameters.Add("@username", SqlDbType.VarChar).Value = User.Identity.Name;
                    queryCommand.Parameters.Add("@gameid", SqlDbType.VarChar).Value = Gamelist.SelectedItem.Value;
                    SqlCommand setCommand = new SqlCommand(setString1, myConnection);
                    setCommand.Parameters.Add("@gameid", SqlDbType.VarChar).Value = Gamelist.SelectedItem.Value;
                    // The membership insert runs before the decrement, each as its own statement.
                    queryCommand.ExecuteNonQuery();
                    setCommand.ExecuteNonQuery();

                    // Session["GameID"] holds the joined game's id as the list's value string.
                    Session["GameID"] = Gamelist.SelectedItem.Value;
                    Gamelist.Enabled = false;
                    Button1.Text = "Leave";
                    lblGameModeMessage.Visible = true;
                    lblGameModeMessage.Text = "You have sucessfully join the game.";
                    lblGameModeMessage.ForeColor = Color.Green;
                   
                }

            }
            else if (Button1.Text.Equals("Leave"))
            {
                String setString2 = "Update [Game] set Gamealloweduser = Gamealloweduser + 1 where GameID=@gameid";
                // One command object runs three deletes: it carries both @username and @gameid,
                // and only CommandText is swapped between runs. The first delete removes every
                // GameUsers row of the user regardless of game; the later two are limited to the
                // selected game.
                SqlCommand delCommand = new SqlCommand(delqueryString, myConnection);
                delCommand.Parameters.Add("@username", SqlDbType.VarChar).Value = User.Identity.Name;
                delCommand.Parameters.Add("@gameid", SqlDbType.VarChar).Value = Gamelist.SelectedItem.Value;
                SqlCommand setCommand = new SqlCommand(setString2, myConnection);
                setCommand.Parameters.Add("@gameid", SqlDbType.VarChar).Value = Gamelist.SelectedItem.Value;
                
                delCommand.ExecuteNonQuery();
                setCommand.ExecuteNonQuery();
                // UserCurrentStock rows are deleted before Transaction rows for this user and
                // game.
                delCommand.CommandText = delqueryString2;
                delCommand.ExecuteNonQuery();
                delCommand.CommandText = delqueryString1;
                delCommand.ExecuteNonQuery();
                

                // "-1" is stored once the user is in no game.
                Session["GameID"] = "-1";
                Gamelist.Enabled = true;
                Button1.Text = "Join";
                lblGameModeMessage.Visible = true;
                lblGameModeMessage.Text = "You have sucessfully leave the game.";
                lblGameModeMessage.ForeColor = Color.Green;
               
            }
        }

        catch (Exception ex)
        {
            // Any failure is shown in the label with the exception message; statements that
            // already ran stay applied.
            lblGameModeMessage.Visible = true;
            lblGameModeMessage.Text = "Error join/leave game. ";
            lblGameModeMessage.Text += ex.Message;
        }
        finally
        {
            myConnection.Close();
        }
    }
}
