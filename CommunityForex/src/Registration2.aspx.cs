/*
 * Creates a new account from the registration form. On one connection, Button1_Click checks that
 * the username and then the email are unused. It then tests the password against
 * PasswordRequirement's length, uppercase, lowercase and special-character rules in that order,
 * stopping at the first failure with a message. On success it reads the starting balance from
 * GlobalSetting, inserts the User row with both password fields hashed using the username as salt,
 * and writes a PasswordHistory row with the same hashes. It also credits the referral amount to
 * users whose ReferalCode matches the entered code, then clears the form through
 * ResetFormControlValues.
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
using SSTCryptography;


public partial class Registration2 : System.Web.UI.Page
{
    protected void Button1_Click(object sender, EventArgs e)
    {
        String strConnString = ConfigurationManager.ConnectionStrings["stockmarketConnectionString"].ConnectionString;
        // create the connection to the database with the connection string
        SqlConnection DatabaseConnection = new SqlConnection(strConnString);
        try
        {
            // The connection stays open for every check and insert, and it is closed in finally
            // whichever branch runs.
            DatabaseConnection.Open();
            SqlCommand uCommand = new SqlCommand("select * from [User] where UserName=@UserName", DatabaseConnection);
            uCommand.Parameters.AddWithValue("@UserName", Usernametxt.Text.Trim());
            SqlCommand eCommand = new SqlCommand("select EmailAddress from [User] where EmailAddress=@EmailAddress", DatabaseConnection);
            eCommand.Parameters.AddWithValue("@EmailAddress", emailtxt.Text.Trim());
            // On the path to the inserts, each reader is closed before the next command runs on
            // this connection.
            SqlDataReader uReader = uCommand.ExecuteReader();
            // All four labels are hidden first, so only the message for this attempt is visible.
            lbl_msg1.Visible = false;
            lbl_msg2.Visible = false;
            lblMsg.Visible = false;
            lblmsg2.Visible = false;

            //check if username has been taken
            if (uReader.HasRows)
            {
                lbl_msg1.Visible = true;
                lbl_msg1.ForeColor = System.Drawing.Color.Red;
                lbl_msg1.Text = "Username Not Available";
            }
            else
            {
                uReader.Close();

                //check if email has been taken
                uReader = eCommand.ExecuteReader();
                if (uReader.HasRows)
                {
                    lbl_msg2.Visible = true;
                    lbl_msg2.ForeColor = System.Drawing.Color.Red;
                    lbl_msg2.Text = "Email already used";
                }
                else
                {
                    // The rules are tried one at a time and only the first failing rule is
                    // reported. Each message takes its required count from the matching getter.
                    if (!PasswordRequirement.validpasswordlength(passwordtxt.Text.Trim()))
                    {
                        lblmsg2.Visible = true;
                        lblmsg2.Text = "Password length needs to be " + PasswordRequirement.getpasswordlength(passwordtxt.Text.Trim());
                    }
                    else if (!PasswordRequirement.validuppercase(passwordtxt.Text.Trim()))
                    {
                        lblmsg2.Visible = true;
                        lblmsg2.Text = "Password needs to contain " + PasswordRequirement.getupperchar(passwordtxt.Text.Trim()) + " uppercase characters.";
                    }
                    else if (!PasswordRequirement.validlowercase(passwordtxt.Text.Trim()))
                    {
                        lblmsg2.Visible = true;
                        lblmsg2.Text = "Password needs to contain " + PasswordRequirement.getlowerchar(passwordtxt.Text.Trim()) + " lowercase characters.";
                    }
                    else if (!PasswordRequirement.validspecialchar(passwordtxt.Text.Trim()))
                    {
                        lblmsg2.Visible = true;
                        lblmsg2.Text = "Password needs to contain " + PasswordRequirement.getspecialchar(passwordtxt.Text.Trim()) + " special characters.";
                    }
                    else
                    {
                        uReader.Close();
                        String newUserSQL = "INSERT INTO [User] (UserName,FirstName,lastname,hash,hash2,emailaddress,contact,nationality,occupation,company,AccountAmount) values (@UserName,@FirstName,@LastName,@hash,@hash2,@emailaddress,@contact,@nationality,@occupation,@company,@accountamount)";
                        String newPassHistory = "INSERT INTO [PasswordHistory] (UserName,changeDate,hash,hash2) values (@UserName,@changeDate,@hash,@hash2)";
                        // Adds GlobalSetting's ReferalAmount to the balance of every user whose
                        // ReferalCode equals the entered code. A code that matches nobody changes
                        // nothing, and a code shared by several users credits each of them.
                        String referalBonusSQL = @"UPDATE
                                            [User]
                                            SET
                                            AccountAmount = (AccountAmount + (SELECT ReferalAmount FROM GlobalSetting))
                                            WHERE
                                            ReferalCode = @ReferalCode";
                        String GetStartingAmt = "Select Initialamount from [GlobalSetting]";
                        SqlCommand cmdUser = new SqlCommand(newUserSQL, DatabaseConnection);
                        SqlCommand newHistory = new SqlCommand(newPassHistory, DatabaseConnection);
                        SqlCommand getBalance = new SqlCommand(GetStartingAmt, DatabaseConnection);

                        SqlCommand UpdateBalance = new SqlCommand(referalBonusSQL, DatabaseConnection);
                        String getStringBalance = getBalance.ExecuteScalar().ToString();
                        // The starting balance comes from GlobalSetting's first row. It must be a
                        // whole number within Int32 range, or Convert throws.
                        int startAmt = Convert.ToInt32(getStringBalance);

                        //UserName
                        SqlParameter usernameParam = new SqlParameter("@UserName", System.Data.SqlDbType.VarChar, 15);
                        // The sizes given to these parameters cap how many characters of each
                        // field are sent to the database.
                        usernameParam.Value = Usernametxt.Text.Trim().ToString();
                        cmdUser.Parameters.Add(usernameParam);

                        //First Name
                        SqlParameter firstnameParam = new SqlParameter("@FirstName", System.Data.SqlDbType.NVarChar, 50);
                        firstnameParam.Value = firstnametxt.Text.Trim().ToString();
                        cmdUser.Parameters.Add(firstnameParam);

                        //Last Name
                        SqlParameter lastnameParam = new SqlParameter("@lastname", System.Data.SqlDbType.NVarChar, 50);
                        lastnameParam.Value = lastnametxt.Text.Trim().ToString();
                        cmdUser.Parameters.Add(lastnameParam);

                        //Password
                        SqlParameter pwdParam = new SqlParameter("@hash", System.Data.SqlDbType.VarChar);
                        // The plain password in the text box is replaced by its hash, salted with
                        // the username text. The later parameters, including the history row, read
                        // this hashed text back.
                        passwordtxt.Text = SSTCryptographer.Hash(passwordtxt.Text.Trim(), Usernametxt.Text);
                        pwdParam.Value = passwordtxt.Text.Trim().ToString();
                        cmdUser.Parameters.Add(pwdParam);

                        //Confirm Password
                        SqlParameter pwdconfirmParam = new SqlParameter("@hash2", System.Data.SqlDbType.VarChar);
                        // The confirmation entry is hashed the same way and stored as hash2. When
                        // both entries match, hash equals hash2, and in that state the recovery
                        // link's hash<>hash2 test fails until a new recovery is requested.
                        confirmpwdtxt.Text = SSTCryptographer.Hash(confirmpwdtxt.Text.Trim(), Usernametxt.Text);
                        pwdconfirmParam.Value = confirmpwdtxt.Text.Trim().ToString();
                        cmdUser.Parameters.Add(pwdconfirmParam);

                        //Email
                        SqlParameter emailParam = new SqlParameter("@emailaddress", System.Data.SqlDbType.VarChar, 50);
                        emailParam.Value = emailtxt.Text.Trim().ToString();
                        cmdUser.Parameters.Add(emailParam);

                        //Contact
                        SqlParameter contactParam = new SqlParameter("@contact", System.Data.SqlDbType.NChar, 8);
                        contactParam.Value = contacttxt.Text.Trim().ToString();
                        cmdUser.Parameters.Add(contactParam);

                        //Nationality
                        SqlParameter nationParam = new SqlParameter("@nationality", System.Data.SqlDbType.VarChar, 50);
                        nationParam.Value = Countrytxt.Text.Trim().ToString();
                        cmdUser.Parameters.Add(nationParam);

                        //Occupation
                        SqlParameter occParam = new SqlParameter("@occupation", System.Data.SqlDbType.VarChar, 30);
                        occParam.Value = Occupationtxt.Text.Trim().ToString();
                        cmdUser.Parameters.Add(occParam);

                        //Company
                        SqlParameter comParam = new SqlParameter("@company", System.Data.SqlDbType.VarChar, 80);
                        comParam.Value = companytxt.Text.Trim().ToString();
                        cmdUser.Parameters.Add(comParam);

                        //Account amount
                        SqlParameter accamountParam = new SqlParameter("@accountamount", System.Data.SqlDbType.Int);
                        accamountParam.Value = startAmt;
                        cmdUser.Parameters.Add(accamountParam);

                        //Username for History
                        SqlParameter usernameParam2 = new SqlParameter("@UserName", System.Data.SqlDbType.VarChar, 15);
                        usernameParam2.Value = Usernametxt.Text.Trim().ToString();
                        newHistory.Parameters.Add(usernameParam2);

                        //Password Change Date for History
                        SqlParameter datechangeParam = new SqlParameter("@changeDate", System.Data.SqlDbType.DateTime);
                        // Registration is recorded as the first password change, dated with the
                        // server's local time.
                        datechangeParam.Value = DateTime.Now;
                        newHistory.Parameters.Add(datechangeParam);

                        //Password
                        SqlParameter pwdParam2 = new SqlParameter("@hash", System.Data.SqlDbType.VarChar);
                        pwdParam2.Value = passwordtxt.Text.Trim().ToString();
                        newHistory.Parameters.Add(pwdParam2);

                        //Confirm Password
                        SqlParameter pwdconfirmParam2 = new SqlParameter("@hash2", System.Data.SqlDbType.VarChar);
                        pwdconfirmParam2.Value = confirmpwdtxt.Text.Trim().ToString();
                        newHistory.Parameters.Add(pwdconfirmParam2);

                        //Add Referal Code
                        UpdateBalance.Parameters.AddWithValue("ReferalCode", ReferalCodeBox.Text);
                        // The user row is inserted before its history row, and the referrer is
                        // credited last. Each statement commits on its own, so an error in a later
                        // one leaves the earlier rows in place.
                        cmdUser.ExecuteNonQuery();
                        newHistory.ExecuteNonQuery();
                        UpdateBalance.ExecuteNonQuery();

                        lbl_msg1.Visible = false;
                        lbl_msg2.Visible = false;
                        lblmsg2.Visible = false;
                        lblMsg.Visible = true;
                        lblMsg.Text = "User Registration successful";
                        // The alert and the move to Login.aspx happen in the browser after this
                        // response, so the form reset below still runs on the server first.
                        Response.Write("<script language='javascript'>alert('User Account Register Successful.');window.location.href='Login.aspx'</script>");
                        ResetFormControlValues(this);
                    }
                }
            }
        }
        catch (SqlException ex)
        {
            // Database errors are rethrown as a plain Exception whose message is the fixed prefix
            // followed by the SQL error text.
            string message = "Error in Registering user";
            message += ex.Message;
            throw new Exception(message);
        }
        finally
        {
            DatabaseConnection.Close();
        }
    }

    /// <summary>
    /// Recurses into any control that has children, so only leaf controls are reset. The type's
    /// full name is matched exactly, so subclasses of TextBox, CheckBox or RadioButton are left
    /// alone.
    /// </summary>
    private void ResetFormControlValues(Control parent)
    {
        foreach (Control ctrl in parent.Controls)
        {
            if (ctrl.Controls.Count > 0)
            {
                ResetFormControlValues(ctrl);
            }
            else
            {
                switch (ctrl.GetType().ToString())
                {
                    case "System.Web.UI.WebControls.TextBox":
                        ((TextBox)ctrl).Text = "";
                        break;

                    case "System.Web.UI.WebControls.CheckBox":
                        ((CheckBox)ctrl).Checked = false;
                        break;

                    case "System.Web.UI.WebControls.RadioButton":
                        ((RadioButton)ctrl).Checked = false;
                        break;
                }
            }

        }
    }
    
}
