using System;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Data.SqlClient;

namespace ASP
{
    public class global_asax : System.Web.HttpApplication
    {
        void Application_Start(object sender, EventArgs e)
        {
            // Code that runs on application startup
        }

        /// <summary>
        /// Initialised whenever ASP.NET constructs an application instance. If the
        /// "stockmarketConnectionString" entry is missing, the indexer returns null and reading
        /// ConnectionString throws NullReferenceException, so the instance is never created.
        /// </summary>
        string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["stockmarketConnectionString"].ConnectionString;

        void Application_End(object sender, EventArgs e)
        {
            //  Code that runs on application shutdown

        }

        void Application_Error(object sender, EventArgs e)
        {
            // Code that runs when an unhandled error occurs

        }

        void Session_Start(object sender, EventArgs e)
        {
            // Code that runs when a new session is started

        }

        void Session_End(object sender, EventArgs e)
        {
            // Code that runs when a session ends. 
            // Note: The Session_End event is raised only when the sessionstate mode
            // is set to InProc in the Web.config file. If session mode is set to StateServer 
            // or SQLServer, the event is not raised.

        }
       
    }
}
