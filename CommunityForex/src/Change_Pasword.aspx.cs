/*
 * Lets a signed-in user change their password. The typed current password is hashed with the user
 * name and checked against the User table. The new password then goes through a chain of rule
 * checks and is compared with recent PasswordHistory entries, and only after that is it written to
 * both PasswordHistory and the User row. Page_Load sends anonymous requests to the login page, so
 * the click handler can rely on User.Identity.Name. All database work in the click handler shares
 * one connection, which is opened at the start and closed in the finally block.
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
using System.Data.SqlClient;
using SSTCryptography;

public class Change_Pasword2 : System.Web.UI.Page
{
    protected TextBox CurrentPassword;
    protected Label currentpassworderror;
    protected RequiredFieldValidator RequiredFieldValidator1;
    protected TextBox NewPassword;
    protected CompareValidator CompareValidator2;
    /// <summary>
    /// One label serves every new-password rule and the history check; whichever check fails first
    /// writes its message here.
    /// </summary>
    protected Label newpassworderror;
    protected RequiredFieldValidator RequiredFieldValidator2;
    protected TextBox ConfirmPassword;
    protected CompareValidator CompareValidator1;
    protected RequiredFieldValidator RequiredFieldValidator3;
    protected Button btnSubmit;

    protected void Page_Load(object sender, EventArgs e)
    {
        // Anonymous requests are redirected before any handler runs, and Response.Redirect ends
        // the response, so the click handler is not reached for them.
        if (!HttpContext.Current.Request.IsAuthenticated)
        {
            Response.Redirect("~/login.aspx");
        }
    }
    protected void btnSubmit_Click(object sender, EventArgs e)
    {

        // The connection is created here but opened inside the try, so the finally can close it
        // whether or not a step throws.
        string conn = System.Configuration.ConfigurationManager.ConnectionStrings["stockmarketConnectionString"].ConnectionString;
        SqlConnection myConnection = new SqlConnection(conn);

        try
        {
            myConnection.Open();
            // The typed current password is trimmed, then hashed with the user name as second
            // argument; the stored hash has to come out the same way for the lookup below to find
            // the row.
            string hashmycurrentpassword = SSTCryptographer.Hash(CurrentPassword.Text.Trim(), User.Identity.Name);
            string sql = "SELECT UserName, Hash FROM [User] where UserName =@username and Hash=@hash";
            SqlCommand myCommand = new SqlCommand(sql, myConnection);
            myCommand.Parameters.Add("@username", SqlDbType.VarChar).Value = User.Identity.Name.ToString();
            // The ?? turns a null result from Hash into DBNull, so the parameter always carries a
            // value.
            myCommand.Parameters.Add("@hash", SqlDbType.VarChar).Value = (object)hashmycurrentpassword ?? DBNull.Value;
            SqlDataReader myReader = myCommand.ExecuteReader();
            // A row means both the user name and the hash matched; no row falls through to the
            // else branch that shows "Wrong password".
            if (myReader.HasRows == true)
            {
                // The reader has to be closed before the next command runs on this same
                // connection, because an open data reader keeps the connection busy.
                myReader.Close();
                string dbpassword = "SELECT hash FROM [User] where UserName =@username";
                SqlCommand pwdcommand = new SqlCommand(dbpassword, myConnection);
                pwdcommand.Parameters.Add("@username", SqlDbType.VarChar).Value = User.Identity.Name.ToString();
                // Reads the stored hash again; the rule checks below run only when it equals the
                // computed hash as a C# string comparison.
                string pass = pwdcommand.ExecuteScalar().ToString();

                if (pass == hashmycurrentpassword)
                {
                    // The rules are checked in a fixed order: length, uppercase, lowercase, then
                    // special characters. Each one runs only if the ones before it passed, so the
                    // user sees just the first failing rule. For each rule the numeric requirement
                    // is fetched alongside the pass/fail result to build the message.
                    bool validpasswordlengthresult = PasswordRequirement.validpasswordlength(NewPassword.Text);
                    int minlength = PasswordRequirement.getpasswordlength(NewPassword.Text);
                    if (validpasswordlengthresult == false)
                    {
                        newpassworderror.Visible = true;
                        // Example: if getpasswordlength returns 8, the label reads "Password
                        // length needs to be 8".
                        newpassworderror.Text = "Password length needs to be " + minlength;
                    }
                    else
                    {
                        bool UpperCharResult = PasswordRequirement.validuppercase(NewPassword.Text);
                        int minUpperCharNum = PasswordRequirement.getupperchar(NewPassword.Text);
                        if (UpperCharResult == false)
                        {
                            newpassworderror.Visible = true;
                            newpassworderror.Text = "Password needs to contain " + minUpperCharNum + " uppercase characters.";
                        }

                        else
                        {
                            bool LowerCharResult = PasswordRequirement.validlowercase(NewPassword.Text);
                            int minLowerCharNum = PasswordRequirement.getlowerchar(NewPassword.Text);
                            if (LowerCharResult == false)
                            {

                                newpassworderror.Visible = true;
                                newpassworderror.Text = "Password needs to contain " + minLowerCharNum + " lowercase characters.";
                            }

                            else
                            {
                                bool SpecialCharResult = PasswordRequirement.validspecialchar(NewPassword.Text);
                                int minSpecialCharNum = PasswordRequirement.getspecialchar(NewPassword.Text);
                                if (SpecialCharResult == false)
                                {

                                    newpassworderror.Visible = true;
                                    newpassworderror.Text = "Password needs to contain " + minSpecialCharNum + " special characters.";

                                }

                                else
                                {
                                    myReader.Close();
                                    // MinPastPassword in GlobalSetting sets how many recent
                                    // history entries a new password may not repeat. This command
                                    // runs once for the TOP value and again to build the message.
                                    string minPreviousPasswordNumber = "Select MinPastPassword from GlobalSetting";
                                    SqlCommand minPreviousPasswordNumberCommand = new SqlCommand(minPreviousPasswordNumber, myConnection);

                                    // NewPassword.Text is replaced by the hash of the new
                                    // password, which is not trimmed, unlike the current password.
                                    // The history lookup and both later writes read this hashed
                                    // value back from the textbox.
                                    NewPassword.Text = SSTCryptographer.Hash(NewPassword.Text, User.Identity.Name);
                                    // The inner query takes this user's @top most recent history
                                    // rows by changeDate, and the outer query keeps only those
                                    // whose hash equals the new one. Example: with MinPastPassword
                                    // = 3 and five past changes, only the three newest are
                                    // compared, so reusing the fourth-newest password is accepted.
                                    string historysql = "SELECT  changeDate, userName, hash, hash2 FROM (SELECT TOP (@top";
                                    historysql += ") changeDate, userName, hash, hash2 FROM PasswordHistory WHERE userName =@username ORDER BY changeDate DESC) AS temp1 WHERE hash =@hash";
                                    SqlCommand LastchangeDateCommand = new SqlCommand(historysql, myConnection);
                                    // Convert.ToInt64 turns the first column of the first
                                    // GlobalSetting row into the TOP count.
                                    LastchangeDateCommand.Parameters.Add("@top", SqlDbType.BigInt).Value = Convert.ToInt64(minPreviousPasswordNumberCommand.ExecuteScalar());
                                    LastchangeDateCommand.Parameters.Add("@username", SqlDbType.VarChar).Value = User.Identity.Name;
                                    LastchangeDateCommand.Parameters.Add("@hash", SqlDbType.VarChar).Value = NewPassword.Text;
                                    myReader = LastchangeDateCommand.ExecuteReader();
                                    // Any row means the new hash is among the recent ones, so
                                    // nothing is written and the message quotes the configured
                                    // count.
                                    if (myReader.HasRows == true)
                                    {
                                        myReader.Close();
                                        newpassworderror.Visible = true;
                                        newpassworderror.Text = "Cannot use last " + minPreviousPasswordNumberCommand.ExecuteScalar().ToString() + " passwords";
                                    }
                                    else
                                    {
                                        myReader.Close();
                                        string UpdatePasswordHistoryquery = "INSERT INTO [PasswordHistory] (userName,changeDate,hash,hash2) VALUES (@username, @changedate, @hash,@hash2 )";
                                        SqlCommand UpdatePasswordHistory = new SqlCommand(UpdatePasswordHistoryquery, myConnection);
                                        UpdatePasswordHistory.Parameters.Add("@username", SqlDbType.VarChar).Value = User.Identity.Name;

                                        //changedate
                                        SqlParameter changedate = new SqlParameter("@changedate", SqlDbType.DateTime);
                                        // The server's local time is stored here, and it is what
                                        // orders history rows in the reuse check above.
                                        changedate.Value = System.DateTime.Now;
                                        UpdatePasswordHistory.Parameters.Add(changedate);

                                        SqlParameter hash = new SqlParameter("@hash", SqlDbType.VarChar);
                                        hash.Value = NewPassword.Text.ToString();
                                        UpdatePasswordHistory.Parameters.Add(hash);

                                        // ConfirmPassword is hashed the same way and stored as
                                        // hash2 in both tables, alongside hash.
                                        ConfirmPassword.Text = SSTCryptographer.Hash(ConfirmPassword.Text, User.Identity.Name);
                                        SqlParameter hash2 = new SqlParameter("@hash2", SqlDbType.VarChar);
                                        hash2.Value = ConfirmPassword.Text.ToString();
                                        UpdatePasswordHistory.Parameters.Add(hash2);

                                        string updateuserpwdsql = "Update [User] set Hash=@hash, Hash2 =@hash2 where UserName=@username";
                                        SqlCommand updateuserpwdcmd = new SqlCommand(updateuserpwdsql, myConnection);
                                        // The User update takes the same two hash strings that
                                        // went into the history parameters, so both tables receive
                                        // identical values.
                                        updateuserpwdcmd.Parameters.Add("@hash", SqlDbType.VarChar).Value = hash.Value.ToString();
                                        updateuserpwdcmd.Parameters.Add("@hash2", SqlDbType.VarChar).Value = hash2.Value.ToString();
                                        updateuserpwdcmd.Parameters.Add("@username", SqlDbType.VarChar).Value = User.Identity.Name.ToString();

                                        // The history insert runs before the User update, so the
                                        // new hash is already in PasswordHistory when the User row
                                        // changes.
                                        UpdatePasswordHistory.ExecuteNonQuery();
                                        updateuserpwdcmd.ExecuteNonQuery();

                                        // Success is reported by writing a script into the
                                        // response that shows an alert and then sends the browser
                                        // to Default.aspx.
                                        Response.Write("<script language='javascript'>alert('Password Successfully Change.');window.location.href='Default.aspx'</script>");
                                    }
                                }
                            }
                        }
                    }

                }
            }
            else
            {
                // Reached only when the first lookup found no row for this user name and
                // current-password hash.
                currentpassworderror.Visible = true;
                currentpassworderror.ForeColor = System.Drawing.Color.Red;
                currentpassworderror.Text = "Wrong password";
            }
        }
        catch (Exception ex)
        {
            // The original exception, including its stack trace from ToString, becomes the message
            // of a new plain Exception that propagates to the caller.
            string errMsg = "The following error occured :rn" + ex.ToString();
            throw new Exception(errMsg);
        }
        finally
        {
            // Runs on every path, including after the rethrow.
            myConnection.Close();
        }
    }
}
