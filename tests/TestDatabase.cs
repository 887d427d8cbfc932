using System.Configuration;
using System.Data.SqlClient;
using Xunit;

// The tests change shared rows (the settings, the games' dates): they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Reads and sets rows directly, for what a test can't arrange through the pages.
public static class TestDatabase
{
    /// <summary>
    /// The arguments are name/value pairs, and an odd count throws IndexOutOfRangeException. Each
    /// call opens its own connection. The result is the first column of the first row, or null when
    /// there is no result set, as with UPDATE.
    /// </summary>
    public static object Scalar(string sql, params object[] namesAndValues)
    {
        using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["stockmarketConnectionString"].ConnectionString))
        {
            SqlCommand cmd = new SqlCommand(sql, conn);
            for (int i = 0; i < namesAndValues.Length; i += 2)
                cmd.Parameters.AddWithValue((string)namesAndValues[i], namesAndValues[i + 1]);
            conn.Open();
            return cmd.ExecuteScalar();
        }
    }
}
