/*
 * Shows the signed-in user's profile. Visitors who are not signed in go to login. On the first
 * load, the User row whose UserName equals the identity name is read and its fields are copied
 * into labels. The admin link is visible only when Session["Userfield"] is "admin".
 */
using System;
using System.Configuration;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;

public partial class UserProfile : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!HttpContext.Current.Request.IsAuthenticated)
        {
            Response.Redirect("~/login.aspx");
        }
        else
        {
            // The query and label filling happen only on the first request, not on postbacks.
            if (!Page.IsPostBack)
            {
                String strConnString = ConfigurationManager.ConnectionStrings["stockmarketConnectionString"].ConnectionString;
                using SqlConnection DatabaseConnection = new SqlConnection(strConnString);

                String strSQL1 = "SELECT UserName, FirstName, LastName, Contact,LastLoginDate, EmailAddress, Nationality, Occupation, Company, AccountAmount, ReferalCode FROM [User] where UserName = @UserName";
                SqlCommand DatabaseCommand = new SqlCommand(strSQL1, DatabaseConnection);
                // The lookup uses the forms identity name, so the profile shown is the signed-in
                // account's own row.
                DatabaseCommand.Parameters.AddWithValue("@UserName", User.Identity.Name);

                DatabaseConnection.Open();
                DatabaseCommand.ExecuteNonQuery();
                DataSet ds = new DataSet();

                SqlDataAdapter sda = new SqlDataAdapter(DatabaseCommand);
                // Fill runs the query again. An unmatched name leaves the table empty, and the
                // Rows[0] reads below then throw.
                sda.Fill(ds);

                Label1.Text = ds.Tables[0].Rows[0]["Username"].ToString();
                Label2.Text = ds.Tables[0].Rows[0]["FirstName"].ToString();
                Label3.Text = ds.Tables[0].Rows[0]["LastName"].ToString();
                Label4.Text = ds.Tables[0].Rows[0]["Nationality"].ToString();
                Label6.Text = ds.Tables[0].Rows[0]["EmailAddress"].ToString();
                Label7.Text = ds.Tables[0].Rows[0]["Contact"].ToString();
                Label8.Text = ds.Tables[0].Rows[0]["Occupation"].ToString();
                Label9.Text = ds.Tables[0].Rows[0]["Company"].ToString();
                Label10.Text = ds.Tables[0].Rows[0]["AccountAmount"].ToString();
                Label111.Text = ds.Tables[0].Rows[0]["ReferalCode"].ToString();

                DatabaseConnection.Close();

                string usertype;
                // A missing session entry casts to null, which fails the admin test and hides the
                // link.
                usertype = (string)Session["Userfield"];

                if (usertype == "admin")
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

    protected void Button2_Click(object sender, EventArgs e)
    {
       
    }
    protected void Button3_Click(object sender, EventArgs e)
    {
        
    }
    protected void Button1_Click(object sender, EventArgs e)
    {
       
    }
}
