/*
 * Authenticates users against the [User] table and enforces lockout and password expiry. The Login
 * control raises Login1_Authenticate, which defers to Checkuseraccount. A true result leads to
 * Login1_LoggedIn, which loads the user's GameID into session and redirects. A false result leads
 * to Login1_LoginError, which counts the failure and locks the account once the count passes the
 * MaxPasswordTry setting. A successful password check resets LoginErrors to 0 and stamps
 * LastLoginDate.
 */
using System;
using System.Data;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using System.Data.SqlClient;
using SSTCryptography;

public partial class Login2 : System.Web.UI.Page
{
    /// <summary>
    /// Page_Load runs before the Login control's events in the same postback, so this reset happens
    /// first and the later handlers store fresh values.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        //Set default Game ID
        Session["GameID"] = "-1";
        //Reset the session user name
        Session["UserName"] = null;

        // Hidden on every request; the error paths below show it again only for locked accounts or
        // unknown usernames.
        PasswordRecoverHyperLink1.Visible = false;  // Disable the password reset when the user log in again after locked out

    }
    /// <summary>
    /// The Login control reads e.Authenticated to decide whether to raise LoggedIn or LoginError
    /// next.
    /// </summary>
    protected void Login1_Authenticate(object sender, AuthenticateEventArgs e)
    {
            
            if (Checkuseraccount(Login1.UserName, Login1.Password))
            {
                e.Authenticated = true;
            }
            else
            {
                e.Authenticated = false;
                
            }
    }

    protected void Login1_LoggedIn(object sender, EventArgs e)
    {
        Session["UserName"] = Login1.UserName;

        //Get User's game settings
        string connectionString = ConfigurationManager.ConnectionStrings["stockmarketConnectionString"].ConnectionString;
        using SqlConnection myConn = new SqlConnection(connectionString);
        // Only the first matching row is used; with no row GameID stays "-1", which CompareStock
        // answers by redirecting to GameMode.aspx.
        string strCheckSelect = "SELECT GameID FROM GameUsers WHERE UserName=@UserName";
        SqlCommand myCmd = new SqlCommand(strCheckSelect, myConn);

        myCmd.Parameters.AddWithValue("@UserName", Login1.UserName);

        //Check if the username exists, then set appropriate settings
        myConn.Open();
        SqlDataReader rsdr = myCmd.ExecuteReader();
        string GameID = "-1";

        // GetInt32 requires an int GameID column and throws on a NULL value.
        if (rsdr.Read() != false)
            GameID = rsdr.GetInt32(0).ToString();

        Session["GameID"] = GameID;
        myConn.Close();

        // The name "admin" goes to the global settings page; every other user goes to the default
        // page.
        if (Login1.UserName == "admin")
        {
            Session["Userfield"] = Login1.UserName;
            Response.Redirect("GlobalSetting.aspx");
        }
        else
        {
            Session["Userfield"] = Login1.UserName;
            Response.Redirect("Default.aspx");
        }
    }

    /// <summary>
    /// Runs whenever Checkuseraccount returns false, including its expired-password path, which
    /// leaves the result false.
    /// </summary>
    protected void Login1_LoginError(object sender, EventArgs e)
    {

        //Check the MaxPasswordTry from Database
        string connectionString = ConfigurationManager.ConnectionStrings["stockmarketConnectionString"].ConnectionString;
        using SqlConnection myConn = new SqlConnection(connectionString);
        string strCheckSelect = "Select MaxPasswordTry from GlobalSetting";
        SqlCommand myCmd = new SqlCommand(strCheckSelect, myConn);

        myConn.Open();
        // ExecuteScalar returns null when GlobalSetting has no row, and ToString would then throw,
        // so a settings row must exist.
        string GlobalSettingSelect = myCmd.ExecuteScalar().ToString();
        int number = Convert.ToInt32(GlobalSettingSelect);

        //Track the number of times that has the user tried to login, in the user's row
        SqlCommand myCmdErrors = new SqlCommand("Update [User] set LoginErrors=LoginErrors+1 where UserName=@UserName", myConn);
        myCmdErrors.Parameters.AddWithValue("@UserName", Login1.UserName);
        // The counter is incremented first and then read back, so numberOfErrors already includes
        // this failure.
        myCmdErrors.ExecuteNonQuery();
        myCmdErrors.CommandText = "Select LoginErrors from [User] where UserName=@UserName";
        // For an unknown username no row is updated, ExecuteScalar returns null and
        // Convert.ToInt32 turns that into 0.
        int numberOfErrors = Convert.ToInt32(myCmdErrors.ExecuteScalar());



        string strCheckSelectlock = "SELECT UserName, IsAccountLocked FROM [User] where UserName = @UserName and IsAccountLocked=@IsAccountLocked ";
        SqlCommand mycmdlock = new SqlCommand(strCheckSelectlock, myConn);




        SqlParameter SqlParameterUserName = new SqlParameter("@UserName", SqlDbType.VarChar);

        SqlParameter mySqlParameterAccountLocked = new SqlParameter("@IsAccountLocked", SqlDbType.Bit);
        SqlParameterUserName.Value = Login1.UserName;
        mySqlParameterAccountLocked.Value = true;
        mycmdlock.Parameters.Add(SqlParameterUserName);
        mycmdlock.Parameters.Add(mySqlParameterAccountLocked);
        SqlDataReader mydrlock = mycmdlock.ExecuteReader();

        // An account that is already locked gets the recovery link and skips the counter
        // comparison.
        if (mydrlock.HasRows)
        {
            Login1.FailureText = "Account is locked , Please click the link below to recover your account";
            PasswordRecoverHyperLink1.Visible = true;
        }
        else
        {
            // Example with MaxPasswordTry 3: the third failure shows this warning, the fourth
            // falls to the branch below and locks the account, and later failures hit the HasRows
            // branch above.
            if (numberOfErrors == number)
            {
                Login1.FailureText = "This is your last try before your account is locked out";
            }
            else if (numberOfErrors > number)
            {
                string strAccountlocked = "Update [User] set IsAccountLocked=@IsAccountLocked where UserName=@UserName";

                SqlCommand mycmdlockaccount = new SqlCommand(strAccountlocked, myConn);
                mycmdlockaccount.Parameters.AddWithValue("@IsAccountLocked", true);
                mycmdlockaccount.Parameters.AddWithValue("@UserName", Login1.UserName);
                // The lock reader still holds the connection, so it must be closed before the
                // update can execute.
                mydrlock.Close();
                mycmdlockaccount.ExecuteNonQuery();
                // The connection is closed here and again after the if; closing an already closed
                // connection is allowed.
                myConn.Close();

                Login1.FailureText = "Your account is locked, Please click the link below to recover your account";
                PasswordRecoverHyperLink1.Visible = true;
            }
        }

        myConn.Close();

    }
    
    
    //Function to Check username, password and lastlogindate (Expiry)
    private Boolean Checkuseraccount(String username, String Password)
    {
        // Stays false on every path except a correct, non-expired password, which returns true
        // directly.
        Boolean value = false;
        string connectionString = ConfigurationManager.ConnectionStrings["stockmarketConnectionString"].ConnectionString;
        SqlConnection myConn = new SqlConnection(connectionString);
        string strCheckSelect = "SELECT UserName FROM [User] where UserName = @UserName ";
        string strCheckSelectlock = "SELECT UserName, IsAccountLocked FROM [User] where UserName = @UserName and IsAccountLocked=@IsAccountLocked ";
        string strCheckSelectPass = "SELECT Hash FROM [User] where UserName = @UserName ";


        // Three commands share one connection and run in sequence; each gets its own SqlParameter
        // objects because a parameter can belong to only one command's collection.
        SqlCommand mycmd = new SqlCommand(strCheckSelect, myConn);
        SqlCommand mycmdlock = new SqlCommand(strCheckSelectlock, myConn);
        SqlCommand mycmdPass = new SqlCommand(strCheckSelectPass, myConn);



        SqlParameter SqlParameterUsername = new SqlParameter("@UserName", SqlDbType.VarChar);
        SqlParameter SqlParameterUserNamelock = new SqlParameter("@UserName", SqlDbType.VarChar);
        SqlParameter SqlParameterAccountLocked = new SqlParameter("@IsAccountLocked", SqlDbType.Bit);
        SqlParameter SqlParameterUserNamePass = new SqlParameter("@UserName", SqlDbType.VarChar);


        SqlParameterUsername.Value = username;
        SqlParameterUserNamelock.Value = username;
        SqlParameterAccountLocked.Value = true;
        SqlParameterUserNamePass.Value = username;


        mycmd.Parameters.Add(SqlParameterUsername);
        mycmdlock.Parameters.Add(SqlParameterUserNamelock);
        mycmdlock.Parameters.Add(SqlParameterAccountLocked);
        mycmdPass.Parameters.Add(SqlParameterUserNamePass);

        try
        {
            myConn.Open();

            SqlDataReader mydr = mycmd.ExecuteReader();

            // HasRows tells whether the username exists at all.
            if (mydr.HasRows)
            {
                mydr.Close();
                mydr = mycmdlock.ExecuteReader();
                // Only an account whose IsAccountLocked is not set continues to the password
                // check.
                if (!mydr.HasRows)
                {
                    mydr.Close();
                    //This is how to read your password's hash from database
                    String PasswordFromDatabase = mycmdPass.ExecuteScalar().ToString();

                    //This is how to check the password
                    if (PasswordFromDatabase == SSTCryptographer.Hash(Password, username))
                    {
                        // The stored hash compared above is computed by SSTCryptographer.Hash with
                        // the username as second argument; a true result from Expireday takes the
                        // expired-password branch.
                        Boolean ExpireValue = PasswordExpiry.Expireday(username);
                        if (ExpireValue == true)
                        {
                            // Even an expired login clears LoginErrors and records the login time.
                            string strCheckSelect2 = "Update [User] set LastLoginDate=@updatelogintime, LoginErrors=0 where UserName=@UserName";
                            SqlCommand cmd = new SqlCommand(strCheckSelect2, myConn);
                            SqlParameter SqlParameterLoginTime = new SqlParameter("@updatelogintime", SqlDbType.DateTime);
                            SqlParameterLoginTime.Value = DateTime.Now;
                            cmd.Parameters.Add(SqlParameterLoginTime);
                            cmd.Parameters.AddWithValue("@UserName", username);

                            mydr.Close();
                            cmd.ExecuteNonQuery();

                            // Session values are set here because the control will not raise
                            // LoggedIn on this path.
                            Session["UserName"] = Login1.UserName;

                            //Get User's game settings
                            string strCheckSelect3 = "SELECT GameID FROM GameUsers WHERE UserName=@UserName";
                            SqlCommand myCmd3 = new SqlCommand(strCheckSelect3, myConn);

                            myCmd3.Parameters.AddWithValue("@UserName", Login1.UserName);

                            //Check if the username exists, then set appropriate settings
                            SqlDataReader rsdr = myCmd3.ExecuteReader();
                            string GameID = "-1";

                            if (rsdr.Read() != false)
                                GameID = rsdr.GetInt32(0).ToString();

                            Session["GameID"] = GameID;
                            myConn.Close();


                            Login1.FailureText = "Your password has expired";
                            // Issues a persistent auth cookie directly so the user is signed in
                            // for the password change, even though the method still returns false.
                            FormsAuthentication.SetAuthCookie(username, true);
                            // Writes raw script that alerts the user and navigates to the Change
                            // Password page.
                            Response.Write("<script language='javascript'>alert('Your password has expired, Please enter your new password.');" + "window.location.href='Change Password.aspx'</script>");
                        }
                        else if (ExpireValue == false)
                        {
                            string strCheckSelect2 = "Update [User] set LastLoginDate=@updatelogintime, LoginErrors=0 where UserName=@UserName";
                            SqlCommand cmd = new SqlCommand(strCheckSelect2, myConn);
                            SqlParameter SqlParameterLoginTime = new SqlParameter("@updatelogintime", SqlDbType.DateTime);
                            SqlParameterLoginTime.Value = DateTime.Now;
                            cmd.Parameters.Add(SqlParameterLoginTime);
                            cmd.Parameters.AddWithValue("@UserName", username);

                            mydr.Close();
                            cmd.ExecuteNonQuery();

                            // The only path that returns true.
                            value = true;
                            return value;
                        }
                    }
                    else
                    {
                        //Password failed
                        Login1.FailureText = "Password is incorrect, Please try again.";
                    }
                }
                else
                {
                    Login1.FailureText = "Account is locked , Please click the link below to recover your account";
                    PasswordRecoverHyperLink1.Visible = true;
                }
            }
            else
            {
                // An unknown username also shows the recovery link.
                Login1.FailureText = "Username not found , Please click the link below to recover your account";
                PasswordRecoverHyperLink1.Visible = true;
            }

            // Closes the reader left open by the failure branches above.
            mydr.Close();

        }

        catch (Exception ex)
        {
            // Any exception, SqlException included, is rethrown as a plain Exception carrying the
            // full original text.
            string errorMessage = "The following error occured :rn" + ex.ToString();
            throw new Exception(errorMessage);
        }
        finally
        {
            // Runs on every exit, including the early return, so the connection is always closed.
            myConn.Close();
        }
        return value;

    }

}
