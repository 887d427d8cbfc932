/*
 * Checks the share simulation engine both as a separate process and through its DataBase methods.
 * The first test starts the engine assembly under mono, waits a little longer than the fastest
 * game's tick interval, then writes a line to its input and expects it to exit with status output
 * printed and the game's date moved on. The second calls UpdateShareSimulation directly. It
 * verifies that one weekly history row is added, continuing from the previous close, and that
 * ResetShareSimulation restores the date and the history.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class EngineTests
{
    /// <summary>
    /// Finds the named game's row in the gamestatus table and returns its simulated date. First
    /// throws if no game has that name.
    /// </summary>
    private static DateTime GameDate(DataBase db, string gameName)
    {
        DataRow row = db.GetGameStatus().Tables["gamestatus"].Rows.Cast<DataRow>().First(r => (string)r["GameName"] == gameName);
        return (DateTime)row["GameElapsedDate"];
    }

    [Fact]
    public void EngineRunMovesTheGamesOnAndPrintsTheirStatus()
    {
        DataBase db = new DataBase();
        // Takes the game with the smallest GameElapsedSpeed, which the engine prints in seconds,
        // so the wait below is as short as possible.
        DataRow fastest = db.GetNumberOfGames().Tables["games"].Rows.Cast<DataRow>().OrderBy(r => (int)r["GameElapsedSpeed"]).First();
        string name = (string)TestDatabase.Scalar("SELECT GameName FROM Game WHERE GameID=@id", "@id", fastest["GameID"]);
        DateTime before = GameDate(db, name);

        string exe = typeof(DataBase).Assembly.Location;
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(exe)
        };
        using (Process engine = Process.Start(start))
        {
            // Example: a speed of 5 sleeps 8 seconds, leaving at least one tick with three seconds
            // to spare.
            Thread.Sleep(((int)fastest["GameElapsedSpeed"] + 3) * 1000);
            engine.StandardInput.WriteLine();
            // ReadToEnd returns only once the engine closes its output, so the whole status log is
            // captured before the exit check.
            string output = engine.StandardOutput.ReadToEnd();
            Assert.True(engine.WaitForExit(10000));
            Assert.Contains("Server Time:", output);
            Assert.Contains("Game Name: " + name, output);
            Assert.Contains("Game Speed (seconds) : " + fastest["GameElapsedSpeed"], output);
        }
        // At least seven days, because one update moves a game a week and more than one tick may
        // have run during the wait.
        Assert.True(GameDate(db, name) >= before.AddDays(7));
    }

    [Fact]
    public void DataBaseCallsSimulateAWeekAndReset()
    {
        DataBase db = new DataBase();
        // Resetting first makes the starting date and the history the same whatever earlier runs
        // left behind.
        db.ResetShareSimulation();
        DataRow game = db.GetNumberOfGames().Tables["games"].Rows[0];
        int gameId = (int)game["GameID"];
        string name = (string)TestDatabase.Scalar("SELECT GameName FROM Game WHERE GameID=@id", "@id", gameId);
        string symbol = (string)TestDatabase.Scalar("SELECT MIN(ShareSymbol) FROM ShareSimulation WHERE GameID=@id", "@id", gameId);
        Assert.Equal((int)game["GameElapsedSpeed"], db.GetGameElapsedSpeed(gameId.ToString()));
        DateTime start = GameDate(db, name);
        DataTable history = db.GetSharePlotGraph(symbol, gameId.ToString()).Tables["sharegraph"];

        db.UpdateShareSimulation(gameId);

        Assert.Equal(start.AddDays(7), GameDate(db, name));
        DataTable after = db.GetSharePlotGraph(symbol, gameId.ToString()).Tables["sharegraph"];
        Assert.Equal(history.Rows.Count + 1, after.Rows.Count);
        DataRow week = after.Rows[after.Rows.Count - 1];
        Assert.Equal(start.AddDays(7), (DateTime)week["HistoryDate"]);
        // The new week opens at the previous week's close, so the series stays continuous.
        Assert.Equal(history.Rows[history.Rows.Count - 1]["CloseValue"], week["OpenValue"]);

        db.ResetShareSimulation();
        Assert.Equal(start, GameDate(db, name));
        // After the reset, the history has its original row count again, so the added week is
        // gone.
        Assert.Equal(history.Rows.Count, db.GetSharePlotGraph(symbol, gameId.ToString()).Tables["sharegraph"].Rows.Count);
    }
}
