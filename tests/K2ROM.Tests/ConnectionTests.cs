/*
 * Tests sign-in, process export and versions, and the create, start, open, update and view steps
 * for process instances against a server that ServerTest starts fresh for each test with Orders
 * already exported. Each test signs in with SignIn and checks results by reading the instance
 * back, either through the same object or by reopening it by ID. The last test carries values of
 * every data field type through a start and a reopen, including on-demand fields, and then reads
 * them again after the connection has closed.
 */
using System;
using SourceCode.K2ROM;
using Xunit;

namespace K2ROM.Tests
{
    /// <summary>
    /// Jobs 1-5: sign-in, Export, process instances and field values.
    /// </summary>
    public class ConnectionTests : ServerTest
    {
        [Fact]
        public void SignInCarriesTheUserFromUsersXml()
        {
            // The clerk's details come from the server's user list; clerk names boss as manager,
            // so boss's ManagedUsers lists clerk while clerk's own list is empty.
            User clerk = SignIn("clerk").User;
            Assert.Equal("clerk", clerk.Name);
            Assert.Equal("Order clerk", clerk.Description);
            Assert.Equal("clerk@example.com", clerk.Email);
            Assert.Equal("boss", clerk.Manager);
            Assert.Equal(0, clerk.ManagedUsers.Count);
            Assert.Equal("clerk", SignIn("boss").User.ManagedUsers[0]);
        }

        [Fact]
        public void OpenWithoutConnectionStringSignsInTheOsAccount()
        {
            // Open with only the server and no connection string must sign in the account the test
            // process runs under, compared here with Environment.UserName.
            Connection con = new Connection();
            con.Open(m_Server);
            Assert.Equal(Environment.UserName, con.User.Name);
        }

        [Fact]
        public void UnknownExternalUserIsRefused()
        {
            // The refusal must name the unknown user in its message.
            Assert.Contains("nobody", Assert.ThrowsAny<Exception>(() => SignIn("nobody")).Message);
        }

        [Fact]
        public void CloseEndsTheSession()
        {
            Connection con = SignIn("clerk");
            int id = StartOrder(con, "A", 1, 10).ID;
            con.Close();
            // The ID was valid before Close, so the failure shows that the closed connection
            // refuses further calls.
            Assert.ThrowsAny<Exception>(() => con.ViewProcessInstance(id));
        }

        [Fact]
        public void ExportingAgainAddsAVersion()
        {
            Connection con = SignIn("clerk");
            // Orders again, with Amount's default changed from 0 to 5, becomes version 2 of
            // Sales\Order.
            con.Export(Orders.Replace("Value=\"0\"", "Value=\"5\""));
            // Worked example: version 1 keeps default 0, version 2 gives 5, no version picks the
            // newest (5), and version 3 does not exist. Both backslash and slash are accepted as
            // the folder separator.
            Assert.Equal(0, con.CreateProcessInstance("Sales\\Order", 1).DataFields["Amount"].Value);
            Assert.Equal(5, con.CreateProcessInstance("Sales/Order", 2).DataFields["Amount"].Value);
            Assert.Equal(5, con.CreateProcessInstance("Sales\\Order").DataFields["Amount"].Value);
            Assert.Contains("Sales\\Order version 3", Assert.ThrowsAny<Exception>(() => con.CreateProcessInstance("Sales\\Order", 3)).Message);
        }

        [Fact]
        public void CreateAndStartAProcessInstance()
        {
            Connection con = SignIn("clerk");
            ProcessInstance pi = con.CreateProcessInstance("Sales\\Order");
            // A created instance is New and carries Order's two fields, Amount and Note, before it
            // is started.
            Assert.Equal(ProcInstStatus.New, pi.Status);
            Assert.Equal("Sales\\Order", pi.FullName);
            Assert.Equal(2, pi.DataFields.Count);
            pi.Folio = "F1";
            pi.Priority = 3;
            pi.DataFields["Amount"].Value = "42";
            con.StartProcessInstance(pi);
            // ID, Guid and StartDate are checked only after StartProcessInstance, which must fill
            // them in on the same object.
            Assert.True(pi.ID > 0);
            Assert.Equal(ProcInstStatus.Running, pi.Status);
            Assert.NotEqual(Guid.Empty, pi.Guid);
            Assert.True(pi.StartDate > DateTime.Now.AddMinutes(-1));
            // Creating an instance of an unexported process fails with the full name in the
            // message.
            Assert.Contains("Sales\\Nothing", Assert.ThrowsAny<Exception>(() => con.CreateProcessInstance("Sales\\Nothing")).Message);
        }

        [Fact]
        public void OpenUpdateAndViewAProcessInstance()
        {
            Connection con = SignIn("clerk");
            ProcessInstance pi = con.CreateProcessInstance("Sales\\Order");
            // Assert.Throws requires exactly Exception with this text: Update is refused until the
            // instance has been started.
            Assert.Equal("Process Instance has not been started.", Assert.Throws<Exception>(() => pi.Update()).Message);
            pi.Folio = "F1";
            pi.DataFields["Amount"].Value = 42;
            con.StartProcessInstance(pi);
            // Reopening by ID reads the server's copy, so Folio and Amount show that the start
            // sent them.
            ProcessInstance opened = con.OpenProcessInstance(pi.ID);
            Assert.Equal("F1", opened.Folio);
            Assert.Equal(42, opened.DataFields["Amount"].Value);
            opened.DataFields["Note"].Value = "rush";
            opened.ExpectedDuration = 48;
            // Update must persist both the Note field and ExpectedDuration, which the second
            // reopen confirms.
            opened.Update();
            opened = con.OpenProcessInstance(pi.ID);
            Assert.Equal("rush", opened.DataFields["Note"].Value);
            Assert.Equal(48, opened.ExpectedDuration);
            // ViewProcessInstance yields the name of the current activity; a freshly started Order
            // sits at Approve, its first activity.
            Assert.Equal("Approve", con.ViewProcessInstance(pi.ID));
        }

        [Fact]
        public void FieldsOfEveryTypeTravelBothWaysAndOnDemandOnesAreFetched()
        {
            // types and values are matched by index, and each type gets a plain field and an
            // OnDemand copy, giving sixteen data fields plus one XmlField.
            string[] types = {"Boolean", "Date", "Decimal", "Double", "Integer", "Long", "String", "Binary"};
            object[] values = {true, new DateTime(2026, 12, 13, 10, 30, 0), 12.34m, 1.5, 42, 1L << 40, "text", new byte[] {1, 2, 3}};
            // The XmlField's default is escaped in the XML, so read back it must be "<a/>".
            string xml = "<ProcessSet Folder=\"Lab\"><Process Name=\"Types\"><XmlField Name=\"Doc\" Value=\"&lt;a/&gt;\" OnDemand=\"true\" />";
            foreach (string t in types)
                xml += "<DataField Name=\"" + t + "\" Type=\"" + t + "\" /><DataField Name=\"OnDemand" + t + "\" Type=\"" + t + "\" OnDemand=\"true\" />";
            Connection con = SignIn("clerk");
            con.Export(xml + "</Process></ProcessSet>");

            // A new instance's on-demand fields are fetched by the process and their names.
            ProcessInstance pi = con.CreateProcessInstance("Lab\\Types");
            Assert.Equal("<a/>", pi.XmlFields[0].Value);
            // An unset on-demand Long field reads as 0L, so the default takes the field's type.
            Assert.Equal(0L, pi.DataFields["OnDemandLong"].Value);
            pi.XmlFields[0].Value = "<b/>";
            for (int i = 0; i < types.Length; i++)
            {
                pi.DataFields[types[i]].Value = values[i];
                pi.DataFields["OnDemand" + types[i]].Value = values[i];
            }
            con.StartProcessInstance(pi);

            // A started instance's are fetched by its ID and theirs.
            ProcessInstance opened = con.OpenProcessInstance(pi.ID);
            Assert.Equal("<b/>", opened.XmlFields[0].Value);
            for (int i = 0; i < types.Length; i++)
            {
                // Both plain and on-demand values must come back equal in value and type,
                // including the byte array and the DateTime.
                Assert.Equal(values[i], opened.DataFields[types[i]].Value);
                Assert.Equal(values[i], opened.DataFields["OnDemand" + types[i]].Value);
            }

            // Once fetched, they are not asked for again.
            con.Close();
            // The connection is closed and refuses calls, so these reads only pass if the
            // on-demand values are already held by the instance.
            for (int i = 0; i < types.Length; i++)
                Assert.Equal(values[i], opened.DataFields["OnDemand" + types[i]].Value);
        }
    }
}
