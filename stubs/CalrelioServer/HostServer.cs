// Stand-in for the CALRELIO Host Server, not the real server: one thread per connection, all state
// in memory, every request read and every reply written with the library's own Save/Load.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using SourceCode.K2ROM;

namespace CalrelioServer
{

/// <summary>
/// One version of an exported process; m_Xml is its Process element.
/// </summary>
internal class Definition
{
    internal int m_ID;
    internal int m_Version;
    internal string m_Folder;
    internal string m_FullName;
    internal XmlElement m_Xml;
}

/// <summary>
/// A started process instance and the item of the activity it is at, null once it is Completed.
/// </summary>
internal class Instance
{
    internal Definition m_Definition;
    internal ProcessInstance m_ProcInst;
    internal int m_Activity;
    internal int m_ActInstCount;
    internal Item m_Item;
}

/// <summary>
/// An activity's item: on its destination's worklist for its platform, or a server item. The row
/// version is that of its last change.
/// </summary>
internal class Item
{
    internal Instance m_Instance;
    internal WorklistItem m_Item;
    internal bool m_ServerEvent;
    internal string m_Destination;
    internal string m_Platform;
    internal long m_RowVersion;
    internal DateTime m_SleepUntil;
}

/// <summary>
/// Listens on 127.0.0.1 and answers each request from the users in users.xml and what was
/// exported and started since it began.
/// </summary>
public class HostServer
{
    internal XmlElement m_Users;
    internal ArrayList m_Definitions = new ArrayList();
    internal ArrayList m_Instances = new ArrayList();
    // Copies of items as they left a list, each with the row version of its leaving.
    internal ArrayList m_Gone = new ArrayList();
    internal long m_RowVersion;
    // The last ID given to an item or a field.
    internal int m_LastID;

    public HostServer()
    {
        XmlDocument d = new XmlDocument();
        d.Load(Path.Combine(AppContext.BaseDirectory, "users.xml"));
        m_Users = d.DocumentElement;
    }

    /// <summary>
    /// Starts listening on the port, 0 for a free one, and returns the port.
    /// </summary>
    public int Start(int port)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Thread accept = new Thread(() =>
        {
            while (true)
            {
                TcpClient c = listener.AcceptTcpClient();
                new Thread(() => Serve(c)) {IsBackground = true}.Start();
            }
        });
        accept.IsBackground = true;
        accept.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    void Serve(TcpClient c)
    {
        User user = null;
        using (c)
        {
            NetworkStream s = c.GetStream();
            try
            {
                while (true)
                {
                    int kind;
                    ArchiveX req = Client.Receive(s, out kind);
                    // The sign-in agrees the lower of the two versions; every later request
                    // carries the agreed one.
                    sbyte version = kind == 1 ? Math.Min(req.Version, (sbyte)4) : req.Version;
                    ArchiveX res = new ArchiveX();
                    res.AddVersion(version);
                    res.AddBool(true);
                    try
                    {
                        lock (this)
                        {
                            if (kind == 1)
                                user = SignIn(req, res);
                            else if (user == null)
                                throw new Exception("Not signed in");
                            else
                                Answer(user, req, res);
                        }
                    }
                    catch (Exception e)
                    {
                        res = new ArchiveX();
                        res.AddVersion(version);
                        res.AddBool(false);
                        res.AddString(e.Message);
                    }
                    res.Update();
                    Client.Send(s, kind, res);
                }
            }
            catch (IOException)
            {
                // The client has closed the connection.
            }
        }
    }

    /// <summary>
    /// Windows sign-in takes the OS account as it is; External takes the User= of the connection
    /// string and refuses a name that users.xml lacks.
    /// </summary>
    User SignIn(ArchiveX req, ArchiveX res)
    {
        req.GetString();
        K2CSC.AuthType auth = (K2CSC.AuthType)req.GetByte();
        string name = req.GetString();
        if (auth == K2CSC.AuthType.External)
        {
            string conStr = name;
            name = null;
            foreach (string part in conStr.Split(';'))
                if (part.Trim().StartsWith("User=", StringComparison.OrdinalIgnoreCase))
                    name = part.Trim().Substring(5);
        }
        XmlElement e = FindUser(name);
        if (auth == K2CSC.AuthType.External)
            Found(e, "User " + name);
        User u = new User();
        u.m_Name = name;
        u.m_FQN = auth + ":" + name;
        if (e != null)
        {
            u.m_Descr = e.GetAttribute("Description");
            u.m_Email = e.GetAttribute("Email");
            u.m_Manager = e.GetAttribute("Manager");
        }
        foreach (XmlElement m in m_Users.SelectNodes("User"))
            if (m.GetAttribute("Manager") == name)
                u.m_ManagedUsers.m_Items.Add(m.GetAttribute("Name"));
        u.Save(res);
        return u;
    }

    void Answer(User user, ArchiveX req, ArchiveX res)
    {
        string request = req.GetString();
        switch (request)
        {
            case "Export":
                Export(req.GetString());
                break;
            case "CreateProcessInstance":
                Build(FindDefinition(req.GetString(), req.GetInt32()), 0, user.m_Name).Save(res);
                break;
            case "StartProcessInstance":
                req.GetBool();
                Start(req, res, user.m_Name);
                break;
            case "OpenProcessInstance":
                FindInstance(req.GetInt32()).m_ProcInst.Save(res);
                break;
            case "UpdateProcessInstance":
            {
                ProcessInstance posted = new ProcessInstance(null);
                posted.Load(req);
                Apply(posted, FindInstance(posted.m_ID));
                break;
            }
            case "ViewProcessInstance":
            {
                Instance inst = FindInstance(req.GetInt32());
                res.AddString(inst.m_Item == null ? "" : inst.m_Item.m_Item.m_ActInstDest.m_Name);
                break;
            }
            case "LoadFieldOnDemand":
                LoadFieldOnDemand(req, res);
                break;
            case "OpenWorklist":
                OpenWorklist(user, req, res);
                break;
            case "OpenWorklist2":
                OpenWorklist2(user, req, res);
                break;
            case "OpenWorklistItem":
                OpenWorklistItem(req, res);
                break;
            case "FinishWorklistItem":
            {
                WorklistItem posted = new WorklistItem(null, null);
                posted.Load(req);
                Finish(posted.m_ID, posted.m_ProcInst, posted.m_ActInstDest, posted.m_EventInst, req);
                break;
            }
            case "FinishServerItem":
            {
                ServerItem posted = new ServerItem(null);
                posted.Load(req);
                Finish(posted.m_ID, posted.m_ProcInst, posted.m_ActInstDest, posted.m_EventInst, req);
                break;
            }
            case "RedirectWorklistItem":
            {
                Item it = FindItem(req.GetInt32());
                string to = req.GetString();
                Found(FindUser(to), "User " + to);
                Leave(it);
                it.m_Destination = to;
                SetStatus(it, WorklistStatus.Available);
                break;
            }
            case "ReleaseWorklistItem":
                SetStatus(FindItem(req.GetInt32()), WorklistStatus.Available);
                break;
            case "SleepWorklistItem":
            {
                Item it = FindItem(req.GetInt32());
                bool sleep = req.GetBool();
                int seconds = req.GetInt32();
                // -1 seconds sleeps until the item is woken.
                it.m_SleepUntil = seconds < 0 ? DateTime.MaxValue : DateTime.Now.AddSeconds(seconds);
                SetStatus(it, sleep ? WorklistStatus.Sleep : WorklistStatus.Available);
                break;
            }
            case "GotoActivity":
            {
                Instance inst = FindInstance(req.GetInt32());
                string name = req.GetString();
                XmlNodeList activities = inst.m_Definition.m_Xml.SelectNodes("Activity");
                int index = 0;
                while (index < activities.Count && ((XmlElement)activities[index]).GetAttribute("Name") != name)
                    index++;
                if (index == activities.Count)
                    throw new Exception("Activity " + name + " not found in " + inst.m_Definition.m_FullName);
                MoveTo(inst, index);
                break;
            }
            case "OpenServerItem":
            {
                string serial = req.GetString();
                WorklistItem w = Found(Items().FirstOrDefault(i => i.m_ServerEvent && i.m_Item.m_SerialNumber == serial), "Server item " + serial).m_Item;
                ServerItem si = new ServerItem(null);
                si.m_ID = w.m_ID;
                si.m_SerialNumber = w.m_SerialNumber;
                si.m_ProcInst = w.m_ProcInst;
                si.m_ActInstDest = w.m_ActInstDest;
                si.m_EventInst = w.m_EventInst;
                si.Save(res);
                break;
            }
            default:
                throw new Exception("Request " + request + " is not known");
        }
    }

    /// <summary>
    /// Deploys each Process of the set as Folder\Name; exporting a name again makes a new version.
    /// </summary>
    void Export(string xml)
    {
        XmlDocument d = new XmlDocument();
        d.LoadXml(xml);
        string folder = d.DocumentElement.GetAttribute("Folder");
        foreach (XmlElement p in d.DocumentElement.SelectNodes("Process"))
        {
            Definition def = new Definition();
            def.m_ID = m_Definitions.Count + 1;
            def.m_Folder = folder;
            def.m_FullName = folder + "\\" + p.GetAttribute("Name");
            def.m_Xml = p;
            def.m_Version = m_Definitions.Cast<Definition>().Count(old => old.m_FullName == def.m_FullName) + 1;
            m_Definitions.Add(def);
        }
    }

    /// <summary>
    /// Finds the process by name, with / or \ after the folder, and version, 0 for the latest.
    /// </summary>
    Definition FindDefinition(string name, int version)
    {
        name = name.Replace('/', '\\');
        return Found(m_Definitions.Cast<Definition>().LastOrDefault(d => d.m_FullName == name && (version == 0 || d.m_Version == version)),
            "Process " + name + (version == 0 ? "" : " version " + version));
    }

    Definition FindDefinition(int id)
    {
        return Found(m_Definitions.Cast<Definition>().FirstOrDefault(d => d.m_ID == id), "Process " + id);
    }

    /// <summary>
    /// A process instance of the definition with its fields' default values. ID 0 is a new
    /// instance, whose fields have ID 0 too and are found by the process ID and their names.
    /// </summary>
    ProcessInstance Build(Definition def, int id, string originator)
    {
        ProcessInstance pi = new ProcessInstance(null);
        pi.m_SaveAllFields = true;
        pi.m_ProcID = def.m_ID;
        pi.m_ID = id;
        pi.m_Name = def.m_Xml.GetAttribute("Name");
        pi.m_FullName = def.m_FullName;
        pi.m_Folder = def.m_Folder;
        pi.m_Description = def.m_Xml.GetAttribute("Description");
        pi.m_MetaData = def.m_Xml.GetAttribute("MetaData");
        Int32.TryParse(def.m_Xml.GetAttribute("Priority"), out pi.m_Priority);
        pi.m_Originator = originator;
        AddFields(def.m_Xml, pi.m_DataFields, pi.m_XmlFields, id != 0);
        return pi;
    }

    /// <summary>
    /// Adds the DataField and XmlField elements under the parent; an on-demand field keeps its
    /// value but is sent without it.
    /// </summary>
    void AddFields(XmlElement parent, DataFields dataFields, XmlFields xmlFields, bool numbered)
    {
        foreach (XmlElement e in parent.SelectNodes("DataField"))
        {
            DataField f = new DataField(dataFields.m_ProcInst);
            f.m_ID = numbered ? ++m_LastID : 0;
            f.m_Name = e.GetAttribute("Name");
            f.m_MetaData = e.GetAttribute("MetaData");
            f.m_Type = (DataType)Enum.Parse(typeof(DataType), "Type" + e.GetAttribute("Type"));
            // The Value setter converts the text to the field's type.
            XmlAttribute value = e.GetAttributeNode("Value");
            f.Value = value == null ? null : value.Value;
            f.m_OnDemand = e.GetAttribute("OnDemand") == "true";
            f.m_Loaded = !f.m_OnDemand;
            dataFields.Add(f);
        }
        foreach (XmlElement e in parent.SelectNodes("XmlField"))
        {
            XmlField f = new XmlField(xmlFields.m_ProcInst);
            f.m_ID = numbered ? ++m_LastID : 0;
            f.m_Name = e.GetAttribute("Name");
            f.m_MetaData = e.GetAttribute("MetaData");
            f.m_Value = e.GetAttribute("Value");
            f.m_Schema = e.GetAttribute("Schema");
            f.m_Xsl = e.GetAttribute("Xsl");
            f.m_OnDemand = e.GetAttribute("OnDemand") == "true";
            f.m_Loaded = !f.m_OnDemand;
            xmlFields.Add(f);
        }
    }

    void Start(ArchiveX req, ArchiveX res, string originator)
    {
        ProcessInstance posted = new ProcessInstance(null);
        posted.Load(req);
        Instance inst = new Instance();
        inst.m_Definition = FindDefinition(posted.m_ProcID);
        inst.m_ProcInst = Build(inst.m_Definition, m_Instances.Count + 1, originator);
        Apply(posted, inst);
        inst.m_ProcInst.m_StartDate = DateTime.Now;
        inst.m_ProcInst.m_Guid = Guid.NewGuid();
        m_Instances.Add(inst);
        MoveTo(inst, 0);
        res.AddInt32(inst.m_ProcInst.m_ID);
        res.AddDateTime(inst.m_ProcInst.m_StartDate);
        res.AddByte((byte)inst.m_ProcInst.m_Status);
        res.AddGuid(inst.m_ProcInst.m_Guid);
    }

    /// <summary>
    /// Takes the folio, priority, expected duration and fields of a process instance that a
    /// client sent.
    /// </summary>
    void Apply(ProcessInstance posted, Instance inst)
    {
        inst.m_ProcInst.m_Folio = posted.m_Folio;
        inst.m_ProcInst.m_Priority = posted.m_Priority;
        inst.m_ProcInst.m_ExpectedDuration = posted.m_ExpectedDuration;
        Apply(posted.m_DataFields, posted.m_XmlFields, inst.m_ProcInst.m_DataFields, inst.m_ProcInst.m_XmlFields);
        if (inst.m_Item != null)
            inst.m_Item.m_RowVersion = ++m_RowVersion;
    }

    /// <summary>
    /// Copies the values that came with the sent fields; one sent without its value (on demand,
    /// never read) keeps the value it has.
    /// </summary>
    static void Apply(DataFields data, XmlFields xml, DataFields toData, XmlFields toXml)
    {
        foreach (DataField f in data)
            if (!f.m_OnDemand)
                Found(toData.GetItem(f.m_Name), "Data field " + f.m_Name).m_Value = f.m_Value;
        foreach (XmlField f in xml)
            if (!f.m_OnDemand)
                Found(toXml.GetItem(f.m_Name), "XML field " + f.m_Name).m_Value = f.m_Value;
    }

    /// <summary>
    /// Ends the instance's current item and gives the activity at the index its item, or
    /// completes the instance after the last activity.
    /// </summary>
    void MoveTo(Instance inst, int index)
    {
        if (inst.m_Item != null)
            Leave(inst.m_Item);
        inst.m_Item = null;
        inst.m_Activity = index;
        ProcessInstance pi = inst.m_ProcInst;
        XmlNodeList activities = inst.m_Definition.m_Xml.SelectNodes("Activity");
        if (index >= activities.Count)
        {
            pi.m_Status = ProcInstStatus.Completed;
            return;
        }
        pi.m_Status = ProcInstStatus.Running;
        XmlElement a = (XmlElement)activities[index];
        ActivityInstanceDestination act = new ActivityInstanceDestination(pi);
        act.m_ID = ++inst.m_ActInstCount;
        act.m_Name = a.GetAttribute("Name");
        act.m_Description = a.GetAttribute("Description");
        act.m_MetaData = a.GetAttribute("MetaData");
        act.m_Priority = pi.m_Priority;
        act.m_StartDate = DateTime.Now;
        AddFields(a, act.m_DataFields, act.m_XmlFields, true);
        Item it = new Item();
        it.m_Instance = inst;
        it.m_ServerEvent = a.GetAttribute("ServerEvent") == "true";
        it.m_Destination = a.GetAttribute("Destination");
        it.m_Platform = a.GetAttribute("Platform");
        it.m_RowVersion = ++m_RowVersion;
        it.m_Item = new WorklistItem(null, null);
        it.m_Item.m_ID = ++m_LastID;
        it.m_Item.m_ProcInst = pi;
        it.m_Item.m_ActInstDest = act;
        // The activity has one event, which takes its name.
        it.m_Item.m_EventInst.m_ID = act.m_ID;
        it.m_Item.m_EventInst.m_Name = act.m_Name;
        it.m_Item.m_SerialNumber = pi.m_ID + "_" + act.m_ID;
        it.m_Item.m_Data = a.GetAttribute("Data") + "?SN=" + it.m_Item.m_SerialNumber;
        inst.m_Item = it;
    }

    /// <summary>
    /// Records that the item left the list it was on.
    /// </summary>
    void Leave(Item it)
    {
        Item gone = new Item();
        gone.m_Item = it.m_Item;
        gone.m_Destination = it.m_Destination;
        gone.m_Platform = it.m_Platform;
        gone.m_RowVersion = ++m_RowVersion;
        m_Gone.Add(gone);
    }

    void SetStatus(Item it, WorklistStatus status)
    {
        it.m_Item.m_Status = status;
        it.m_RowVersion = ++m_RowVersion;
    }

    /// <summary>
    /// The items of every instance's current activity; a sleeping one whose time has passed wakes.
    /// </summary>
    List<Item> Items()
    {
        List<Item> items = new List<Item>();
        foreach (Instance inst in m_Instances)
        {
            if (inst.m_Item == null)
                continue;
            if (inst.m_Item.m_Item.m_Status == WorklistStatus.Sleep && inst.m_Item.m_SleepUntil <= DateTime.Now)
                SetStatus(inst.m_Item, WorklistStatus.Available);
            items.Add(inst.m_Item);
        }
        return items;
    }

    List<Item> ListOf(string user, string platform)
    {
        return Items().Where(i => !i.m_ServerEvent && i.m_Destination == user && i.m_Platform == platform).ToList();
    }

    /// <summary>
    /// Whose list the caller opens: its own when no managed user is named, else one it manages.
    /// </summary>
    static string Owner(User user, string managedUser)
    {
        if (managedUser == null)
            return user.m_Name;
        if (!user.m_ManagedUsers.m_Items.Contains(managedUser))
            throw new Exception("User " + managedUser + " is not managed by " + user.m_Name);
        return managedUser;
    }

    void OpenWorklist(User user, ArchiveX req, ArchiveX res)
    {
        string platform = req.GetString();
        string owner = Owner(user, req.GetString());
        // Refresh adds the row versions of its last call: then only what changed since is sent,
        // and the IDs of the items that left the list since.
        bool refresh = req.Position < req.m_Buffer.Length;
        long since = refresh ? req.GetInt64() : 0;
        long goneSince = refresh ? req.GetInt64() : 0;
        List<Item> list = ListOf(owner, platform);
        Worklist wl = new Worklist();
        foreach (Item it in list)
            if (it.m_RowVersion > since)
                wl.Add(it.m_Item);
        wl.m_TotalCount = list.Count;
        wl.Save(res);
        if (!refresh)
            return;
        List<int> gone = new List<int>();
        foreach (Item g in m_Gone)
            if (g.m_RowVersion > goneSince && g.m_Destination == owner && g.m_Platform == platform && !list.Any(i => i.m_Item == g.m_Item))
                gone.Add(g.m_Item.m_ID);
        res.AddInt32(gone.Count);
        foreach (int id in gone)
            res.AddInt32(id);
        res.AddInt64(m_RowVersion);
        res.AddInt64(m_RowVersion);
        res.AddDateTime(DateTime.Now);
    }

    /// <summary>
    /// The filters left to right, then the sorts, then StartIndex and Count (-1 for all);
    /// TotalCount is the number that matched.
    /// </summary>
    void OpenWorklist2(User user, ArchiveX req, ArchiveX res)
    {
        WorklistCriteria wc = new WorklistCriteria();
        wc.Load(req);
        List<WorklistItem> matched = ListOf(Owner(user, wc.m_ManagedUser), wc.m_Platform).Select(i => i.m_Item).Where(w => Matches(w, wc.m_Filters)).ToList();
        IOrderedEnumerable<WorklistItem> sorted = matched.OrderBy(w => 0);
        foreach (WCSort s in wc.m_Sort)
            sorted = s.m_SortOrder == WCSortOrder.Descending ? sorted.ThenByDescending(w => Value(w, s.m_Field, s.m_SubField)) : sorted.ThenBy(w => Value(w, s.m_Field, s.m_SubField));
        Worklist wl = new Worklist();
        foreach (WorklistItem w in sorted.Skip(wc.m_StartIndex).Take(wc.m_Count < 0 ? Int32.MaxValue : wc.m_Count))
            wl.Add(w);
        wl.m_TotalCount = matched.Count;
        wl.Save(res);
    }

    /// <summary>
    /// Each filter is joined to what came before it by its And or Or.
    /// </summary>
    static bool Matches(WorklistItem w, ArrayList filters)
    {
        bool result = true;
        foreach (WCFilter f in filters)
        {
            bool match = Compare(Value(w, f.m_Field, f.m_SubField), f.m_Compare, f.m_Value);
            result = f.m_Logical == WCLogical.Or ? result || match : result && match;
        }
        return result;
    }

    /// <summary>
    /// Compares the item's value, converted to the type of the filter's value, with it; Like and
    /// NotLike take % for any text and _ for one character.
    /// </summary>
    static bool Compare(object value, WCCompare compare, object filter)
    {
        if (compare == WCCompare.Like || compare == WCCompare.NotLike)
        {
            string pattern = "^" + Regex.Escape(Convert.ToString(filter)).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(Convert.ToString(value), pattern) == (compare == WCCompare.Like);
        }
        if (filter != null)
            value = Convert.ChangeType(value, filter.GetType());
        int c = Comparer.Default.Compare(value, filter);
        switch (compare)
        {
            case WCCompare.Equal:
                return c == 0;
            case WCCompare.NotEqual:
                return c != 0;
            case WCCompare.Less:
                return c < 0;
            case WCCompare.LessOrEqual:
                return c <= 0;
            case WCCompare.Greater:
                return c > 0;
            default:
                return c >= 0;
        }
    }

    static object Value(WorklistItem w, WCField field, string subField)
    {
        switch (field)
        {
            case WCField.ProcessFolio:
                return w.m_ProcInst.m_Folio;
            case WCField.ProcessFullName:
                return w.m_ProcInst.m_FullName;
            case WCField.ProcessPriority:
                return w.m_ProcInst.m_Priority;
            case WCField.ProcessStartDate:
                return w.m_ProcInst.m_StartDate;
            case WCField.ProcessData:
                return Found(w.m_ProcInst.m_DataFields.GetItem(subField), "Data field " + subField).m_Value;
            case WCField.ActivityName:
                return w.m_ActInstDest.m_Name;
            case WCField.ActivityPriority:
                return w.m_ActInstDest.m_Priority;
            case WCField.ActivityStartDate:
                return w.m_ActInstDest.m_StartDate;
            case WCField.ActivityData:
                return Found(w.m_ActInstDest.m_DataFields.GetItem(subField), "Data field " + subField).m_Value;
            case WCField.EventName:
                return w.m_EventInst.m_Name;
            default:
                return w.m_Status;
        }
    }

    /// <summary>
    /// Opening with Alloc sets the item Open; a sleeping item opens only with IgnoreStatus.
    /// </summary>
    void OpenWorklistItem(ArchiveX req, ArchiveX res)
    {
        string serial = req.GetString();
        string platform = req.GetString();
        bool alloc = req.GetBool();
        bool ignoreStatus = req.GetBool();
        Item it = Found(Items().FirstOrDefault(i => !i.m_ServerEvent && i.m_Item.m_SerialNumber == serial && i.m_Platform == platform),
            "Worklist item " + serial + " on " + platform);
        if (it.m_Item.m_Status == WorklistStatus.Sleep && !ignoreStatus)
            throw new Exception("Worklist item " + serial + " is asleep");
        if (alloc)
            SetStatus(it, WorklistStatus.Open);
        it.m_Item.Save(res);
    }

    /// <summary>
    /// Saves the fields, priorities and expected durations of an item that a client sent; then
    /// Sync, and whether to finish it and move its instance on to the next activity.
    /// </summary>
    void Finish(int id, ProcessInstance pi, ActivityInstanceDestination act, EventInstance ev, ArchiveX req)
    {
        Item it = FindItem(id);
        Apply(pi, it.m_Instance);
        it.m_Item.m_ActInstDest.m_Priority = act.m_Priority;
        it.m_Item.m_ActInstDest.m_ExpectedDuration = act.m_ExpectedDuration;
        it.m_Item.m_EventInst.m_Priority = ev.m_Priority;
        it.m_Item.m_EventInst.m_ExpectedDuration = ev.m_ExpectedDuration;
        Apply(act.m_DataFields, act.m_XmlFields, it.m_Item.m_ActInstDest.m_DataFields, it.m_Item.m_ActInstDest.m_XmlFields);
        req.GetBool();
        if (req.GetBool())
            MoveTo(it.m_Instance, it.m_Instance.m_Activity + 1);
    }

    /// <summary>
    /// Sends a field's value: by the instance's and the field's ID, or for a new instance by the
    /// process ID and the field's name; all but strings raw, as K2Bytes reads them.
    /// </summary>
    void LoadFieldOnDemand(ArchiveX req, ArchiveX res)
    {
        object field;
        if (req.GetBool())
        {
            Instance inst = FindInstance(req.GetInt32());
            int id = req.GetInt32();
            IEnumerable<object> fields = inst.m_ProcInst.m_DataFields.Cast<object>().Concat(inst.m_ProcInst.m_XmlFields.Cast<object>());
            if (inst.m_Item != null)
                fields = fields.Concat(inst.m_Item.m_Item.m_ActInstDest.m_DataFields.Cast<object>()).Concat(inst.m_Item.m_Item.m_ActInstDest.m_XmlFields.Cast<object>());
            field = Found(fields.FirstOrDefault(f => (f is DataField ? ((DataField)f).m_ID : ((XmlField)f).m_ID) == id), "Field " + id);
        }
        else
        {
            bool data = req.GetBool();
            ProcessInstance pi = Build(FindDefinition(req.GetInt32()), 0, null);
            string name = req.GetString();
            field = data ? (object)Found(pi.m_DataFields.GetItem(name), "Data field " + name) : Found(pi.m_XmlFields.GetItem(name), "XML field " + name);
        }
        DataField df = field as DataField;
        if (df == null)
            res.AddString(((XmlField)field).m_Value);
        else if (req.GetBool())
            res.AddByteArray(ToBytes(df.m_Value));
        else
            res.AddString((string)df.m_Value);
    }

    static byte[] ToBytes(object value)
    {
        if (value == null || value is byte[])
            return (byte[])value;
        MemoryStream m = new MemoryStream();
        BinaryWriter w = new BinaryWriter(m);
        if (value is DateTime)
            w.Write(((DateTime)value).ToBinary());
        else if (value is long)
            w.Write((long)value);
        else if (value is int)
            w.Write((int)value);
        else if (value is double)
            w.Write((double)value);
        else if (value is decimal)
            w.Write((decimal)value);
        else
            w.Write((bool)value);
        return m.ToArray();
    }

    Instance FindInstance(int id)
    {
        return Found(m_Instances.Cast<Instance>().FirstOrDefault(i => i.m_ProcInst.m_ID == id), "Process instance " + id);
    }

    Item FindItem(int id)
    {
        return Found(Items().FirstOrDefault(i => i.m_Item.m_ID == id), "Worklist item " + id);
    }

    XmlElement FindUser(string name)
    {
        return m_Users.SelectNodes("User").Cast<XmlElement>().FirstOrDefault(e => e.GetAttribute("Name") == name);
    }

    /// <summary>
    /// Refuses by name what was looked for and not found.
    /// </summary>
    static T Found<T>(T found, string what) where T : class
    {
        if (found == null)
            throw new Exception(what + " not found");
        return found;
    }
}

}
