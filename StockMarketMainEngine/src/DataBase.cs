/*
 * Runs the stock market game's database calls against one SqlConnection built from the
 * "stockmarketConnectionString" entry in the application config. Each public method builds a new
 * command on that connection, opens the connection only when it is not already open, executes a
 * stored procedure or a text query, and closes the connection again in its finally block. Results
 * come back as a DataSet holding one named table ("sharegraph", "gamestatus" or "games"), as a
 * single int, or not at all for the procedures that only change data. The command, adapter and
 * dataset fields are replaced on every call, so calls on one instance share them along with the
 * single connection. Any exception goes back to the caller after the connection has been closed.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Data;

public class DataBase
{
    //
    // Private attributes
    //

    private SqlConnection mySqlConnection;
    /// <summary>
    /// Replaced by a new command on each public call, so it only ever holds the command of the most
    /// recent call.
    /// </summary>
    private SqlCommand mySqlCommand;
    private SqlDataAdapter mySqlDataAdapter;
    /// <summary>
    /// Only GetSharePlotGraph stores its result here; the other queries build and return local
    /// DataSets.
    /// </summary>
    private DataSet myDataSet;

    //
    // Public constructor and methods
    //

    // This constructor sets up the connection object, but doesn't open it yet
    public DataBase()
    {
        // If the config has no entry under this name, the indexer yields null and reading
        // ConnectionString throws a NullReferenceException.
        string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["stockmarketConnectionString"].ConnectionString;
        // Creating the SqlConnection does not contact the server; each public method opens and
        // closes it.
        mySqlConnection = new SqlConnection(connectionString);
    }


    /// <summary>
    /// Fills a table named "sharegraph" with whatever rows the GetSharePlotGraph procedure returns
    /// for one share symbol in one game; the game ID is sent as a string.
    /// </summary>
    public DataSet GetSharePlotGraph(String shareSymbol, String gameId)
    {
        try
        {
            mySqlCommand = mySqlConnection.CreateCommand();
            mySqlCommand.CommandText = "GetSharePlotGraph";
            mySqlCommand.CommandType = CommandType.StoredProcedure;
            // Create parameters
            mySqlCommand.Parameters.AddWithValue("@ShareSymbol", shareSymbol);
            mySqlCommand.Parameters.AddWithValue("@GameID", gameId);
            // Perform the query and return the results in a datatable
            mySqlDataAdapter = new SqlDataAdapter();
            mySqlDataAdapter.SelectCommand = mySqlCommand;
            myDataSet = new DataSet();
            // Because the connection is already open when Fill runs, Fill leaves it open, and the
            // finally block below is what closes it.
            OpenConnection();
            mySqlDataAdapter.Fill(myDataSet, "sharegraph");
        }
        catch (SqlException se)
        {
            throw se;
        }
        catch (Exception e)
        {
            throw e;
        }
        finally
        {
            // Runs on success and on failure alike, so the connection is closed again when the
            // call returns or throws.
            CloseConnection();
        }

        return myDataSet;
    }

    /// <summary>
    /// Returns the first column of the first row that GetGameElapsedSpeed returns for the game, or
    /// 0 when it returns no rows.
    /// </summary>
    public int GetGameElapsedSpeed(String gameId)
    {
     int elapsedSpeed = 0;
        try
        {
            mySqlCommand = mySqlConnection.CreateCommand();
            mySqlCommand.CommandText = "GetGameElapsedSpeed";
            mySqlCommand.CommandType = CommandType.StoredProcedure;
            // Create parameters
            mySqlCommand.Parameters.AddWithValue("@GameID", gameId);

            OpenConnection();
            SqlDataReader myDataReader = mySqlCommand.ExecuteReader();
          
            // Only the first row is read; GetInt32 throws if that column is NULL or not an int.
            if (myDataReader.Read()) elapsedSpeed = myDataReader.GetInt32(0);

            myDataReader.Dispose();
            myDataReader.Close();
          
        }
        catch (SqlException se)
        {
            throw se;
        }
        catch (Exception e)
        {
            throw e;
        }
        finally
        {
            CloseConnection();
        }
        return elapsedSpeed;
    }

    /// <summary>
    /// Runs SimulateWeeklySharePrice for one game; it returns nothing, and all of its effects stay
    /// in the database.
    /// </summary>
    public void UpdateShareSimulation(int gameID)
    {
        try
        {
        mySqlCommand = mySqlConnection.CreateCommand();
        mySqlCommand.CommandText = "SimulateWeeklySharePrice";
        mySqlCommand.CommandType = CommandType.StoredProcedure;
        // Create parameters
        mySqlCommand.Parameters.AddWithValue("@GameID", gameID);

        OpenConnection();
        mySqlCommand.ExecuteNonQuery();
        }
        catch (SqlException se)
        {
            throw se;
        }
        catch (Exception e)
        {
            throw e;
        }
        finally
        {
            CloseConnection();
        }
    }

    /// <summary>
    /// Takes no parameters and returns one "gamestatus" table holding every row the procedure
    /// returns, one per game as Program prints them.
    /// </summary>
    public DataSet GetGameStatus()
    {
        DataSet playerGamesSet;
        try
        {
            mySqlCommand = mySqlConnection.CreateCommand();
            mySqlCommand.CommandText = "GetGameStatus";
            mySqlCommand.CommandType = CommandType.StoredProcedure;

            mySqlDataAdapter = new SqlDataAdapter();
            mySqlDataAdapter.SelectCommand = mySqlCommand;
            playerGamesSet = new DataSet();
            OpenConnection();
            mySqlDataAdapter.Fill(playerGamesSet, "gamestatus");
        }
        catch (SqlException se)
        {
            throw se;
        }
        catch (Exception e)
        {
            throw e;
        }
        finally
        {
            CloseConnection();
        }
        return playerGamesSet;
    }

    /// <summary>
    /// Returns the rows themselves, not a count: GameID and GameElapsedSpeed for every row of Game,
    /// in a table named "games".
    /// </summary>
    public DataSet GetNumberOfGames()
    {
        DataSet resultSet;
        try
        {
            mySqlCommand = mySqlConnection.CreateCommand();
            mySqlCommand.CommandText = @"
            SELECT        
            GameID, GameElapsedSpeed
            FROM            
            Game";
            mySqlCommand.CommandType = CommandType.Text;
            mySqlDataAdapter = new SqlDataAdapter();
            mySqlDataAdapter.SelectCommand = mySqlCommand;
            resultSet = new DataSet();

            OpenConnection();
            //Fills a DataTable with values from the data source.
            mySqlDataAdapter.Fill(resultSet, "games");
            
        }
        catch (SqlException se)
        {
            throw se;
        }
        catch (Exception e)
        {
            throw e;
        }
        finally
        {
            CloseConnection();
        }
        return resultSet;
    }

    

    /// <summary>
    /// Runs the ResetShareSimulation procedure with no parameters and returns nothing.
    /// </summary>
    public void ResetShareSimulation()
    {
        try
        {
            mySqlCommand = mySqlConnection.CreateCommand();
            mySqlCommand.CommandText = "ResetShareSimulation";
            mySqlCommand.CommandType = CommandType.StoredProcedure;
            OpenConnection();
            mySqlCommand.ExecuteNonQuery();  
        }
        catch (SqlException se)
        {
            throw se;
        }
        catch (Exception e)
        {
            throw e;
        }
        finally
        {
            CloseConnection();
        }
    }

    //
    // Private methods
    //

    // This function closes the connection, if necessary
    private void CloseConnection()
    {
        try
        {
            // Close is skipped unless the state is Open, for example when the earlier Open call
            // failed.
            if (mySqlConnection.State == ConnectionState.Open)
                mySqlConnection.Close();
        }
        catch (SqlException se)
        {
            throw se;
        }
        catch (Exception e)
        {
            throw e;
        }
    }

    // This function opens the connection, if necessary.
    private void OpenConnection()
    {
        try
        {
            // Opening a connection that is already open throws InvalidOperationException, so this
            // check lets every method call OpenConnection whatever state the connection is in.
            if (mySqlConnection.State != ConnectionState.Open)
                mySqlConnection.Open();
        }
        catch (SqlException se)
        {
            throw se;
        }
        catch (Exception e)
        {
            throw e;
        }
    }
}
