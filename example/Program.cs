// Collects a deposit for the sample patient of db/schema.sql, then prints the patient's deposit
// summary and today's collection report. The connection comes from App.config.
using System;
using BLL.Prepay;
using PrePayBLL;

class Program
{
    static void Main()
    {
        // cost, payment type, bank, cheque number, patient ID, memo, admission ID ("0": outpatient), admission flag
        string invoiceNo = PrePay_Main.PrePay("500.00,现金,,,P0001,示例交费,0,0", "0001", "1001");
        Console.WriteLine("Deposit of 500.00 recorded under receipt " + invoiceNo);
        Console.WriteLine("Patient: " + PrePay_Main.GetPatientInfo("P0001", "0", "1001"));
        Console.WriteLine("Balance: " + PrePay_Main.GetLeftFee("P0001", "1001"));
        PrePay_PatList report = new PrePay_PatList(DateTime.Today, DateTime.Today, "0001");
        foreach (Collect row in report.GetCollectFee())
        {
            Console.WriteLine("Collected today by 0001: " + row.PatName + " " + row.CollectFee);
        }
    }
}
