/*
 * Resets a forgotten password in two steps. Button1_Click finds the account by email and generates
 * a random password of the length stored in GlobalSetting. It mails that password with a
 * confirmation link, then stores its hash in the user's hash2 column and in PasswordHistory. When
 * the link's Code and UserName arrive in the query string, Page_Load hashes the code with the
 * username as salt. Only if that equals the stored hash2 does it copy hash2 into hash and clear
 * the lock and the error count.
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
using System.Net;
using System.Net.Mail;

public partial class PasswordRecovery : System.Web.UI.Page
{

    protected void Page_Load(object sender, EventArgs e)
    {
        lblMessage.Visible = false;

        // The link in the mail: the new password takes the place of the old one and the account is unlocked
        if (Request.QueryString["Code"] != null)
        {
            String strConnString = ConfigurationManager.ConnectionStrings["stockmarketConnectionString"].ConnectionString;
            using SqlConnection DatabaseConnection = new SqlConnection(strConnString);
            // The hash<>hash2 condition makes the link single-use: once hash holds the new value,
            // a second visit matches no row. A wrong code or username also updates nothing, and
            // either case reports the link as invalid.
            String strSQL = "Update [User] set IsAccountLocked=0, LoginErrors=0, hash=hash2 where UserName=@UserName and hash2=@hash2 and hash<>hash2";
            SqlCommand DatabaseCommand = new SqlCommand(strSQL, DatabaseConnection);
            DatabaseCommand.Parameters.AddWithValue("@UserName", Request.QueryString["UserName"] ?? "");
            // A missing UserName becomes an empty string, both for the lookup and as the hash
            // salt, so the comparison matches no row.
            DatabaseCommand.Parameters.AddWithValue("@hash2", SSTCryptographer.Hash(Request.QueryString["Code"], Request.QueryString["UserName"] ?? ""));
            DatabaseConnection.Open();
            lblMessage.Visible = true;
            // ExecuteNonQuery returns the number of updated rows; zero means no account had that
            // pending hash.
            lblMessage.Text = DatabaseCommand.ExecuteNonQuery() > 0 ? "Your new password is now in use" : "This link is no longer valid";
        }
    }

    protected void Button1_Click(object sender, EventArgs e)
    {
        String strConnString = ConfigurationManager.ConnectionStrings["stockmarketConnectionString"].ConnectionString;
        using SqlConnection DatabaseConnection = new SqlConnection(strConnString);

        String passpolicy = "Select PasswordLength from GlobalSetting";

        SqlCommand getLength = new SqlCommand(passpolicy, DatabaseConnection);
        
        DatabaseConnection.Open();
        String passLength = getLength.ExecuteScalar().ToString();
        // The length is the first column of the first GlobalSetting row. A non-numeric value, or
        // one outside Int16 range, makes Convert throw.
        int passwordLength = Convert.ToInt16(passLength);

        RandomPasswordGenerator RPG = new RandomPasswordGenerator();
        String RandomPassword = RPG.CreateRandomPassword(passwordLength);

        String strSQL = "SELECT UserName,Hash FROM [User] WHERE EmailAddress = @Email";
        SqlCommand DatabaseCommand = new SqlCommand(strSQL, DatabaseConnection);
        SqlParameter emailParam = new SqlParameter("@Email", System.Data.SqlDbType.VarChar, 50);
        emailParam.Value = txtEmail.Text.Trim().ToString();

        DatabaseCommand.Parameters.Add(emailParam);

        DataSet ds = new DataSet();
        SqlDataAdapter sda = new SqlDataAdapter(DatabaseCommand);
        // Fill runs on the connection already opened above. If several accounts share the address,
        // several rows come back and only the first is used below.
        sda.Fill(ds);

        DatabaseConnection.Close();

        try
        {
            // Zero rows means the address is not registered, so no mail is sent and nothing is
            // written.
            if (ds.Tables[0].Rows.Count > 0)
            {
                using MailMessage msg = new MailMessage();
                msg.To.Add(txtEmail.Text.ToString());
                msg.From = new MailAddress("noreply@mailhost.example");
                msg.Subject = "Forgot User ID/Password Information";

                // The link is resolved against the current request URL, so it points back to this
                // page on the same host. Both values are URL-encoded so that characters in the
                // password survive the query string.
                String link = new Uri(Request.Url, "PasswordRecovery.aspx?UserName=" + HttpUtility.UrlEncode(ds.Tables[0].Rows[0]["UserName"].ToString())
                    + "&Code=" + HttpUtility.UrlEncode(RandomPassword)).AbsoluteUri;
                msg.Body = "Username: "
                  + ds.Tables[0].Rows[0]["UserName"]
                  + "<br><br>Password: "
                  + RandomPassword
                  + "<br><br>Open <a href='" + link + "'>" + link + "</a> to use it.<br><br>";

                msg.IsBodyHtml = true;

                using SmtpClient client = new SmtpClient();
                client.Host = "smtp.live.com";
                client.Port = 587;
                client.EnableSsl = true;
                client.Credentials = new NetworkCredential("noreply@mailhost.example", ConfigurationManager.AppSettings["NoReplyMailPassword"]);

                client.Send(msg);

                lblMessage.Visible = true;
                lblMessage.Text = "Account Information is sent to your Email Address";
                lblMessage.ForeColor = System.Drawing.Color.Green;
                // This script runs in the browser only after the response is sent, so the database
                // writes below still happen on this request.
                Response.Write("<script language='javascript'>alert('Account Information is sent to your Email Address.');window.location.href='PasswordRecovery.aspx'</script>");
                String history = "INSERT INTO [PasswordHistory] (userName,changeDate,hash,hash2) VALUES (@userName, @changedate, @hash,@hash2 )";
                SqlCommand hCommand = new SqlCommand(history, DatabaseConnection);
                hCommand.Parameters.AddWithValue("@userName", ds.Tables[0].Rows[0]["Username"].ToString());

                SqlParameter datechange = new SqlParameter("@changedate", System.Data.SqlDbType.DateTime);
                datechange.Value = DateTime.Now;
                hCommand.Parameters.Add(datechange);

                // The salt is the same username that Page_Load uses, so the code from the link
                // hashes to exactly this value.
                String hashedPassword = SSTCryptographer.Hash(RandomPassword, ds.Tables[0].Rows[0]["Username"].ToString());

                SqlParameter pass = new SqlParameter("@hash2", System.Data.SqlDbType.VarChar);
                pass.Value = hashedPassword;
                hCommand.Parameters.Add(pass);

                // the new password waits in hash2 until the link in the mail is opened
                String strSQL2 = "Update [User] set hash2=@hash2"
                    + " where UserName=@UserName";

                SqlCommand DatabaseCommand2 = new SqlCommand(strSQL2, DatabaseConnection);
                DatabaseCommand2.Parameters.AddWithValue("@hash2", hashedPassword);
                DatabaseCommand2.Parameters.AddWithValue("@UserName", ds.Tables[0].Rows[0]["Username"].ToString());

                SqlParameter encPass = new SqlParameter("@hash", System.Data.SqlDbType.VarChar);
                encPass.Value = hashedPassword;
                hCommand.Parameters.Add(encPass);

                // The connection was closed after the lookup, so it is reopened here. The pending
                // hash is written to User before the history row, and if the send above threw,
                // neither write happens.
                DatabaseConnection.Open();
                DatabaseCommand2.ExecuteNonQuery();
                hCommand.ExecuteNonQuery();

                DatabaseConnection.Close();
            }
            else
            {
                lblMessage.Visible = true;
                lblMessage.Text = "Email Address Not Registered or Found";
                lblMessage.ForeColor = System.Drawing.Color.Red;
            }

        }
        catch (Exception err)
        {
            // Any exception from the mail send or from the later writes is caught here, and its
            // text goes into the label.
            lblMessage.Visible = true;
            lblMessage.Text = "Email failed to send " + err.ToString();
            lblMessage.ForeColor = System.Drawing.Color.Red;
        }
    }
}
