using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using System.Data.SqlClient;

public partial class CompareStock : System.Web.UI.Page
{
    //Compare Button functionality
    protected void Compare_Button_Click(object sender, EventArgs e)
    {
        // Hidden up front so an invalid selection leaves the zoom hint off.
        zoom_label.Visible = false;
        //Counter for how many stocks the user has selected.
        int stockCounter;

        //Check that the user has selected between 1 and 4 stocks.
        stockCounter = SharesListBox.GetSelectedIndices().Count();

        // Clear any error left from the previous postback before validating again.
        ErrorLabel.Text = "";
        ErrorLabel.Visible = false;
        // Valid range is 1 to 4 stocks inclusive. No selection, or five or more, shows the error
        // instead.
        if (stockCounter <= 4 && stockCounter > 0)
        {
            //If the selection is valid, zoom is available
            zoom_label.Visible = true;
            //Display the graph
            if (!ClientScript.IsStartupScriptRegistered("graph"))
            {
                // The key "graph" lets drawGraph() be registered only once per request.
                this.Page.ClientScript.RegisterStartupScript(this.GetType(), "graph", "drawGraph();", true);
            }
        }
        //If Stock users select is empty or bigger than 4, show error
        else
        {
            ErrorLabel.Visible = true;
            ErrorLabel.Text = "Invalid Selection";
        }
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        //Only allow logged in users to be able to access this page
        if (!HttpContext.Current.Request.IsAuthenticated)
        {
            // Response.Redirect ends the response by default, so the session checks below are
            // skipped.
            Response.Redirect("~/login.aspx");
        }
        //User has not yet confirmed their game settings
        else if (((string)Session["GameID"] == "-1"))
            Response.Redirect("~/GameMode.aspx");
        else
        {
            // First request: store the posted date, or "" if absent, so ViewState holds a string
            // afterwards.
            if (this.ViewState["startdate"] == null)
            {
                if (Request.Form["txtStartDate"] != null)
                    this.ViewState["startdate"] = Request.Form["txtStartDate"].ToString();
                else
                    this.ViewState["startdate"] = "";

                //Persistence Control
                if ((string)this.ViewState["startdate"] != "")
                {
                    // JavaScriptStringEncode escapes quotes so the posted text stays inside the
                    // single-quoted JS literal.
                    string fn = "$('#txtStartDate').val('" + HttpUtility.JavaScriptStringEncode((string)this.ViewState["startdate"]) + "');";

                    // Add event to JS text
                    ClientScript.RegisterStartupScript(typeof(string), "text", fn, true);
                }
            }
            else
            {
                if (this.ViewState["startdate"] != null)
                {
                    // Overwrite only when the field was posted; otherwise the stored date is
                    // restored.
                    if (Request.Form["txtStartDate"] != null)
                        this.ViewState["startdate"] = Request.Form["txtStartDate"].ToString();

                    //Persistence Control
                    if ((string)this.ViewState["startdate"] != "")
                    {
                        string fn = "$('#txtStartDate').val('" + HttpUtility.JavaScriptStringEncode((string)this.ViewState["startdate"]) + "');";

                        // Add event to JS text
                        ClientScript.RegisterStartupScript(typeof(string), "text", fn, true);
                    }
                }
            }

            //For End date
            if (this.ViewState["enddate"] == null)
            {
                if (Request.Form["txtEndDate"] != null)
                {
                    this.ViewState["enddate"] = Request.Form["txtEndDate"].ToString();
                }
                else
                    this.ViewState["enddate"] = "";

                //Persistence Control
                if ((string)this.ViewState["enddate"] != "")
                {
                    string fn = "$('#txtEndDate').val('" + HttpUtility.JavaScriptStringEncode((string)this.ViewState["enddate"]) + "');";

                    // Add event to JS text
                    ClientScript.RegisterStartupScript(typeof(string), "text1", fn, true);
                }
            }
            else
            {
                if (this.ViewState["enddate"] != null)
                {
                    if (Request.Form["txtEndDate"] != null)
                    {
                        this.ViewState["enddate"] = Request.Form["txtEndDate"].ToString();
                    }

                    //Persistence Control
                    if ((string)this.ViewState["enddate"] != "")
                    {
                        string fn = "$('#txtEndDate').val('" + HttpUtility.JavaScriptStringEncode((string)this.ViewState["enddate"]) + "');";

                        // Add event to JS text
                        ClientScript.RegisterStartupScript(typeof(string), "text1", fn, true);

                    }
                }
            }
        }


    }
}
