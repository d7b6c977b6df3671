/*
 * Tests worklists, worklist criteria, single worklist items and their actions, and server items.
 * Each test starts Orders through StartOrder, so Approve items land on clerk's ASP list. A serial
 * is the instance ID, an underscore and a number that rises with each activity the instance
 * reaches, as UpdateFinishAndGoBackToAnActivity traces from _1 to _3.
 */
using System;
using System.Linq;
using SourceCode.K2ROM;
using Xunit;

namespace K2ROM.Tests
{
    /// <summary>
    /// Jobs 6-10: worklists, criteria, worklist items and their actions, server items.
    /// </summary>
    public class WorklistTests : ServerTest
    {
        [Fact]
        public void OpenAndRefreshAWorklist()
        {
            Connection clerk = SignIn("clerk");
            ProcessInstance first = StartOrder(clerk, "A", 1, 10);
            StartOrder(clerk, "B", 1, 20);
            Worklist wl = clerk.OpenWorklist("ASP");
            // Both orders sit at Approve for clerk, so clerk's ASP list holds two items, in start
            // order here.
            Assert.Equal(2, wl.Count);
            Assert.Equal(first.ID + "_1", wl[0].SerialNumber);
            // Data is Approve's page with "?SN=" and the serial appended.
            Assert.Equal("approve.asp?SN=" + first.ID + "_1", wl[0].Data);
            Assert.Equal(WorklistStatus.Available, wl[0].Status);
            Assert.Equal("B", wl[1].ProcessInstance.Folio);
            Assert.Equal(0, clerk.OpenWorklist("Other").Count);
            // boss, as clerk's manager, may open clerk's list; clerk opening boss's list is
            // refused with boss named.
            Assert.Equal(2, SignIn("boss").OpenWorklist("ASP", "clerk").Count);
            Assert.Contains("boss", Assert.ThrowsAny<Exception>(() => clerk.OpenWorklist("ASP", "boss")).Message);

            StartOrder(clerk, "C", 1, 30);
            wl[0].Finish();
            wl.Refresh();
            // C is added and A finished before Refresh, so the list must now hold B and C; folios
            // are sorted because item order is not checked.
            Assert.Equal(new[] {"B", "C"}, wl.Cast<WorklistItem>().Select(w => w.ProcessInstance.Folio).OrderBy(f => f));
        }

        [Fact]
        public void OpenAWorklistByCriteria()
        {
            Connection clerk = SignIn("clerk");
            StartOrder(clerk, "Small", 1, 50);
            StartOrder(clerk, "Big", 2, 200);
            StartOrder(clerk, "VIP order", 5, 10);
            StartOrder(clerk, "Huge", 3, 300);
            WorklistCriteria wc = new WorklistCriteria();
            wc.Platform = "ASP";
            // Worked example: Amount above 100 or folio like "VIP%" matches Big, VIP order and
            // Huge; sorted by priority descending that is VIP order (5), Huge (3), Big (2).
            wc.AddFilterField(WCLogical.And, WCField.ProcessData, "Amount", WCCompare.Greater, 100);
            wc.AddFilterField(WCLogical.Or, WCField.ProcessFolio, WCCompare.Like, "VIP%");
            wc.AddSortField(WCField.ProcessPriority, WCSortOrder.Descending);
            // StartIndex 1 skips the first match and Count 2 takes the next two, giving Huge and
            // Big, while TotalCount still counts all three matches.
            wc.StartIndex = 1;
            wc.Count = 2;
            Worklist wl = clerk.OpenWorklist(wc);
            Assert.Equal(3, wl.TotalCount);
            Assert.Equal(new[] {"Huge", "Big"}, wl.Cast<WorklistItem>().Select(w => w.ProcessInstance.Folio));
        }

        [Fact]
        public void OpenAWorklistItem()
        {
            Connection clerk = SignIn("clerk");
            string serial = StartOrder(clerk, "A", 1, 10).ID + "_1";
            WorklistItem listed = clerk.OpenWorklist("ASP")[0];
            listed.Open();
            // Open on an item taken from the list changes its status to Open and gives access to
            // the event instance, here Approve.
            Assert.Equal(WorklistStatus.Open, listed.Status);
            Assert.Equal("Approve", listed.EventInstance.Name);

            WorklistItem item = clerk.OpenWorklistItem(serial, "ASP");
            item.Open();
            Assert.Equal("Approve", item.ActivityInstanceDestination.Name);
            Assert.Equal(10, item.ProcessInstance.DataFields["Amount"].Value);
            Assert.NotNull(item.ActivityInstanceDestination.DataFields["Comment"]);
            // An unknown serial is refused with the serial in the message.
            Assert.Contains("9_9", Assert.ThrowsAny<Exception>(() => clerk.OpenWorklistItem("9_9", "ASP")).Message);

            item.Sleep(true);
            // A sleeping item cannot be opened with the default arguments; with false and true as
            // extra arguments it opens and reports Sleep.
            Assert.Contains("asleep", Assert.ThrowsAny<Exception>(() => clerk.OpenWorklistItem(serial, "ASP")).Message);
            Assert.Equal(WorklistStatus.Sleep, clerk.OpenWorklistItem(serial, "ASP", false, true).Status);
        }

        [Fact]
        public void UpdateFinishAndGoBackToAnActivity()
        {
            Connection clerk = SignIn("clerk");
            ProcessInstance pi = StartOrder(clerk, "A", 1, 10);
            WorklistItem item = clerk.OpenWorklistItem(pi.ID + "_1", "ASP");
            item.ActivityInstanceDestination.DataFields["Comment"].Value = "checked";
            item.ProcessInstance.DataFields["Amount"].Value = 11;
            item.ActivityInstanceDestination.Priority = 7;
            // One Update sends the activity field, the process field and the activity priority;
            // reopening shows all three were kept.
            item.Update();
            item = clerk.OpenWorklistItem(pi.ID + "_1", "ASP");
            Assert.Equal("checked", item.ActivityInstanceDestination.DataFields["Comment"].Value);
            Assert.Equal(7, item.ActivityInstanceDestination.Priority);
            Assert.Equal(11, item.ProcessInstance.DataFields["Amount"].Value);

            item.Finish();
            // Finishing Approve moves the instance to Check, whose destination is boss, so clerk's
            // list empties and boss receives serial _2.
            Assert.Equal("Check", clerk.ViewProcessInstance(pi.ID));
            Assert.Equal(0, clerk.OpenWorklist("ASP").Count);
            WorklistItem check = SignIn("boss").OpenWorklist("ASP")[0];
            Assert.Equal(pi.ID + "_2", check.SerialNumber);

            // GotoActivity refuses an unknown activity and names it; going back to Approve creates
            // a new item, serial _3, on clerk's list.
            Assert.Contains("Nowhere", Assert.ThrowsAny<Exception>(() => check.GotoActivity("Nowhere")).Message);
            check.GotoActivity("Approve");
            Assert.Equal("Approve", clerk.ViewProcessInstance(pi.ID));
            Assert.Equal(pi.ID + "_3", clerk.OpenWorklist("ASP")[0].SerialNumber);
        }

        [Fact]
        public void ReleaseSleepAndRedirectAnItem()
        {
            Connection clerk = SignIn("clerk");
            string serial = StartOrder(clerk, "A", 1, 10).ID + "_1";
            WorklistItem item = clerk.OpenWorklistItem(serial, "ASP");
            item.Release();
            // Release returns the opened item to Available, which an open with false as the third
            // argument then reports.
            Assert.Equal(WorklistStatus.Available, clerk.OpenWorklistItem(serial, "ASP", false).Status);
            item.Sleep(true, 60);
            Assert.Equal(WorklistStatus.Sleep, clerk.OpenWorklistItem(serial, "ASP", false, true).Status);
            // Sleep with a time of 60 and then Sleep(false) brings the item back to Available.
            item.Sleep(false);
            Assert.Equal(WorklistStatus.Available, clerk.OpenWorklistItem(serial, "ASP", false).Status);

            Assert.Contains("nobody", Assert.ThrowsAny<Exception>(() => item.Redirect("nobody")).Message);
            // Redirecting to an unknown user fails; redirecting to boss moves the same serial from
            // clerk's list to boss's.
            item.Redirect("boss");
            Assert.Equal(0, clerk.OpenWorklist("ASP").Count);
            Assert.Equal(serial, SignIn("boss").OpenWorklist("ASP")[0].SerialNumber);
        }

        [Fact]
        public void ServerItemsUpdateAndFinish()
        {
            Connection con = SignIn("clerk");
            ProcessInstance pi = con.CreateProcessInstance("Sales\\Batch");
            con.StartProcessInstance(pi);
            // Batch's activities are server events, opened here by serial with OpenServerItem; _1
            // is Post.
            ServerItem si = con.OpenServerItem(pi.ID + "_1");
            Assert.Equal("Post", si.ActivityInstanceDestination.Name);
            Assert.Equal(0, si.ProcessInstance.DataFields["Amount"].Value);
            si.ProcessInstance.DataFields["Amount"].Value = 7;
            si.Update();
            // Reopening the instance shows the server item's Update stored Amount 7.
            Assert.Equal(7, con.OpenProcessInstance(pi.ID).DataFields["Amount"].Value);

            si.Finish();
            Assert.Equal("Archive", con.ViewProcessInstance(pi.ID));
            con.OpenServerItem(pi.ID + "_2").Finish();
            // Finishing Post moves to Archive (_2), and finishing Archive, the last activity,
            // completes the instance.
            Assert.Equal(ProcInstStatus.Completed, con.OpenProcessInstance(pi.ID).Status);
        }
    }
}
