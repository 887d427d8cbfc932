/*
 * Seeds session defaults on first visit: an empty UserName and a GameID of "-1", which other pages
 * cast to string and treat as game settings not yet confirmed.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Web.Script.Serialization;

public partial class _Default : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (Session["UserName"] == null)
        {
            Session["UserName"] = "";
        }

        if (Session["GameID"] == null)
        {
            Session["GameID"] = "-1";
        }


    }
}
