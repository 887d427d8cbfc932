/*
 * Carries a game's start and end dates, both kept as strings.
 */
using System.Web;

public class Game
{
    public Game()
    {
    }
    public string StartDate { get; set; }
    public string EndDate { get; set; }
}
