/*
 * Shows a FAQ as a three-level tree of categories, questions and answers, and lets the user search
 * questions and answers by text. Each level is filled from the database only when its parent node
 * is expanded. TreeView1_TreeNodePopulate picks the loader by node depth, and each loader builds a
 * parameterized query and runs it through RunQuery. The search handler walks the tree to expand
 * matching questions and collapse the rest.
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

public class FAQ2 : System.Web.UI.Page
{
    protected SqlDataSource SqlDataSource1;
    protected Label Label1;
    protected TextBox txtSearchString;
    protected Button Button1;
    protected TreeView TreeView1;
    protected Label labelStatus;

    protected void Page_Load(object sender, EventArgs e)
    {
    }
    protected void TreeView1_TreeNodePopulate(object sender, TreeNodeEventArgs e)
    {
        // Nodes that already have children are left alone, so each node is queried at most once.
        if (e.Node.ChildNodes.Count == 0)
        {
            // Depth 0 is the root and receives categories; depth 1 is a category and receives its
            // questions; depth 2 is a question and receives its answer. Deeper nodes are ignored.
            switch (e.Node.Depth)
            {
                case 0:
                    PopulateCategory(e.Node);
                    break;
                case 1:
                    PopulateQuestion(e.Node);
                    break;
                case 2:
                    PopulateAnswer(e.Node);
                    break;
                default:
                    break;
            }
        }
    }

    private void PopulateCategory(TreeNode node)
    {
        SqlCommand sqlQuery = new SqlCommand("SELECT DISTINCT Question.CategoryID, Category.CategoryName " +
                                             "FROM Category INNER JOIN Question " +
                                             "ON Category.CategoryID = Question.CategoryID " +
                                             "ORDER BY Question.CategoryID");
        DataSet categoryDataSet = RunQuery(sqlQuery);
        if (categoryDataSet.Tables.Count > 0)
        {
            foreach (DataRow dr in categoryDataSet.Tables[0].Rows)
            {
                TreeNode childnode = new TreeNode(dr["CategoryName"].ToString());
                // Category nodes populate on demand, and clicking one expands it rather than
                // selecting it.
                childnode.PopulateOnDemand = true;
                childnode.SelectAction = TreeNodeSelectAction.Expand;

                node.ChildNodes.Add(childnode);
            }
        }
    }
    private void PopulateQuestion(TreeNode node)
    {
        SqlCommand sqlQuery = new SqlCommand("SELECT DISTINCT Question.CategoryID, Category.CategoryName, Question.Question " +
                                             "FROM Category INNER JOIN Question " +
                                             "ON Category.CategoryID = Question.CategoryID " +
                                             "WHERE CategoryName = @categoryname " +
                                             "ORDER BY Question.CategoryID");

        // node.Value is the category name: the node was built from text only, so its Value falls
        // back to its Text.
        sqlQuery.Parameters.Add("@categoryname", SqlDbType.VarChar).Value = node.Value;

        DataSet questionDataSet = RunQuery(sqlQuery);
        if (questionDataSet.Tables.Count > 0)
        {
            foreach (DataRow dr in questionDataSet.Tables[0].Rows)
            {
                TreeNode childnode = new TreeNode(dr["Question"].ToString());
                childnode.PopulateOnDemand = true;
                // Question nodes also populate on demand, so their answer is loaded when they are
                // expanded.
                childnode.SelectAction = TreeNodeSelectAction.None;
                node.ChildNodes.Add(childnode);
            }
        }
    }
    private void PopulateAnswer(TreeNode node)
    {
        SqlCommand sqlQuery = new SqlCommand("SELECT Answer " +
                                             "FROM Question " +
                                             "WHERE Question = @question ");

        // The match is on the full question text taken from the node, so every Question row with
        // exactly that text contributes an answer node.
        sqlQuery.Parameters.Add("@question", SqlDbType.VarChar).Value = node.Value;

        DataSet questionDataSet = RunQuery(sqlQuery);
        if (questionDataSet.Tables.Count > 0)
        {
            foreach (DataRow dr in questionDataSet.Tables[0].Rows)
            {
                TreeNode childnode = new TreeNode(dr["Answer"].ToString());
                // Answer nodes are leaves, and no further population is requested for them.
                childnode.PopulateOnDemand = false;
                childnode.SelectAction = TreeNodeSelectAction.None;
                node.ChildNodes.Add(childnode);
            }
        }
    }
    /// <summary>
    /// Fill opens the closed connection itself and closes it again. On any failure the status label
    /// is set and the DataSet comes back with no tables, which is why each caller checks
    /// Tables.Count before reading.
    /// </summary>
    private DataSet RunQuery(SqlCommand sqlQuery)
    {
        string conn = ConfigurationManager.ConnectionStrings["stockmarketConnectionString"].ConnectionString;
        using (SqlConnection myConnection = new SqlConnection(conn))
        {
            SqlDataAdapter myCommand = new SqlDataAdapter();
            myCommand.SelectCommand = sqlQuery;
            sqlQuery.Connection = myConnection;

            DataSet myDataSet = new DataSet();

            try
            {
                myCommand.Fill(myDataSet);
            }
            catch 
            {
                // The exception details are dropped; only this fixed message is shown.
                labelStatus.Text = "Unable to connect to SQL Server.";
            }
            finally
            {
                myConnection.Close();
            }
            return myDataSet;
        }
    }
    protected void Button1_Click(object sender, EventArgs e)
    {
        TreeView tv = this.TreeView1;

        // Expands every node before the walk; the walk below only reads children that are present
        // in the tree.
        tv.ExpandAll();

        string searchstring = txtSearchString.Text.ToLower();
        string questionstring = string.Empty;
        string answerstring = string.Empty;
        string categorystring = string.Empty;

        // Nodes[0] is the root, so its children are categories, their children are questions, and
        // each question's first child is read as its answer. The walk needs the root to have at
        // least one category and every question to have at least one child, or the indexers throw.
        TreeNode category = tv.Nodes[0];
        TreeNode questionnode = tv.Nodes[0].ChildNodes[0];

        for (int i = 0; i < category.ChildNodes.Count; i++)
        {
            questionnode = tv.Nodes[0].ChildNodes[i];

            for (int q = 0; q < questionnode.ChildNodes.Count; q++)
            {

                questionstring = questionnode.ChildNodes[q].Value.ToLower();
                answerstring = questionnode.ChildNodes[q].ChildNodes[0].Value.ToLower();

                // A case-insensitive substring test on both texts after lowering. Example:
                // "Margin" becomes "margin", so "What is Margin Call?" is expanded, while a
                // question that mentions it in neither text is collapsed. An empty search string
                // is contained in every text, so it expands all questions.
                if (questionstring.Contains(searchstring) || answerstring.Contains(searchstring))
                    questionnode.ChildNodes[q].Expand();
                else
                    questionnode.ChildNodes[q].Collapse();

            }
        }
    }
}
