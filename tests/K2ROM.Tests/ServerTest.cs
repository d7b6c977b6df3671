/*
 * Base class for the server tests, giving each test its own HostServer on a free loopback port
 * with the Orders process set exported by clerk. SignIn opens a connection as a named external
 * user, and StartOrder creates, fills and starts a Sales\Order instance.
 */
using System;
using CalrelioServer;
using SourceCode.K2ROM;

namespace K2ROM.Tests
{
    /// <summary>
    /// Each test gets a stand-in server of its own on a free loopback port, with Orders exported.
    /// </summary>
    public abstract class ServerTest
    {
        /// <summary>
        /// Order has Amount (default 0) and Note, then Approve for clerk and Check for boss on the
        /// ASP platform; Batch has only ServerEvent activities, Post then Archive.
        /// </summary>
        protected const string Orders = "<ProcessSet Folder=\"Sales\">"
            + "<Process Name=\"Order\" Priority=\"1\">"
            + "<DataField Name=\"Amount\" Type=\"Integer\" Value=\"0\" /><DataField Name=\"Note\" Type=\"String\" />"
            + "<Activity Name=\"Approve\" Destination=\"clerk\" Platform=\"ASP\" Data=\"approve.asp\"><DataField Name=\"Comment\" Type=\"String\" /></Activity>"
            + "<Activity Name=\"Check\" Destination=\"boss\" Platform=\"ASP\" Data=\"check.asp\" />"
            + "</Process>"
            + "<Process Name=\"Batch\"><DataField Name=\"Amount\" Type=\"Integer\" Value=\"0\" />"
            + "<Activity Name=\"Post\" ServerEvent=\"true\" /><Activity Name=\"Archive\" ServerEvent=\"true\" />"
            + "</Process></ProcessSet>";

        protected readonly string m_Server;

        protected ServerTest()
        {
            // Start(0) asks for a free port and returns the one bound, so parallel tests do not
            // share a server.
            m_Server = "127.0.0.1:" + new HostServer().Start(0);
            // This export is version 1 of both processes; later exports in a test add newer
            // versions.
            SignIn("clerk").Export(Orders);
        }

        protected Connection SignIn(string user)
        {
            Connection con = new Connection();
            // The user is passed in the connection string as "User=name"; names must exist on the
            // server, as UnknownExternalUserIsRefused shows.
            con.Open(m_Server, "User=" + user);
            return con;
        }

        protected ProcessInstance StartOrder(Connection con, string folio, int priority, int amount)
        {
            ProcessInstance pi = con.CreateProcessInstance("Sales\\Order");
            pi.Folio = folio;
            pi.Priority = priority;
            // StartOrder sets folio, priority and Amount before starting, so worklist criteria
            // tests can filter and sort on them.
            pi.DataFields["Amount"].Value = amount;
            con.StartProcessInstance(pi);
            return pi;
        }
    }
}
