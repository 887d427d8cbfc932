/*
 * Saves a feedback form to the Feedback table, then mails its contents to a fixed admin mailbox.
 * ButtonSubmit_click runs storeDatabase and then sendmail, so a database exception stops the mail
 * from being sent. storeDatabase also writes a script that shows a thank-you alert and reloads the
 * contact page. sendmail reads the same category, description and email controls that were saved.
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
using System.Net.Mail;

public partial class Contact_Us : System.Web.UI.Page
{
    private SqlParameter userName;

    public SqlParameter UserName
    {
        get { return userName; }
        set { userName = value; }
    }

    protected void Page_Load(object sender, EventArgs e)
    {

    }
    protected void ButtonSubmit_click(object sender, EventArgs e)
    {

        storeDatabase();
        sendmail();
    }

    protected void storeDatabase()
    {

        string connectionString = ConfigurationManager.ConnectionStrings["stockmarketConnectionString"].ConnectionString;
        string InsertCmd = "INSERT INTO [Feedback] (Username,Type,Description,Email,DateSubmitted ) values (@UserName,@Type,@Description,@Email,@DateSubmitted)";

        SqlConnection myConnection = new SqlConnection(connectionString);

        SqlCommand myCommand = new SqlCommand();
        myCommand.Connection = myConnection;
        myCommand.CommandType = CommandType.Text;
        myCommand.CommandText = InsertCmd;

        // Each value is passed as a typed parameter; the username comes from the authenticated
        // identity, not from the form.
        SqlParameter UserName = new SqlParameter("@UserName", SqlDbType.VarChar, 30);
        UserName.Value = User.Identity.Name;
        myCommand.Parameters.Add(UserName);

        SqlParameter Type = new SqlParameter("@Type", SqlDbType.VarChar, 30);
        Type.Value = DropDownListCategory.Text.ToString();
        myCommand.Parameters.Add(Type);

        // Description uses the unbounded Text type, unlike the 30-character VarChar fields around
        // it.
        SqlParameter Description = new SqlParameter("@Description", SqlDbType.Text);
        Description.Value = txtDescription.Text.ToString();
        myCommand.Parameters.Add(Description);

        SqlParameter Email = new SqlParameter("@Email", SqlDbType.VarChar, 30);
        Email.Value = txtEmail.Text.ToString();
        myCommand.Parameters.Add(Email);

        SqlParameter DateSubmitted = new SqlParameter("@DateSubmitted", SqlDbType.DateTime);
        // Stamped with the web server's local clock.
        DateSubmitted.Value = DateTime.Now;
        myCommand.Parameters.Add(DateSubmitted);

        try
        {
            myConnection.Open();
            // Runs before the insert on the same open connection; the insert below executes only
            // when this lookup returns no row.
            SqlCommand cmd1 = new SqlCommand("select * from [Feedback] where Type=@Name", myConnection);
            cmd1.Parameters.AddWithValue("@Name", User.Identity.Name);
            SqlDataReader dr1 = cmd1.ExecuteReader();

            // The reader is closed in both branches because the connection is still bound to it
            // and cannot run the insert while it is open.
            if (dr1.Read())
            {
                dr1.Close();
            }
            else
            {
                dr1.Close();
                myCommand.ExecuteNonQuery();
            }
        }
        catch (SqlException ex)
        {
            // Wraps database errors in a plain Exception whose message adds a fixed prefix; the
            // finally block still closes the connection first.
            string errorMessage = "Error in Feedback Form.";
            errorMessage += ex.Message;
            throw new Exception(errorMessage);
        }
        finally
        {
            myConnection.Close();
        }

        // Reached whether or not a row was inserted; writes raw script into the response so the
        // browser shows an alert and then reloads the contact page.
        Response.Write("<script language='javascript'>alert('Thank you for your feedback');" +
                "window.location.href='Contact Us.aspx'</script>");
    }

    // This function used to send an email to the admin.
    protected void sendmail()
    {
        using SmtpClient objSmtpClient = new SmtpClient();
        using MailMessage objMail = new MailMessage();
        MailAddress from = new MailAddress("admin@contact.example");

        objSmtpClient.Host = "smtp.live.com";
        objSmtpClient.EnableSsl = true;
        objSmtpClient.Port = 587;


        objMail.From = from;     // Add from address

        objMail.To.Add("admin@contact.example");  //Add email Address for admin

        objMail.Subject = DropDownListCategory.Text;         // Add subject for the email
        objMail.IsBodyHtml = false;

        // The body is three newline-terminated labelled lines built from the same controls that
        // storeDatabase saved.
        objMail.Body = objMail.Body + "Catergory: " + DropDownListCategory.Text + "\n";      // Add catergory for the email
        objMail.Body = objMail.Body + "Description: " + txtDescription.Text + "\n";         // Add description for the email
        objMail.Body = objMail.Body + "Email: " + txtEmail.Text + "\n";      // Add Email for the email

        objSmtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;

        // The mailbox password is read from the ContactMailPassword app setting.
        objSmtpClient.Credentials = new System.Net.NetworkCredential("admin@contact.example", ConfigurationManager.AppSettings["ContactMailPassword"]);


        // Send throws on any delivery failure; nothing here catches it, so the exception reaches
        // the page.
        objSmtpClient.Send(objMail);

    }
}
