/*
 * Checks a password against four minimums read from GlobalSetting: total length, upper-case
 * letters, lower-case letters and other characters. Each validX method counts the matching
 * characters and compares the count with its getX value. Every getX call opens its own connection
 * and runs its own query, so checking all four rules costs four round trips.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;

// Password policy: the minimums come from the GlobalSetting row.
public class PasswordRequirement
{
    public static bool validpasswordlength(string password)
    {
        return password.Length >= getpasswordlength(password);
    }

    public static int getpasswordlength(string password)
    {
        return GetGlobalSetting("PasswordLength");
    }

    public static bool validuppercase(string password)
    {
        return password.Count(Char.IsUpper) >= getupperchar(password);
    }

    public static int getupperchar(string password)
    {
        return GetGlobalSetting("MinUpperChar");
    }

    public static bool validlowercase(string password)
    {
        return password.Count(Char.IsLower) >= getlowerchar(password);
    }

    public static int getlowerchar(string password)
    {
        return GetGlobalSetting("MinLowerChar");
    }

    public static bool validspecialchar(string password)
    {
        // Anything that is neither letter nor digit counts, spaces included; for example "a b!"
        // has two.
        return password.Count(c => !Char.IsLetterOrDigit(c)) >= getspecialchar(password);
    }

    public static int getspecialchar(string password)
    {
        return GetGlobalSetting("MinSpecialChar");
    }

    private static int GetGlobalSetting(string column)
    {
        string connectionString = ConfigurationManager.ConnectionStrings["stockmarketConnectionString"].ConnectionString;
        SqlConnection myConn = new SqlConnection(connectionString);
        SqlCommand myCmd = new SqlCommand("Select " + column + " from GlobalSetting", myConn);
        try
        {
            myConn.Open();
            // ExecuteScalar gives the first row's value; with no row, Convert.ToInt32 turns null
            // into 0, so that rule always passes.
            return Convert.ToInt32(myCmd.ExecuteScalar());
        }
        finally
        {
            myConn.Close();
        }
    }
}
