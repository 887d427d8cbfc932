/*
 * Shows the signed-in user's row from the User table in a form and saves edits back to it. On the
 * first load, Page_Load copies the row into the controls and shows the admin link only when
 * Session["Userfield"] is "admin". On postback the form keeps the user's edits. Button1_Click
 * writes the edited fields back, accepting the email only if it is already this user's or no row
 * uses it.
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

public class UserManagement : System.Web.UI.Page
{
    protected Label Label7;
    protected Label Label1;
    protected Label LabelUserName;
    protected Label Label10;
    protected Label Label9;
    protected TextBox TextBoxFirstName;
    protected RequiredFieldValidator RequiredFieldValidator2;
    protected RegularExpressionValidator RegularExpressionValidator5;
    protected Label Label11;
    protected TextBox TextBoxLastName;
    protected RequiredFieldValidator RequiredFieldValidator3;
    protected RegularExpressionValidator RegularExpressionValidator6;
    protected Label Label12;
    protected DropDownList Country;
    protected Label Label13;
    protected TextBox TextBoxEmail;
    protected RequiredFieldValidator RequiredFieldValidator4;
    protected Label lbl_msg2;
    protected RegularExpressionValidator RegularExpressionValidator1;
    protected Label Label14;
    protected TextBox TextBoxContact;
    protected RequiredFieldValidator RequiredFieldValidator5;
    protected RegularExpressionValidator RegularExpressionValidator2;
    protected TextBox TextBoxOccupation;
    protected RegularExpressionValidator RegularExpressionValidator7;
    protected TextBox TextBoxCompany;
    protected RegularExpressionValidator RegularExpressionValidator8;
    protected Label RefererID;
    protected Label LabelAccountAmount;
    protected LinkButton LinkButton1;
    protected HyperLink AdminHyperLink1;
    protected Button Button1;

    protected void Page_Load(object sender, EventArgs e)
    {
        if (!HttpContext.Current.Request.IsAuthenticated)
        {
            // Anonymous requests go to the login page, and Response.Redirect ends the response
            // here.
            Response.Redirect("~/login.aspx");
        }
        else
        {
            // The form is filled only on the first load; a postback keeps what the user typed, so
            // the click handler saves the edits rather than the stored values.
            if (!Page.IsPostBack)
            {
                string conn = System.Configuration.ConfigurationManager.ConnectionStrings["stockmarketConnectionString"].ConnectionString;
                using SqlConnection myConnection = new SqlConnection(conn);
                // The using declaration above disposes the connection at the end of this if block;
                // the explicit Close further down runs first.
                string sql = "SELECT UserName, FirstName, LastName, Contact,LastLoginDate, EmailAddress, Nationality, Occupation, Company, AccountAmount, ReferalCode FROM [User] where UserName =@username";
                SqlCommand myCommand = new SqlCommand(sql, myConnection);
                myCommand.Parameters.Add("@username", SqlDbType.VarChar).Value = User.Identity.Name.ToString();
                myConnection.Open();

                // The SELECT is run once with ExecuteNonQuery and its result discarded; the data
                // used below comes from Fill.
                myCommand.ExecuteNonQuery();

                DataSet myDataSet = new DataSet();
                SqlDataAdapter myDataAdapter = new SqlDataAdapter(myCommand);
                // The connection is already open, so Fill leaves it open after reading.
                myDataAdapter.Fill(myDataSet);

                LabelUserName.Text = User.Identity.Name.ToString();
                // Rows[0] requires the signed-in user to have a User row; with none, the indexer
                // throws.
                TextBoxFirstName.Text = myDataSet.Tables[0].Rows[0]["FirstName"].ToString();
                TextBoxLastName.Text = myDataSet.Tables[0].Rows[0]["LastName"].ToString();
                // Nationality has to match a value in the Country list, because setting
                // SelectedValue to one the list lacks throws.
                Country.SelectedValue = myDataSet.Tables[0].Rows[0]["Nationality"].ToString();
                TextBoxEmail.Text = myDataSet.Tables[0].Rows[0]["EmailAddress"].ToString();
                TextBoxContact.Text = myDataSet.Tables[0].Rows[0]["Contact"].ToString();
                TextBoxOccupation.Text = myDataSet.Tables[0].Rows[0]["Occupation"].ToString();
                TextBoxCompany.Text = myDataSet.Tables[0].Rows[0]["Company"].ToString();
                LabelAccountAmount.Text = myDataSet.Tables[0].Rows[0]["AccountAmount"].ToString();
                RefererID.Text = myDataSet.Tables[0].Rows[0]["ReferalCode"].ToString();
                myConnection.Close();

                // The cast yields null when the session key is missing, which is unequal to
                // "admin" and hides the link.
                string ut = (string)Session["Userfield"];
                if (ut == "admin")
                {
                    AdminHyperLink1.Visible = true;
                }
                else
                {
                    AdminHyperLink1.Visible = false;
                }
            }
        }
    }
    protected void Button1_Click(object sender, EventArgs e)
    {
        string conn = ConfigurationManager.ConnectionStrings["stockmarketConnectionString"].ConnectionString;
        SqlConnection myConnection = new SqlConnection(conn);
        try
        {
            // lbl_msg2 carries the email-conflict message and is hidden at the start of each save.
            lbl_msg2.Visible = false;
            myConnection.Open();
            // First check: whether the typed email, trimmed, is already the one stored on this
            // user's row.
            string email = "select EmailAddress from [User] where EmailAddress=@email and UserName=@username";
            SqlCommand myCommand = new SqlCommand(email, myConnection);
            myCommand.Parameters.Add("@email", SqlDbType.VarChar).Value = TextBoxEmail.Text.Trim();
            myCommand.Parameters.Add("@username", SqlDbType.VarChar).Value = User.Identity.Name.Trim();
            SqlDataReader myReader = myCommand.ExecuteReader();
            // An unchanged email is saved at once, without looking at other users.
            if(myReader.HasRows == true)
            {
                myReader.Close();
                // Every editable field is overwritten from the form; UserName is only the key and
                // is not changed.
                string queryString = "Update [User] set FirstName=@firstname,LastName=@lastname" +
                    ",EmailAddress=@email,Nationality=@nationality,Contact=@contact" +
                    ",Occupation=@occupation,Company=@company" +
                    " where UserName =@username";
                SqlCommand queryCommand = new SqlCommand(queryString, myConnection);
                queryCommand.Parameters.Add("@firstname", SqlDbType.VarChar).Value = TextBoxFirstName.Text.Trim();
                queryCommand.Parameters.Add("@lastname", SqlDbType.VarChar).Value = TextBoxLastName.Text.Trim();
                queryCommand.Parameters.Add("@email", SqlDbType.VarChar).Value = TextBoxEmail.Text.Trim();
                queryCommand.Parameters.Add("@nationality", SqlDbType.VarChar).Value = Country.SelectedValue.ToString();
                queryCommand.Parameters.Add("@contact", SqlDbType.VarChar).Value = TextBoxContact.Text.Trim();
                queryCommand.Parameters.Add("@occupation", SqlDbType.VarChar).Value = TextBoxOccupation.Text.Trim();
                queryCommand.Parameters.Add("@company", SqlDbType.VarChar).Value = TextBoxCompany.Text.Trim();
                queryCommand.Parameters.Add("@username", SqlDbType.VarChar).Value = User.Identity.Name.Trim();
                queryCommand.ExecuteNonQuery();
                lbl_msg2.Visible = false;
                // Success writes an alert script that then sends the browser to UserProfile.aspx.
                Response.Write("<script language='javascript'>alert('Updated Profile Record Successful.');window.location.href='UserProfile.aspx'</script>");

            }
            else
            {
                // Second check: the email differs from the user's own, so any row with it belongs
                // to another account. Example: typing an address stored on another user's row
                // shows "Email already used", and nothing is saved.
                string checkemail = "select EmailAddress from [User] where EmailAddress=@email";
                SqlCommand checkemailCommand = new SqlCommand(checkemail, myConnection);
                checkemailCommand.Parameters.Add("@email", SqlDbType.VarChar).Value = TextBoxEmail.Text.Trim();
                // The first reader has to be closed before the next command runs on this
                // connection.
                myReader.Close();
                myReader = checkemailCommand.ExecuteReader();
                // In this branch the reader stays open until the finally closes the connection.
                if (myReader.HasRows == true)
                {
                    lbl_msg2.Visible = true;
                    lbl_msg2.Text = "Email already used";
                }
                else
                {
                    myReader.Close();
                    // Same update as in the first branch, run once the address is known to be
                    // unused by any row.
                    string queryString = "Update [User] set FirstName=@firstname, LastName=@lastname" +
                    ",EmailAddress=@email, Nationality=@nationality,Contact=@contact,Occupation=" 
                    + "@occupation,Company=@company where UserName =@username";
                    SqlCommand queryCommand = new SqlCommand(queryString, myConnection);
                    queryCommand.Parameters.Add("@firstname", SqlDbType.VarChar).Value = TextBoxFirstName.Text.Trim();
                    queryCommand.Parameters.Add("@lastname", SqlDbType.VarChar).Value = TextBoxLastName.Text.Trim();
                    queryCommand.Parameters.Add("@email", SqlDbType.VarChar).Value = TextBoxEmail.Text.Trim();
                    queryCommand.Parameters.Add("@nationality", SqlDbType.VarChar).Value = Country.SelectedValue.ToString();
                    queryCommand.Parameters.Add("@contact", SqlDbType.VarChar).Value = TextBoxContact.Text;
                    queryCommand.Parameters.Add("@occupation", SqlDbType.VarChar).Value = TextBoxOccupation.Text.Trim();
                    queryCommand.Parameters.Add("@company", SqlDbType.VarChar).Value = TextBoxCompany.Text.Trim();
                    queryCommand.Parameters.Add("@username", SqlDbType.VarChar).Value = User.Identity.Name.Trim();
                    queryCommand.ExecuteNonQuery();
                    lbl_msg2.Visible = false;
                    Response.Write("<script language='javascript'>alert('Updated Profile Record Successful.');window.location.href='UserProfile.aspx'</script>");
                }
            }

        }
        catch (SqlException ex)
        {
            // Only SqlException is rewrapped, with its message appended directly after the fixed
            // text; other exceptions pass up unchanged.
            string errMsg = "Error in Updating user";
            errMsg += ex.Message;
            throw new Exception(errMsg);
        }
        finally
        {
            // Closes the connection on every path, including after the rethrow.
            myConnection.Close();
        }
    }
}
