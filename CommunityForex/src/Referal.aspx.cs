using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

using System.Data.SqlClient;
using System.Net.Mail;

public partial class Referal : System.Web.UI.Page
{
    private SqlConnection mySqlConnection;
    private SqlCommand mySqlCommand;

    /// <summary>
    /// Unauthenticated requests go to the login page. Response.Redirect ends the response by
    /// default.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {

        //Checks User Authentification before Loading Page
        if (!HttpContext.Current.Request.IsAuthenticated)
        {
            Response.Redirect("~/login.aspx");
        }
    }
    /// <summary>
    /// Checks the state first, so calling it on an already closed connection does nothing.
    /// </summary>
    private void CloseConnection()
    {
        try
        {
            if (mySqlConnection.State == ConnectionState.Open)
                mySqlConnection.Close();
        }
        catch (System.Data.SqlClient.SqlException E)
        {
            throw E;
        }
        catch (System.Exception E)
        {
            throw E;
        }
    }

    /// <summary>
    /// Checks the state first, so calling it on an open connection does nothing.
    /// </summary>
    private void OpenConnection()
    {
        try
        {
            if ((mySqlConnection.State != ConnectionState.Open))
                mySqlConnection.Open();
        }
        catch (System.Data.SqlClient.SqlException E)
        {
            throw E;
        }
        catch (System.Exception E)
        {
            throw E;
        }
    }

    private string GetConnectionString()
    {
        return ConfigurationManager.ConnectionStrings["stockmarketConnectionString"].ConnectionString;
    }
    
    //This function gets the user's name and referral code, then send invitation to friends
    protected void Button1_Click(object sender, EventArgs e)
    {
        //Get User's Information from Database
        string SearchText = (string)Session["UserName"];

        string ReferredBy = "";
        string ReferalCode = "";

        try
        {
            mySqlConnection = new SqlConnection(GetConnectionString());
            mySqlCommand = mySqlConnection.CreateCommand();
            // The name is built as "First ( Last )". If either column is NULL, the whole value
            // comes back NULL and reads as an empty string.
            mySqlCommand.CommandText = "SELECT (FirstName + ' ( ' + LastName + ' )') AS Name, referalCode From [User] Where UserName=@UserName";
            mySqlCommand.CommandType = CommandType.Text;
            mySqlCommand.Parameters.AddWithValue("@UserName", SearchText);
            OpenConnection();
            // This first execution's result is discarded. Only the reader below supplies the
            // values.
            mySqlCommand.ExecuteNonQuery();

            //Store Query Result
            SqlDataReader rdr = mySqlCommand.ExecuteReader();

            //If Record is not Empty
            if (rdr.Read())
            {
                ReferredBy = rdr["Name"].ToString();
                ReferalCode = rdr["referalCode"].ToString();
            }
        }
        catch (System.Data.SqlClient.SqlException ex)
        {
            throw ex;
        }
        catch (System.Exception ex)
        {
            throw ex;
        }
        finally
        {
            //Close the Connection to the SQL Database
            CloseConnection();
        }
        // Reset page 
        result.Text = "";
        //REFERRALS
        // Get all the emails from the text box. Delimited by a comma.
        string emailAddresses = Email_TextBox.Text;
        // Strip out any and all spaces ' ' that the user may have entered.
        emailAddresses = emailAddresses.Replace(" ", "");
        // Create a string array of email address to send to.
        string[] strArr = emailAddresses.Split(',');

        // Create a new instance of a SmtpClient.
        using SmtpClient SmtpServer = new SmtpClient();

        // This should be the smtpserver for your email address.
        SmtpServer.Host = "smtp.live.com";
        // Port 587 with EnableSsl starts TLS on the plain connection before sending.
        SmtpServer.Port = 587;
        SmtpServer.EnableSsl = true;

        SmtpServer.Credentials = new System.Net.NetworkCredential("admin@contact.example", ConfigurationManager.AppSettings["ContactMailPassword"]);

        // Simple count to track the array count.
        int count = 0;

        // Simple for loop to iterate through the array of email addresses
        // sending the email for each.
        for (count = 0; count < strArr.Length; count++)
        {
            try
            {
                // Each address gets its own try. A malformed or empty entry, such as one left by a
                // trailing comma, fails alone and is listed in red while the rest still go out.
                SmtpServer.Send(sendEmail(strArr[count], ReferredBy, ReferalCode));
                result.Text += "<br>" + "<FONT COLOR='green'>" + "'" + strArr[count] + "'" + " sent successfully. </font>" + "</br>";
            }
            catch (Exception)
            {
                result.Text += "<br>" + "<FONT COLOR='red'>" + "'" + strArr[count] + "'" + " sent unsuccessfully. </font>" + "</br>";
            }
        }
    }

    // Function to send email.
    // Returns a MailMessage object that we pass to the smtp.Send member.
    private MailMessage sendEmail(string emailAddress, string FirstName, string referalCode)
    {
        //Vars
        MailMessage mail = new MailMessage();
        // Throws on a malformed address. The caller's catch reports it.
        mail.To.Add(emailAddress);
        // This parameter receives the full "First ( Last )" name, not only the first name.
        mail.Subject = "Referal from " + FirstName + " - Join me At Stock Market Simulation";
        mail.From = new MailAddress("admin@contact.example");

        // The body is plain text, so Environment.NewLine gives the line break.
        mail.Body = "Stock Market Simulation is fun! Join now and don't miss the fun. There is no worry on getting your fingers burned!" + Environment.NewLine +
            "Visit http://localhost/SMSG/Registration.aspx and enter my referal code:" + "'" + referalCode + "'";
        return mail;
    }
}
