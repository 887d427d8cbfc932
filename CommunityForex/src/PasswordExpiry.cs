/*
 * Decides with one database read whether a user's password has expired: the user's LastLoginDate
 * and the shared PasswordExpiryDays value come back in one row, and it has expired when that date
 * plus that many days is earlier than now.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;

// A password expires when the user's LastLoginDate is older than GlobalSetting's PasswordExpiryDays.
public class PasswordExpiry
{
    public static Boolean Expireday(string username)
    {
        string connectionString = ConfigurationManager.ConnectionStrings["stockmarketConnectionString"].ConnectionString;
        SqlConnection myConn = new SqlConnection(connectionString);
        string strCheckSelect = "SELECT LastLoginDate, (SELECT PasswordExpiryDays FROM GlobalSetting) AS PasswordExpiryDays FROM [User] where UserName = @UserName";
        SqlCommand myCmd = new SqlCommand(strCheckSelect, myConn);
        myCmd.Parameters.AddWithValue("@UserName", username);
        try
        {
            myConn.Open();
            SqlDataReader mydr = myCmd.ExecuteReader();
            // An unknown user name or a null LastLoginDate counts as not expired.
            if (!mydr.Read() || mydr.IsDBNull(0))
                return false;
            // Example: a last login 100 days ago with a limit of 90 gives true.
            return mydr.GetDateTime(0).AddDays(Convert.ToDouble(mydr["PasswordExpiryDays"])) < DateTime.Now;
        }
        finally
        {
            myConn.Close();
        }
    }
}
