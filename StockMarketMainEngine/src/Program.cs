/*
 * Drives the share simulation from a once-a-second timer. Main loads every game and its speed
 * once, then starts a System.Threading.Timer whose ticks run TimerTick on thread-pool threads.
 * Each tick takes the current second of the minute and advances every game whose GameElapsedSpeed
 * divides that second. When at least one game advanced, it prints a header and the status of all
 * games. The game list is never reloaded, so games added after startup are not simulated.
 */
using System;
using System.Threading;
using System.Data.SqlClient;
using System.Data;

namespace StockMarketMainEngine
{
    class Program
    {
        /// <summary>
        /// One DataBase instance, and so one connection, shared by every tick.
        /// </summary>
        static DataBase db;
        public static int elapsedTime;
        /// <summary>
        /// Snapshot of the "games" table taken once in Main and read by every tick.
        /// </summary>
        private static DataTable table;
        private static readonly object ticking = new object();
        static void Main(string[] args)
        {
            db = new DataBase();
            DataSet gameData = db.GetNumberOfGames();
            table = gameData.Tables["games"];
            // A due time of zero makes the first tick fire at once, then one tick per second.
            Timer timer = new Timer(TimerTick, null, TimeSpan.Zero, new TimeSpan(0, 0, 0, 1));
            Console.Read();
            // Keeps the timer reachable until Console.Read returns; a timer that gets
            // garbage-collected stops firing.
            GC.KeepAlive(timer);
        }
       
        public static void TimerTick(object state)
        {
            // a tick that comes while the last one still runs is skipped: they share the connection and fields
            if (!Monitor.TryEnter(ticking)) return;
            try
            {
            DateTime now = System.DateTime.Now;
            // The current second within the minute, from 0 to 59.
            int callBackTime = now.Second;
            // Stays 1 until the header is printed, so the header appears at most once per tick and
            // only when some game advances.
            int isfirst = 1;

              //games 

                     foreach (DataRow eachGame in table.Rows)
                     {

                         // A speed of 0 makes the modulo below throw DivideByZeroException.
                         elapsedTime = Convert.ToInt32(eachGame["GameElapsedSpeed"].ToString());
                     
                                      
                         
                                 // For example, a speed of 15 advances at seconds 0, 15, 30 and
                                 // 45. A speed of 7 advances at 0, 7, …, 56 and then again at 0
                                 // only four seconds later, because the second count wraps each
                                 // minute.
                                 if (callBackTime % elapsedTime == 0)
                                {
                                    if(isfirst == 1){
                                        Console.WriteLine("");
                                        Console.WriteLine("**********************************************");
                                        Console.WriteLine("Server Time:" + now.ToLongTimeString());
                                        Console.WriteLine("");Console.WriteLine("");
                                        isfirst++;
                                    }
                                   update(Convert.ToInt32(eachGame["GameID"].ToString()));
                                }
                }
            
                     //display current gamestatus
                  if (isfirst > 1)
                  {

                      // Status is queried once per tick, after all games due this second have been
                      // updated, so it shows their new dates.
                      DataSet gameStatuses = db.GetGameStatus();
                      DataTable gamestatustable = gameStatuses.Tables["gamestatus"];
                     
                     

                      foreach (DataRow statusRow in gamestatustable.Rows)
                      {
                          Console.WriteLine("---------------------------------------------");
                          Console.WriteLine("Game Name: "+statusRow["GameName"]);
                          Console.WriteLine("Game Current Date: "+statusRow["GameElapsedDate"]); 
                          Console.WriteLine("Game Speed (seconds) : " + statusRow["GameElapsedSpeed"]);
                      }
                  }  
            }
            finally
            {
                // Released in finally so that an exception in one tick cannot block every later
                // tick.
                Monitor.Exit(ticking);
            }
        }

        /// <summary>
        /// Advances the simulation of one game by one step through the shared DataBase instance.
        /// </summary>
        public static void update(int gameId)        
        {
            db.UpdateShareSimulation(gameId);
        }
        
    }
}
