/*
 * Holds one share's name, date, open, high, low, close prices and movement text, returned as web
 * method results.
 */
using System.Xml.Serialization;
using System.Web;

public class Stock
{
	public Stock()
	{
	}
    public string Name { get; set; }
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public string Movement { get; set; }
    public string Date { get; set; }
}
