/*
 * Holds one trade's buy side and sell side, each as a date string, a quantity, a value and a
 * total.
 */
using System.Web;

public class Transaction
{
    public Transaction()
    {
    }
    public int TransactionID { get; set; }
    public string BuyDate { get; set; }
    public int BuyQuantity { get; set; }
    public double BuyValue { get; set; }
    public double BuyTotal { get; set; }
    public string SellDate { get; set; }
    public int SellQuantity { get; set; }
    public double SellValue { get; set; }
    public double SellTotal { get; set; }
}
