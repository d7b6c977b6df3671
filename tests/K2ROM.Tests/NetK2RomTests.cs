/*
 * Tests NetK2Rom.CreateProcess, which takes the server, project, process, folio and
 * comma-separated field names and values, and reports success as a bool. The constructor
 * re-exports Orders so that the newest Sales\Order sends Approve to the OS account, whose worklist
 * m_Os then reads. Both tests count open TCP connections to the server before and after, to check
 * that CreateProcess leaves none behind.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using CSharp_NetK2Rom;
using SourceCode.K2ROM;
using Xunit;

namespace K2ROM.Tests
{
    /// <summary>
    /// Job 11: NetK2Rom.CreateProcess, whose Order starts on the OS account's ASP list.
    /// </summary>
    public class NetK2RomTests : ServerTest
    {
        /// <summary>
        /// Connection for the OS account, used to export the routed Orders and to read the
        /// resulting worklist.
        /// </summary>
        Connection m_Os;

        public NetK2RomTests()
        {
            m_Os = new Connection();
            m_Os.Open(m_Server);
            // Only the quoted "clerk" in Approve's Destination is replaced; the export adds a
            // newer version, which CreateProcess is expected to start.
            m_Os.Export(Orders.Replace("\"clerk\"", "\"" + Environment.UserName + "\""));
        }

        NetK2Rom Rom(string names, string values)
        {
            NetK2Rom rom = new NetK2Rom();
            rom.Server = m_Server;
            rom.Project = "Sales";
            rom.Process = "Order";
            rom.Folio = "";
            // Names and values are paired by position and, as the tests pass them, end with a
            // trailing comma, for example "Amount,Note," with "12,hello,".
            rom.DataFieldsCommaDelStrNames = names;
            rom.DataFieldsCommaDelStrValues = values;
            return rom;
        }

        /// <summary>
        /// The client ends of the connections to the server that are still open.
        /// </summary>
        int OpenConnections()
        {
            int port = int.Parse(m_Server.Split(':')[1]);
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Count(c => c.RemoteEndPoint.Port == port && c.State == TcpState.Established);
        }

        [Fact]
        public void CreateProcessStartsAnInstanceWithTheFields()
        {
            NetK2Rom rom = Rom("Amount,Note,", "12,hello,");
            int open = OpenConnections();
            Assert.True(rom.CreateProcess());
            Assert.Equal(open, OpenConnections());
            WorklistItem item = m_Os.OpenWorklist("ASP")[0];
            Assert.Equal(item.Data, rom.Data);
            // rom.Data must equal the new item's Data, which is Approve's page with the serial
            // appended.
            Assert.StartsWith("approve.asp?SN=", rom.Data);
            Assert.Equal(12, item.ProcessInstance.DataFields["Amount"].Value);
            Assert.Equal("hello", item.ProcessInstance.DataFields["Note"].Value);
            // Folio is set to "" in Rom, so a non-empty folio shows that one was supplied for the
            // new instance.
            Assert.NotEqual("", item.ProcessInstance.Folio);
        }

        [Fact]
        public void CreateProcessReturnsFalseOnAnUnknownField()
        {
            int open = OpenConnections();
            // Missing is not a field of Order: the call must return false, leave no connection
            // open and start nothing on the OS account's list.
            Assert.False(Rom("Amount,Missing,", "12,x,").CreateProcess());
            Assert.Equal(open, OpenConnections());
            Assert.Equal(0, m_Os.OpenWorklist("ASP").Count);
            NetK2Rom down = Rom("Amount,", "12,");
            // With no server expected at this address, CreateProcess must still return false
            // rather than throw.
            down.Server = "127.0.0.1:1";
            Assert.False(down.CreateProcess());
        }
    }
}
