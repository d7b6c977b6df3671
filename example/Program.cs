// Example: deploys a small process set, starts an instance through NetK2Rom as an ASP page would,
// then finishes its item through Connection. Run against the stand-in server:
//   dotnet run --project example -- 127.0.0.1:5252
using System;
using CSharp_NetK2Rom;
using SourceCode.K2ROM;

public class Program
{
    public static int Main(string[] args)
    {
        // Host and port travel together in one string, the form passed both to Connection.Open and
        // to NetK2Rom.Server below.
        string server = args.Length > 0 ? args[0] : "127.0.0.1:5252";
        Connection con = new Connection();
        con.Open(server);
        // Approve goes to the account running this program on the ASP platform, which is what lets
        // the worklist opened below hold the item this run starts.
        con.Export("<ProcessSet Folder=\"Sales\"><Process Name=\"Order\">"
            + "<DataField Name=\"Amount\" Type=\"Integer\" Value=\"0\" /><DataField Name=\"Note\" Type=\"String\" />"
            + "<Activity Name=\"Approve\" Destination=\"" + Environment.UserName + "\" Platform=\"ASP\" Data=\"approve.asp\" />"
            + "<Activity Name=\"Post\" ServerEvent=\"true\" /></Process></ProcessSet>");

        NetK2Rom rom = new NetK2Rom();
        rom.Server = server;
        rom.Project = "Sales";
        rom.Process = "Order";
        rom.Folio = "";
        // Names and values pair up by position and each list ends in a comma; here Amount gets 12
        // and Note gets hello.
        rom.DataFieldsCommaDelStrNames = "Amount,Note,";
        rom.DataFieldsCommaDelStrValues = "12,hello,";
        if (!rom.CreateProcess())
        {
            Console.WriteLine("CreateProcess failed");
            return 1;
        }
        Console.WriteLine("Data: " + rom.Data);

        // Items left by earlier runs stay on the list, so only the one whose Data equals what
        // CreateProcess returned is finished.
        foreach (WorklistItem item in con.OpenWorklist("ASP"))
        {
            if (item.Data == rom.Data)
            {
                item.Finish();
                Console.WriteLine("Process instance " + item.ProcessInstance.ID + " is at: " + con.ViewProcessInstance(item.ProcessInstance.ID));
            }
        }
        con.Close();
        return 0;
    }
}
