/*
 * Drives the stock history page. Page_Load sends visitors who are not signed in to login and
 * sessions with GameID "-1" to game selection. It then carries the start and end date fields
 * across postbacks in ViewState and writes them back into the browser inputs with a startup
 * script. The company drop-down and the display-type radio list switch the stock grid between a
 * bound data source for "Text Based" and an empty grid plus a client-side drawGraph() call for
 * "Graph"; "Compare" redirects to another page.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
public partial class StockHistory : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!HttpContext.Current.Request.IsAuthenticated)
        {
            Response.Redirect("~/login.aspx");
        }
        else
        {
            if ((String)Session["GameID"] == "-1")
                Response.Redirect("~/GameMode.aspx");
            else
            {
                // On the first pass ViewState has no entry, so the posted txtStartDate value is
                // stored, or an empty string when the form lacks that field. An empty value
                // registers no script.
                if (ViewState["startdate"] == null)
                {
                    if (Request.Form["txtStartDate"] != null)
                        ViewState["startdate"] = Request.Form["txtStartDate"].ToString();
                    else
                        ViewState["startdate"] = "";
                    if ((string)ViewState["startdate"] != "")
                    {
                        // JavaScriptStringEncode escapes quotes and backslashes so the date stays
                        // inside the single-quoted literal that the jQuery call writes into the
                        // input.
                        String cstext = "$('#txtStartDate').val('" + HttpUtility.JavaScriptStringEncode((string)ViewState["startdate"]) + "');";
                        ClientScript.RegisterStartupScript(typeof(string), "text", cstext, true);
                    }
                }
                else
                {
                    if (ViewState["startdate"] != null)
                    {
                        // On later postbacks a posted value replaces the stored one, while a
                        // missing field keeps the previous date.
                        if (Request.Form["txtStartDate"] != null)
                            ViewState["startdate"] = Request.Form["txtStartDate"].ToString();
                        if ((string)ViewState["startdate"] != "")
                        {
                            String cstext = "$('#txtStartDate').val('" + HttpUtility.JavaScriptStringEncode((string)ViewState["startdate"]) + "');";
                            ClientScript.RegisterStartupScript(typeof(string), "text", cstext, true);
                        }
                    }
                }
                if (ViewState["enddate"] == null)
                {
                    if (Request.Form["txtEndDate"] != null)
                    {
                        ViewState["enddate"] = Request.Form["txtEndDate"].ToString();
                    }
                    else
                        ViewState["enddate"] = "";
                    if ((string)ViewState["enddate"] != "")
                    {
                        String cstext = "$('#txtEndDate').val('" + HttpUtility.JavaScriptStringEncode((string)ViewState["enddate"]) + "');";
                        // The distinct keys "text" and "text1" let both date scripts register in
                        // one request. A second registration under the same type and key would be
                        // ignored.
                        ClientScript.RegisterStartupScript(typeof(string), "text1", cstext, true);
                        
                    }
                }
                else
                {
                    if (ViewState["enddate"] != null)
                    {

                        if (Request.Form["txtEndDate"] != null)
                        {
                            ViewState["enddate"] = Request.Form["txtEndDate"].ToString();

                        }
                        if ((string)ViewState["enddate"] != "")
                        {
                            String cstext = "$('#txtEndDate').val('" + HttpUtility.JavaScriptStringEncode((string)ViewState["enddate"]) + "');";
                            ClientScript.RegisterStartupScript(typeof(string), "text1", cstext, true);
                        }
                    }
                }
            }
        }
               
    }
    protected void DropDownListComName_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Selecting index 0 triggers nothing, so no grid or graph is produced for it.
        if (DropDownListComName.SelectedIndex != 0)
        {
            if (RadioButtonListType.SelectedValue.Equals("Text Based"))
            {
                GridViewStockDetails.DataSourceID = "SqlDataSourceStockDetails";
                GridViewStockDetails.DataBind();


            }
            else
            {
               
                // Clearing the data source ID and rebinding empties the grid, so the graph is the
                // only output. The registration check keeps drawGraph() from being added twice in
                // one request.
                GridViewStockDetails.Controls.Clear();
                GridViewStockDetails.DataSourceID = "";
                GridViewStockDetails.DataBind();
                
                if (!ClientScript.IsStartupScriptRegistered("graph"))
                {
                    this.Page.ClientScript.RegisterStartupScript(this.GetType(), 
                                    "graph", "drawGraph();", true);
                }

            }
        }
    }

    protected void RadioButtonListType_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (RadioButtonListType.SelectedValue.Equals("Text Based"))
        {
            GridViewStockDetails.DataSourceID = "SqlDataSourceStockDetails";
            GridViewStockDetails.DataBind();
            // zoom_label is shown only in graph mode.
            zoom_label.Visible = false;

        }
        else if (RadioButtonListType.SelectedValue.Equals("Graph"))
        {
            GridViewStockDetails.Controls.Clear();
            GridViewStockDetails.DataSourceID = "";
            GridViewStockDetails.DataBind();
            if (!ClientScript.IsStartupScriptRegistered("graph"))
            {
                this.Page.ClientScript.RegisterStartupScript(this.GetType(), 
                                "graph", "drawGraph();", true);
            }
            zoom_label.Visible = true;
             
        }
        else if (RadioButtonListType.SelectedValue.Equals("Compare"))
        {
            // Redirect ends this request, so nothing after it runs.
            Response.Redirect("Compare Stock.aspx");
        }
    }
}
