/*
 * Redirects to the login page after the login status control logs out.
 */
using System;
using System.Web;
using System.Web.UI;

public partial class SiteMaster : System.Web.UI.MasterPage
{
    protected void LoginStatus1_LoggedOut(object sender, EventArgs e)
    {
        Response.Redirect("Login.aspx");
    }
}
