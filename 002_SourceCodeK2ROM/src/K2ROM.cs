using System;
using System.Runtime.InteropServices;
using System.Collections;

namespace SourceCode.K2ROM
{
	/// <summary>
	/// Connection object should be used when you are using a process without thick client installed.
	/// The connection object handles the client communicating to the CALRELIO Host Server.
	/// </summary>
	public class Connection
	{
		internal Client m_Connection;
		internal User m_User;

		/// <summary>
		/// Constructs the CALRELIO ROM object.
		/// </summary>
		public Connection() 
		{
			m_Connection = new Client("K2ROM");
		}
		/// <summary>
		/// Logs into the CALRELIO Host Server using the passed in connecting string. The connection string is optional
		/// based on the security implemented in the CALRELIO Host Server.
		/// </summary>
		/// <param name="Server">Server name and port to connect to the Host Server</param>
		/// <param name="ConStr">Connection string containing the credentials or Integrateed Windows Authentication</param>
		public void Open(string Server, string ConStr)
		{
			int port = 5252;
			// The server may be given as "host:port"; without a port, 5252 is used. For example,
			// "srv:6000" connects to srv on port 6000. A port that is not numeric throws
			// FormatException.
			string[] serv = Server.Split( new Char[] {':'});
			if (serv.Length > 1) 
			{
				Server = serv[0];
				port = Convert.ToInt32(serv[1]);
			}
			ArchiveX ar = m_Connection.Connect(Server, port, ConStr);
			m_User = new User(); 
			// The connect reply carries the signed-in user, so m_User is only set after a
			// successful Open.
			m_User.Load(ar);
		}

		/// <summary>
		/// Logs into the CALRELIO Host Server with the saved credentials or through Integrated Windows
		/// Authentication based on the security setup in the CALRELIO Host Server.
		/// </summary>
		/// <param name="Server">Server name and port to connect to the Host Server</param>
		public void Open(string Server) 
		{
			this.Open(Server, "");
		}

		/// <summary>
		/// Closes the connection to the CALRELIO Host Server.
		/// </summary>
		public void Close() 
		{
			m_Connection.Close();
		}

		/// <summary>
		/// Creates a new process instance based on the process name and version provided.
		/// </summary>
		/// <param name="ProcName">Process Name including Folder Seperated by a forward slash (/)</param>
		/// <param name="Version">Process version number. If zero then the latest version is used</param>
		/// <returns>Process Instance that was created, nothing if an error occured</returns>
		public ProcessInstance CreateProcessInstance(string ProcName, int Version) 
		{
			ArchiveX ar = new ArchiveX();
			ProcessInstance pi;
      
			ar.AddVersion(m_Connection.Version);
			ar.AddString("CreateProcessInstance");
			ar.AddString(ProcName);
			ar.AddInt32(Version);
			ar.Update();
      
			ArchiveX res = this.CallFunction(ar);
			pi = new ProcessInstance(this);
			pi.Load(res);
			return pi;
		}

		/// <summary>
		/// Creates a new process instance based on the process name provided. Uses latest version only.
		/// </summary>
		/// <param name="ProcName">Process Name including Folder Seperated by a forward slash (/)</param>
		/// <returns>Process Instance that was created, nothing if an error occured</returns>
		public ProcessInstance CreateProcessInstance(string ProcName) 
		{
			return CreateProcessInstance(ProcName, 0);
		}

		/// <summary>
		/// Starts the process instancem returned by the CreateProcessInstance method. Can have the possibility to 
		/// start a process instance asynchnously meaning just return to the client. By default any server events
		/// are executed inline.
		/// </summary>
		/// <param name="ProcInst">Process Instance created by the CreateProcessInstance method.</param>
		/// <param name="Sync">True if you want the Host Server to execute server events asychnously</param>
		public void StartProcessInstance(ProcessInstance ProcInst, [MarshalAs(UnmanagedType.U1)]bool Sync) 
		{
			ArchiveX ar = new ArchiveX();
      
			ar.AddVersion(m_Connection.Version);
			ar.AddString("StartProcessInstance");
			ar.AddBool(Sync);
			ProcInst.Save(ar);
			ar.Update();
      
			ArchiveX res = this.CallFunction(ar);
			// The start response carries only the server-assigned identity and state, read in this
			// fixed order. Other members of the instance keep their client-side values.
			ProcInst.m_ID = res.GetInt32();
			ProcInst.m_StartDate = res.GetDateTime();
			ProcInst.m_Status = (ProcInstStatus)res.GetByte();
			ProcInst.m_Guid = res.GetGuid();
		}

		/// <summary>
		/// Convenient method to StartProcessInstance to not run the server events asynchnously.
		/// </summary>
		/// <param name="ProcInst">Process Instance created by the CreateProcessInstance method.</param>
		public void StartProcessInstance(ProcessInstance ProcInst) 
		{
			StartProcessInstance(ProcInst, false);
		}

		/// <summary>
		/// Opens an already existing process instance passed by the instance of the process.
		/// </summary>
		/// <param name="ID">Process Instance ID</param>
		/// <returns>Process Instance if one exists with the ID provided or nothing if not.</returns>
		public ProcessInstance OpenProcessInstance(int ID) 
		{
			ArchiveX ar = new ArchiveX();
			ProcessInstance pi;
      
			ar.AddVersion(m_Connection.Version);
			ar.AddString("OpenProcessInstance");
			ar.AddInt32(ID);
			ar.Update();
      
			ArchiveX res = this.CallFunction(ar);
			pi = new ProcessInstance(this);
			pi.Load(res);
			return pi;
		}
		/// <summary>
		/// Opens a worklist based on the platform and managed user passed in.
		/// </summary>
		/// <param name="Criteria">Worklist Criteria object.</param>
		/// <returns>Worklist object containing the worklist items for the platform and user retrieving.</returns>
		public Worklist OpenWorklist(WorklistCriteria Criteria) 
		{
			// The criteria object supplies the platform and managed user, and the request is then
			// sent through the OpenWorklist2 call.
			Worklist wl = new Worklist(this, Criteria.m_Platform, Criteria.m_ManagedUser);
			wl.Open2(Criteria);
			return wl;
		}

		/// <summary>
		/// Opens a worklist based on the platform and managed user passed in.
		/// </summary>
		/// <param name="Platform">Worklist Platform</param>
		/// <param name="ManagedUser">Managed User for Flow Sharing</param>
		/// <returns>Worklist object containing the worklist items for the platform and user retrieving.</returns>
		public Worklist OpenWorklist(string Platform, string ManagedUser)
		{
			Worklist wl = new Worklist(this, Platform, ManagedUser);
			wl.Open();
			return wl;
		}
		/// <summary>
		/// Opens a worklist based on the platform passed in.
		/// </summary>
		/// <param name="Platform">Worklist Platform</param>
		/// <returns>Worklist object containing the worklist items for the platform retrieving.</returns>
		public Worklist OpenWorklist(string Platform) 
		{
			// Passing null as the managed user opens the worklist of the connected user.
			return OpenWorklist(Platform, null);
		}

		/// <summary>
		/// Opens a worklist item based on the serial number and platform.
		/// </summary>
		/// <param name="SerialNumber">Serial Number of the worklist item represting a particular activity.</param>
		/// <param name="Platform">Worklist Platform</param>
		/// <param name="Alloc">True if worklist item is to be allocated to the user specified by the connection string.</param>
		/// <param name="IgnoreStatus">Flag used to where the status of the worklist item ignored.</param>
		/// <returns>Worklist Item if one exists otherwise nothing.</returns>
		public WorklistItem OpenWorklistItem(string SerialNumber, string Platform, [MarshalAs(UnmanagedType.U1)]bool Alloc, [MarshalAs(UnmanagedType.U1)]bool IgnoreStatus) 
		{
			ArchiveX ar = new ArchiveX();
			WorklistItem wli;
      
			ar.AddVersion(m_Connection.Version);
			ar.AddString("OpenWorklistItem");
			ar.AddString(SerialNumber);
			ar.AddString(Platform);
			ar.AddBool(Alloc);
			ar.AddBool(IgnoreStatus);
			ar.Update();
      
			ArchiveX res = this.CallFunction(ar);
			wli = new WorklistItem(this, new Worklist(this, Platform, null));
			wli.Load(res);
			return wli;
		}

		/// <summary>
		/// Opens a worklist item based on the serial number and platform.
		/// </summary>
		/// <param name="SerialNumber">Serial Number of the worklist item represting a particular activity.</param>
		/// <param name="Platform">Worklist Platform</param>
		/// <param name="Alloc">True if worklist item is to be allocated to the user specified by the connection string.</param>
		/// <returns>Worklist Item if one exists otherwise nothing.</returns>
		public WorklistItem OpenWorklistItem(string SerialNumber, string Platform, [MarshalAs(UnmanagedType.U1)]bool Alloc) 
		{
			return OpenWorklistItem(SerialNumber, Platform, Alloc, false);
		}

		/// <summary>
		/// Opens a worklist item based on the serial number and platform.
		/// </summary>
		/// <param name="SerialNumber">Serial Number of the worklist item represting a particular activity.</param>
		/// <param name="Platform">Worklist Platform</param>
		/// <returns>Worklist Item if one exists otherwise nothing.</returns>
		public WorklistItem OpenWorklistItem(string SerialNumber, string Platform) 
		{
			return OpenWorklistItem(SerialNumber, Platform, true);
		}

		/// <summary>
		/// Exports a process set based on the XML string provided.
		/// </summary>
		/// <param name="Xml">XML string containing Process Set data.</param>
		public void Export(string Xml) 
		{
			ArchiveX ar = new ArchiveX();
			ar.AddVersion(m_Connection.Version);
			ar.AddString("Export");
			ar.AddString(Xml);
			ar.Update();
      
			ArchiveX res = this.CallFunction(ar);
		}

		/// <summary>
		/// Opens an instance of a server event.
		/// </summary>
		/// <param name="SerialNumber">Event Serail Number</param>
		/// <returns>Server Event item.</returns>
		public ServerItem OpenServerItem(string SerialNumber) 
		{
			ArchiveX ar = new ArchiveX();
			ServerItem si;
      
			ar.AddVersion(m_Connection.Version);
			ar.AddString("OpenServerItem");
			ar.AddString(SerialNumber);
			ar.Update();
      
			ArchiveX res = this.CallFunction(ar);
			si = new ServerItem(this);
			si.Load(res);
			return si;
		}
		/// <summary>
		/// Used by the Workspace to view a process instance outside of allocating the worklist.
		/// </summary>
		/// <param name="PID">Process Instance ID.</param>
		/// <returns>Activity name the process instance is at.</returns>
		public string ViewProcessInstance(int PID) 
		{
			ArchiveX ar = new ArchiveX();
      
			ar.AddVersion(m_Connection.Version);
			ar.AddString("ViewProcessInstance");
			ar.AddInt32(PID);
			ar.Update();
      
			return this.CallFunction(ar).GetString();
		}
		/// <summary>
		/// Connected user object.
		/// </summary>
		public User User 
		{
			get 
				{
					return this.m_User;
				}
		}

		internal ArchiveX CallFunction(ArchiveX ar)
		{
			// Every request goes through this single call path; the second argument is passed
			// unchanged to Client.Call.
			return m_Connection.Call(ar, 2);
		}

		internal sbyte Version 
		{
			get 
				{
					return m_Connection.m_Version;
				}
		}
	}

	/// <summary>
	/// Process Instance object contains all the information relative to a running process.
	/// </summary>
	public class ProcessInstance
	{
		internal int m_ProcID;
		internal int m_ID;
		internal string m_Name;
		internal string m_FullName;
		internal string m_Folder;
		internal string m_Description;
		internal string m_MetaData;
		internal int m_Priority;
		internal int m_ExpectedDuration;
		internal string m_Folio;
		internal DateTime m_StartDate;
		internal string m_Originator;
		internal ProcInstStatus m_Status;
		internal Guid m_Guid;
		internal bool m_SaveAllFields;
		internal DataFields m_DataFields;
		internal XmlFields m_XmlFields;
		internal Connection m_Connection;

		/// <summary>
		/// Process ID
		/// </summary>
		public int ID 
		{
			get 
				{
					return m_ID;
				}
		}

		/// <summary>
		/// Process Name
		/// </summary>
		public string Name 
		{
			get 
				{
					return m_Name;
				}
		}

		/// <summary>
		/// Process full name with process path
		/// </summary>
		public string FullName 
		{
			get 
				{
					return m_FullName;
				}
		}

		/// <summary>
		/// Folder process is in
		/// </summary>
		public string Folder 
		{
			get 
				{
					return m_Folder;
				}
		}

		/// <summary>
		/// Process Description
		/// </summary>
		public string Description 
		{
			get 
				{
					return m_Description;
				}
		}

		/// <summary>
		/// Process Meta Data
		/// </summary>
		public string MetaData 
		{
			get 
				{
					return m_MetaData;
				}
		}

		/// <summary>
		/// Priority of the process
		/// </summary>
		public int Priority 
		{
			get 
				{
					return m_Priority;
				}
			set 
				{
					m_Priority = value;
				}
		}

		/// <summary>
		/// Expected duration of the process
		/// </summary>
		public int ExpectedDuration 
		{
			get 
				{
					return m_ExpectedDuration;
				}
			set 
				{
					m_ExpectedDuration = value;
				}
		}

		/// <summary>
		/// Process instance folio
		/// </summary>
		public string Folio 
		{
			get 
				{
					return m_Folio;
				}
			set 
				{
					m_Folio = value;
				}
		}

		/// <summary>
		/// Unique process instance GUID based on Start Date
		/// </summary>
		public Guid Guid 
		{
			get 
				{
					return m_Guid;
				}
		}

		/// <summary>
		/// Process instance status.
		/// </summary>
		public ProcInstStatus Status 
		{
			get 
				{
					return m_Status;
				}
		}

		/// <summary>
		/// Start Date of the process instance.
		/// </summary>
		public DateTime StartDate 
		{
			get 
				{
					return m_StartDate;
				}
		}

		/// <summary>
		/// All the data fields for a process instance.
		/// </summary>
		public DataFields DataFields 
		{
			get 
				{
					return m_DataFields;
				}
		}

		/// <summary>
		/// XML fields for the process instance.
		/// </summary>
		public XmlFields XmlFields 
		{
			get 
				{
					return m_XmlFields;
				}
		}

		/// <summary>
		/// Performs the updates to the process instance based on the changes made by setting 
		/// fields.
		/// </summary>
		public void Update() 
		{
			// A process instance that has not been started has no server-side record to update, so
			// Update refuses it until StartProcessInstance has run.
			if (this.Status == ProcInstStatus.New) 
			{
				throw new Exception("Process Instance has not been started.");
			}
			ArchiveX ar = new ArchiveX();
      
			ar.AddVersion(m_Connection.Version);
			ar.AddString("UpdateProcessInstance");
			this.Save(ar);
			ar.Update();
      
			m_Connection.CallFunction(ar);
		}

		internal ProcessInstance(Connection con)
		{
			m_Connection = con;
			m_DataFields = new DataFields(this);
			m_XmlFields = new XmlFields(this);
			m_Folio = "";
			m_SaveAllFields = false;
			// New is the state that Update rejects; StartProcessInstance replaces it with the
			// status returned by the server.
			m_Status = ProcInstStatus.New;
		}

		internal void Save(ArchiveX ar)
		{
			ar.AddInt32(m_ProcID);
			ar.AddInt32(m_ID);
			ar.AddString(m_Name);
			ar.AddString(m_FullName);
			ar.AddString(m_Folder);
			ar.AddString(m_Description);
			ar.AddString(m_MetaData);
			ar.AddInt32(m_Priority);
			ar.AddInt32(m_ExpectedDuration);
			ar.AddString(m_Folio);
			ar.AddDateTime(m_StartDate);
			ar.AddString(m_Originator);
			// The status and GUID are only on the wire from version 3 onward. Load reads them
			// under the same condition, so field order in Save and Load must stay identical.
			if (ar.Version >= 3) 
			{
				ar.AddByte((byte)m_Status);
				ar.AddGuid(m_Guid);
			}
			m_DataFields.Save(ar);
			m_XmlFields.Save(ar);
		}

		internal void Load(ArchiveX ar)
		{
			m_ProcID = ar.GetInt32();
			m_ID = ar.GetInt32();
			m_Name = ar.GetString();
			m_FullName = ar.GetString();
			m_Folder = ar.GetString();
			m_Description = ar.GetString();
			m_MetaData = ar.GetString();
			m_Priority = ar.GetInt32();
			m_ExpectedDuration = ar.GetInt32();
			m_Folio = ar.GetString();
			m_StartDate = ar.GetDateTime();
			m_Originator = ar.GetString();
			if (ar.Version >= 3) 
			{
				m_Status = (ProcInstStatus) ar.GetByte();
				m_Guid = ar.GetGuid();
			}
			m_DataFields.Load(ar);
			m_XmlFields.Load(ar);
		}
	}

	/// <summary>
	/// Asssociated with the process instance contains the current activity information.
	/// </summary>
	public class ActivityInstanceDestination
	{
		internal int m_ID;
		internal int m_ActInstID;
		internal string m_Name;
		internal string m_Description;
		internal string m_MetaData;
		internal int m_Priority;
		internal int m_ExpectedDuration;
		internal DateTime m_StartDate;
		internal ProcessInstance m_ProcInst;
		internal DataFields m_DataFields; //serialized
		internal XmlFields m_XmlFields;  //serialized

		/// <summary>
		/// Activity ID
		/// </summary>
		public int ID 
		{
			get 
				{
					return m_ID;
				}
		}

		/// <summary>
		/// Activity Name
		/// </summary>
		public string Name 
		{
			get 
				{
					return m_Name;
				}
		}

		/// <summary>
		/// Description of the activity
		/// </summary>
		public string Description 
		{
			get 
				{
					return m_Description;
				}
		}

		/// <summary>
		/// Meta data of the activity
		/// </summary>
		public string MetaData 
		{
			get 
				{
					return m_MetaData;
				}
		}

		/// <summary>
		/// Priority of the activity, if changed will only update the activity currently allocated.
		/// </summary>
		public int Priority 
		{
			get 
				{
					return m_Priority;
				}
			set 
				{
					m_Priority = value;
				}
		}

		/// <summary>
		/// Expected duration of the activity
		/// </summary>
		public int ExpectedDuration 
		{
			get 
				{
					return m_ExpectedDuration;
				}
			set 
				{
					m_ExpectedDuration = value;
				}
		}

		/// <summary>
		/// Start date of the activity
		/// </summary>
		public DateTime StartDate 
		{
			get 
			{
					return m_StartDate;
				}
		}

		/// <summary>
		/// All the data fields of the activity
		/// </summary>
		public DataFields DataFields 
		{
			get 
				{
					return m_DataFields;
				}
		}

		/// <summary>
		/// XML fields of the activity
		/// </summary>
		public XmlFields XmlFields 
		{
			get 
				{
					return m_XmlFields;
				}
		}

		internal ActivityInstanceDestination(ProcessInstance pi)
		{
			m_ProcInst = pi;
			// The activity's field collections are bound to the owning process instance, so
			// on-demand loads use that instance's IDs and connection.
			m_DataFields = new DataFields(m_ProcInst);
			m_XmlFields = new XmlFields(m_ProcInst);
		}

		internal void Save(ArchiveX ar)
		{
			ar.AddInt32(m_ID);
			ar.AddString(m_Name);
			ar.AddString(m_Description);
			ar.AddString(m_MetaData);
			ar.AddInt32(m_Priority);
			ar.AddInt32(m_ExpectedDuration);
			ar.AddDateTime(m_StartDate);

			m_DataFields.Save(ar);
			m_XmlFields.Save(ar);
		}

		internal void Load(ArchiveX ar)
		{
			m_ID = ar.GetInt32();
			m_Name = ar.GetString();
			m_Description = ar.GetString();
			m_MetaData = ar.GetString();
			m_Priority = ar.GetInt32();
			m_ExpectedDuration = ar.GetInt32();
			m_StartDate = ar.GetDateTime();

			m_DataFields.Load(ar);
			m_XmlFields.Load(ar);
		}
	}

	/// <summary>
	/// Associated with the process instance contains the current event information if exists
	/// </summary>
	public class EventInstance
	{
		internal int m_ID;
		internal string m_Name;
		internal string m_Description;
		internal string m_MetaData;
		internal int m_Priority;
		internal int m_ExpectedDuration;
		internal DateTime m_StartDate;

		/// <summary>
		/// Event ID.
		/// </summary>
		public int ID 
		{
			get 
				{
					return m_ID;
				}
		}

		/// <summary>
		/// Event Name
		/// </summary>
		public string Name 
		{
			get 
			{
					return m_Name;
				}
		}

		/// <summary>
		/// Event Description
		/// </summary>
		public string Description 
		{
			get 
				{
					return m_Description;
				}
		}

		/// <summary>
		/// Event Meta Data
		/// </summary>
		public string MetaData 
		{
			get 
				{
					return m_MetaData;
				}
		}

		/// <summary>
		/// Priority of the event, if changed will only update the event.
		/// </summary>
		public int Priority 
		{
			get 
				{
					return m_Priority;
				}
			set 
				{
					m_Priority = value;
				}
		}

		/// <summary>
		/// Expected duration of the event.
		/// </summary>
		public int ExpectedDuration 
		{
			get 
				{
					return m_ExpectedDuration;
				}
			set 
				{
					m_ExpectedDuration = value;
				}
		}

		/// <summary>
		/// Event start date
		/// </summary>
		public DateTime StartDate 
		{
			get 
				{
					return m_StartDate;
				}
		}

		internal EventInstance()
		{
		}

		internal void Save(ArchiveX ar)
		{
			ar.AddInt32(m_ID);
			ar.AddString(m_Name);
			ar.AddString(m_Description);
			ar.AddString(m_MetaData);
			ar.AddInt32(m_Priority);
			ar.AddInt32(m_ExpectedDuration);
			ar.AddDateTime(m_StartDate);
		}

		internal void Load(ArchiveX ar)
		{
			m_ID = ar.GetInt32();
			m_Name = ar.GetString();
			m_Description = ar.GetString();
			m_MetaData = ar.GetString();
			m_Priority = ar.GetInt32();
			m_ExpectedDuration = ar.GetInt32();
			m_StartDate = ar.GetDateTime();
		}
	}

	/// <summary>
	/// Worklist used to hold the worklist items for a particular platform and managed user.
	/// </summary>
	public class Worklist:IEnumerable
	{
		internal Connection m_Connection;
		internal ArrayList m_Items;
		internal long m_RowVersion = 0;
		internal long m_DeletedRowVersion = 0;
		internal string m_Platform;
		internal string m_ManagedUser;
		internal DateTime m_LastRefresh;
		internal int m_TotalCount;		

		/// <summary>
		/// Worklist items enumerator
		/// </summary>
		/// <returns>worklist item enumerator</returns>
		public virtual IEnumerator GetEnumerator()
		{
			return m_Items.GetEnumerator();
		}
		/// <summary>
		/// Index based worklist items access
		/// </summary>
		public WorklistItem this[int Index] 
		{
			get 
				{
					return (WorklistItem) m_Items[Index];
				}
		}

		/// <summary>
		/// Returns the worklist item count.
		/// </summary>
		public int Count 
		{
			get 
				{
					return this.m_Items.Count;
				}
		}

		/// <summary>
		/// Returns the total number of worklist items 
		/// available on the Host Server for the criteria provided.
		/// </summary>
		public int TotalCount 
		{
			get 
			{
					return	this.m_TotalCount;
				}
		}

		/// <summary>
		/// Refreshes the worklist items.
		/// </summary>
		public void Refresh() 
		{
			ArchiveX ar = new ArchiveX();
			ar.AddVersion(m_Connection.Version);
			ar.AddString("OpenWorklist");
			ar.AddString(m_Platform);
			ar.AddString(m_ManagedUser);
			// A delta refresh is only possible from version 1 onward: the server is sent the last
			// row versions and the refresh time, and returns only the items that changed plus the
			// IDs of deleted ones.
			if (m_Connection.Version > 0) 
			{
				ar.AddInt64(m_RowVersion);
				ar.AddInt64(m_DeletedRowVersion);
				ar.AddDateTime(m_LastRefresh);
			}
			ar.Update();
			
			ArchiveX res = m_Connection.CallFunction(ar);
			// The response is read into a temporary list so that changed items replace existing
			// entries by ID instead of being appended twice.
			Worklist wl = new Worklist(m_Connection, m_Platform, m_ManagedUser);
			IntList il = new IntList();
			// The items must be read before the deleted-ID list and the new markers, because that
			// is their order in the response.
			wl.Load(res);
			this.m_TotalCount = wl.m_TotalCount;

			if (m_Connection.Version > 0) 
			{
				il.Load(res);
				m_RowVersion = res.GetInt64();
				m_DeletedRowVersion = res.GetInt64();
				m_LastRefresh = res.GetDateTime();
			}
			// Add's or updates the existing list.
			for (int l = 0;l<wl.m_Items.Count;l++) 
			{
				WorklistItem wli = wl[l];
				// Removing by ID first turns this into an upsert. If the ID is not present, Remove
				// does nothing and the item is simply added.
				this.Remove(wli.ID);
				this.Add(wli);
			}

			// Deletions are applied after the upserts, so an ID that appears in both sets ends up
			// removed.
			for (int i = 0;i<il.Count;i++) 
			{
				this.Remove(il[i]);
			}
		}

		internal Worklist(Connection con, string platform, string manageduser)
		{
			m_Items = new ArrayList();
			m_RowVersion = 0;
			m_DeletedRowVersion = 0;
			m_Connection = con;
			m_Platform = platform;
			m_ManagedUser = manageduser;
		}

		internal Worklist(Connection con) 
		{
			m_Items = new ArrayList();
			m_Connection = con;
		}

		internal Worklist() 
		{
			m_Items = new ArrayList();
			m_RowVersion = 0;
			m_DeletedRowVersion = 0;
		}

		internal void Save(ArchiveX ar) 
		{
			ar.AddInt32(m_Items.Count);
			for (int l = 0;l<m_Items.Count;l++) 
			{
				WorklistItem wli = (WorklistItem) m_Items[l];
				wli.Save(ar);
			}
			// The total count is only part of the format from archive version 4 onward; Load reads
			// it under the same condition, so the two checks must stay in step.
			if (ar.Version >= 4)
			{
				ar.AddInt32(this.m_TotalCount);
			}
		}

		internal void Load(ArchiveX ar) 
		{
			int c = ar.GetInt32();
			// Each item is linked to this worklist so that WorklistItem.Open can use its platform.
			for (uint i = 0;i<c;i++) 
			{
				WorklistItem wli = new WorklistItem(m_Connection, this);
				wli.Load(ar);
				this.Add(wli);
			}
			if (ar.Version >= 4) 
			{
				this.m_TotalCount = ar.GetInt32();
			}
		}

		internal void Add(WorklistItem data) 
		{
			m_Items.Add(data);
		}

		/// <summary>
		/// Only the first item with a matching ID is removed; if there is no match, nothing
		/// happens.
		/// </summary>
		internal void Remove(int wid) 
		{
			for (int l = 0;l<m_Items.Count;l++) 
			{
				if (this[l].ID == wid) 
				{
					m_Items.RemoveAt(l);	
					break;
				}
			}
		}

		internal void RemoveIndex(int index) 
		{
			this.m_Items.RemoveAt(index);
		}

		internal void Open() 
		{
			sbyte i = m_Connection.Version;
		
			// Opens the worklist & items.
			
			ArchiveX ara = new ArchiveX();
			ara.AddVersion(i);
			ara.AddString("OpenWorklist");
			ara.AddString(m_Platform);
			ara.AddString(m_ManagedUser);
			ara.Update();

			ArchiveX arr = m_Connection.CallFunction(ara);
			Load(arr);
		}

		internal void Open2(WorklistCriteria wc) 
		{
			sbyte i = m_Connection.Version;
			ArchiveX ar;
			ar = new ArchiveX();
			ar.AddVersion(i);
			ar.AddString("OpenWorklist2");
			wc.Save(ar);
			ar.Update();
			ArchiveX arr = m_Connection.CallFunction(ar);
			Load(arr);
		}
	}

	/// <summary>
	/// Worklist Item contains the information about a particular activity.
	/// </summary>
	public class WorklistItem
	{
		internal int m_ID;
		internal ProcessInstance m_ProcInst;
		internal ActivityInstanceDestination m_ActInstDest;
		internal EventInstance m_EventInst;
		internal string m_Data;
		internal string m_SerialNumber;
		internal WorklistStatus m_Status;
		internal Worklist m_Worklist;
		internal Connection m_Connection;

		/// <summary>
		/// Worklist Item ID
		/// </summary>
		public int ID 
		{
			get 
				{
					return m_ID;
				}
		}
		/// <summary>
		/// Process Instance the worklist item belongs too
		/// </summary>
		public ProcessInstance ProcessInstance 
		{
			get 
				{
					return m_ProcInst;
				}
		}
		/// <summary>
		/// Activity the worklist item is pointing to.
		/// </summary>
		public ActivityInstanceDestination ActivityInstanceDestination 
		{
			get 
				{
					return m_ActInstDest;
				}
		}
		/// <summary>
		/// Event the worklist item is pointing too
		/// </summary>
		public EventInstance EventInstance 
		{
			get 
				{
					return m_EventInst;
				}
		}
		/// <summary>
		/// Data passed in from the parent process.
		/// </summary>
		public string Data 
		{
			get 
				{
					return m_Data;
				}
		}
		/// <summary>
		/// Serial Number of the worklist item
		/// </summary>
		public string SerialNumber 
		{
			get 
				{
					return m_SerialNumber;
				}
		}
		/// <summary>
		/// Status of the worklist item
		/// </summary>
		public WorklistStatus Status 
		{
			get 
				{
					return m_Status;
				}
		}

		/// <summary>
		/// Opens the instance of the worklist item returning all the information about the activity.
		/// </summary>
		/// <param name="Alloc">True if to be allocated before retrieving</param>
		/// <param name="IgnoreStatus">True if ignore status.</param>
		public void Open([MarshalAs(UnmanagedType.U1)]bool Alloc, [MarshalAs(UnmanagedType.U1)]bool IgnoreStatus) 
		{
			ArchiveX ar = new ArchiveX();
			ar.AddVersion(m_Connection.Version);
			ar.AddString("OpenWorklistItem");
			ar.AddString(m_SerialNumber);
			ar.AddString(m_Worklist.m_Platform);
			ar.AddBool(Alloc);
			ar.AddBool(IgnoreStatus);
			ar.Update();
      
			ArchiveX res = this.m_Connection.CallFunction(ar);
			this.Load(res);
		}

		/// <summary>
		/// Opens the instance of the worklist item returning all the information about the activity.
		/// </summary>
		/// <param name="Alloc">True if to allocate before retrieving</param>
		public void Open([MarshalAs(UnmanagedType.U1)]bool Alloc) 
		{
			Open(Alloc, false);
		}

		/// <summary>
		/// Opens the instance of the worklist item returning all the information about the activity.
		/// Will allocate if the worklist item is not already allocated.
		/// </summary>
		public void Open() 
		{
			Open(true, false);
		}

		/// <summary>
		/// Updates the current worklist item.
		/// </summary>
		public void Update() 
		{
			ArchiveX ar = new ArchiveX();
			ar.AddVersion(m_Connection.Version);
			ar.AddString("FinishWorklistItem");
			this.Save(ar);
			// Update reuses the finish request with both flags false, which saves the item's
			// fields without completing it. Finish sends the same request with the second flag
			// true.
			ar.AddBool(false);
			ar.AddBool(false);
			ar.Update();
      
			ArchiveX res = m_Connection.CallFunction(ar);
		}

		/// <summary>
		/// Finishes the worklist item, by checking all the rules and links, etc. and progresses
		/// the process to the next activity.
		/// </summary>
		/// <param name="Sync">True if to wait for all events to be executed else false to spin of in async mode</param>
		public void Finish([MarshalAs(UnmanagedType.U1)]bool Sync) 
		{
			ArchiveX ar = new ArchiveX();
			ar.AddVersion(m_Connection.Version);
			ar.AddString("FinishWorklistItem");
			this.Save(ar);
			ar.AddBool(Sync);
			ar.AddBool(true);
			ar.Update();
      
			ArchiveX res = m_Connection.CallFunction(ar);
		}

		/// <summary>
		/// Finishes the worklist item, by checking all the rules and links, etc. and progresses
		/// the process to the next activity. Runs async.
		/// </summary>
		public void Finish() 
		{
			this.Finish(false);
		}

		/// <summary>
		/// Redirects the current worklist item to the new user.
		/// </summary>
		/// <param name="User"></param>
		public void Redirect(string User) 
		{
			ArchiveX ar = new ArchiveX();
			ar.AddVersion(m_Connection.Version);
			ar.AddString("RedirectWorklistItem");
			ar.AddInt32(m_ID);
			ar.AddString(User);
			ar.Update();
			ArchiveX res = m_Connection.CallFunction(ar);
		}

		/// <summary>
		/// Releases the current worklist item and will be available to any user to take
		/// onto their worklist, depending on their security rights.
		/// </summary>
		public void Release() 
		{
			ArchiveX ar = new ArchiveX();
			ar.AddVersion(m_Connection.Version);
			ar.AddString("ReleaseWorklistItem");
			ar.AddInt32(m_ID);
			ar.Update();

			ArchiveX res = m_Connection.CallFunction(ar);
		}

		/// <summary>
		/// Sleeps the current worklist item for the time specified or until it is manually woken up.
		/// </summary>
		/// <param name="Flags"></param>
		/// <param name="Seconds">Number of seconds or until it is manually woken up.</param>
		public void Sleep([MarshalAs(UnmanagedType.U1)]bool Flags, int Seconds) 
		{
			ArchiveX ar = new ArchiveX();
			ar.AddVersion(m_Connection.Version);
			ar.AddString("SleepWorklistItem");
			ar.AddInt32(m_ID);
			ar.AddBool(Flags);
			ar.AddInt32(Seconds);
			ar.Update();
			ArchiveX res = m_Connection.CallFunction(ar);
		}

		/// <summary>
		/// Sleeps the current worklist item without a time limit.
		/// </summary>
		/// <param name="Flags"></param>
		public void Sleep([MarshalAs(UnmanagedType.U1)]bool Flags) 
		{
			// Passing -1 seconds sleeps the item with no time limit, as described above.
			this.Sleep(Flags, -1);
		}

		/// <summary>
		/// Goes back to the activity specified.
		/// </summary>
		/// <param name="Activity">Activity name to go back to. The routing links will be followed to this point.</param>
		/// <param name="Sync">True if to run all events inline, false runs the events async.</param>
		public void GotoActivity(string Activity, [MarshalAs(UnmanagedType.U1)]bool Sync) 
		{
			ArchiveX ar = new ArchiveX();
			ar.AddVersion(m_Connection.Version);
			ar.AddString("GotoActivity");
			// GotoActivity acts on the whole process instance, identified by its ID, rather than
			// on this item's ID.
			ar.AddInt32(this.m_ProcInst.m_ID);
			ar.AddString(Activity);
			ar.AddBool(Sync);
			ar.Update();
			ArchiveX res = m_Connection.CallFunction(ar);
		}

		/// <summary>
		/// Goes back to the activity specified. Runs async mode.
		/// </summary>
		/// <param name="Activity">Activity name to go back to. The routing links will be followed to this point.</param>
		public void GotoActivity(string Activity) 
		{
			this.GotoActivity(Activity, false);
		}

		internal WorklistItem(Connection con, Worklist wl) 
		{
			this.m_Connection = con;
			this.m_Worklist = wl;
			this.Reset();
		}

		internal WorklistItem() 
		{
			Reset();
		}

		internal void Reset() 
		{
			// Reset builds the process instance from m_Connection. Constructors must assign
			// m_Connection before calling Reset, or on-demand loads later would have no
			// connection.
			m_ProcInst = new ProcessInstance(m_Connection);
			m_ActInstDest = new ActivityInstanceDestination(this.m_ProcInst);
			m_EventInst = new EventInstance();
		}

		internal void Save(ArchiveX ar) 
		{
			ar.AddInt32(m_ID);
			ar.AddByte((byte)m_Status);
			ar.AddString(m_Data);
			ar.AddString(m_SerialNumber);
			m_ProcInst.Save(ar);
			m_ActInstDest.Save(ar);
			m_EventInst.Save(ar);
		}

		internal void Load(ArchiveX ar) 
		{
			// Reset creates fresh child objects so that fields from an earlier load do not remain.
			// Without it, DataFields.Add would throw on the duplicate names.
			this.Reset();
			m_ID = ar.GetInt32();
			m_Status = (WorklistStatus) ar.GetByte();
			m_Data = ar.GetString();
			m_SerialNumber = ar.GetString();
			m_ProcInst.Load(ar);
			m_ActInstDest.Load(ar);
			m_EventInst.Load(ar);
		}
	}

	/// <summary>
	/// Data Field object, representing a data field for a process, activity, event instance.
	/// </summary>
	public partial class DataField
	{
		internal int m_ID;
		internal string m_Name;
		internal object m_Value;
		internal DataType m_Type;
		internal string m_MetaData;
		internal bool m_Modified;
		internal bool m_OnDemand;
		internal bool m_Loaded;
		internal ProcessInstance m_ProcInst;

		/// <summary>
		/// Data field name
		/// </summary>
		public string Name 
		{
			get 
				{
					return m_Name;
				}
		}

		/// <summary>
		/// Value of the data field as its .NET native type.
		/// </summary>
		public object Value 
		{
			get 
				{
					// On-demand fields carry no value until first read; this getter fetches it
					// from the server once. Setting Value also marks it loaded, so a value the
					// caller set is never replaced by a fetch.
					if (!m_Loaded) 
					{
						LoadValue();
					}
					return m_Value;
				}
			set 
				{
					// The incoming value is coerced to the field's declared type so that Save
					// writes the matching wire form. A failed conversion throws before m_Modified
					// is set. For the binary type, a value that is not a byte[] becomes null.
					switch (m_Type) 
					{
						case DataType.TypeLong:
							m_Value = (long) Convert.ToInt64(value);
							break;

						case DataType.TypeInteger:
							m_Value = (int)Convert.ToInt32(value);
							break;

						case DataType.TypeDouble:
							m_Value = (double)Convert.ToDouble(value);
							break;

						case DataType.TypeDecimal:
							m_Value = (decimal) Convert.ToDecimal(value);
							break;

						case DataType.TypeDate:
							m_Value = (DateTime) Convert.ToDateTime(value);
							break;

						case DataType.TypeString:
							m_Value = (string) Convert.ToString(value);
							break;

						case DataType.TypeBinary:
							m_Value = value as byte[];
							break;

						case DataType.TypeBoolean:
							m_Value = Convert.ToBoolean(value);
							break;
					}
					m_Modified = true;
					m_Loaded = true;
				}
		}
		/// <summary>
		/// Meta data of the data field
		/// </summary>
		public string MetaData 
		{
			get 
				{
					return m_MetaData;
				}
		}

		internal DataField(ProcessInstance pi)
		{
			m_Modified = false;
			m_ProcInst = pi;
		}

		internal DataField()
		{
			m_Modified = false;
			m_Loaded = false;
		}

		internal void Save(ArchiveX ar) 
		{
			ar.AddInt32(m_ID);
			ar.AddString(m_Name);
			ar.AddByte((byte)m_Type);
			// The flag written next is the inverse of the local: true means the value is left out
			// because it was never fetched. An on-demand field that was never read or set goes out
			// without its value, so Save never forces a round trip.
			if (ar.Version >= 1) // On-demand started...
			{
				bool isondemand;
				if (m_OnDemand && !m_Loaded) 
				{
					isondemand = false;
				}
				else 
				{
					isondemand = true;
				}

				ar.AddBool(!isondemand);
				if (isondemand) 
				{
					this.SaveValueToArchive(ar);
				}
			}
			else 
			{
				this.SaveValueToArchive(ar);
			}
			ar.AddString(m_MetaData);
			ar.AddBool(true);
		}

		internal void Load(ArchiveX ar) 
		{
			m_ID = ar.GetInt32();
			m_Name = ar.GetString();
      
			m_Type = (DataType)ar.GetByte();
			if (ar.Version >= 1) 
			{
				m_OnDemand = ar.GetBool();
			}
			// When the field is on demand no value follows in the stream, so reading one here
			// would shift every later read. Note that m_OnDemand stays false for archive versions
			// below 1, so the value is always read inline there.
			if (!m_OnDemand) 
			{
				LoadValueFromArchive(ar);
			}
			m_MetaData = ar.GetString();
			
			// The trailing bool written by Save must be consumed to keep the stream aligned, even
			// though its value is not used.
			bool boolean = ar.GetBool();
		}

		internal void LoadValue() 
		{
			ArchiveX ar = new ArchiveX();
			ar.AddVersion(m_ProcInst.m_Connection.Version);
			ar.AddString("LoadFieldOnDemand");
			// Every type except string is fetched as raw bytes and decoded by LoadValueFromBytes;
			// strings come back as text.
			bool isbinary = m_Type == DataType.TypeString ? false : true; // Everything but string
			// A field with an ID is looked up by process instance ID and field ID. A field with ID
			// 0 is instead looked up by process ID and field name.
			if (m_ID != 0) 
			{
				ar.AddBool(true);
				ar.AddInt32(m_ProcInst.m_ID);
				ar.AddInt32(m_ID);
				ar.AddBool(isbinary);
			}
			else 
			{
				ar.AddBool(false);
				ar.AddBool(true);
				ar.AddInt32(m_ProcInst.m_ProcID);
				ar.AddString(m_Name);
				ar.AddBool(isbinary);
			}
			ar.Update();
			ArchiveX res = m_ProcInst.m_Connection.CallFunction(ar);
			if (isbinary) 
			{
				// This local shadows the field of the same name; the field itself is filled by
				// LoadValueFromBytes.
				byte[] m_Value = res.GetByteArray();
				LoadValueFromBytes(m_Value);
			}
			else 
			{
				this.m_Value = res.GetString();
			}
			m_Loaded = true;
		}

		internal void LoadValueFromBytes(byte[] buf) 
		{
			switch (m_Type) 
			{
				case DataType.TypeLong:
					m_Value = (long) K2Bytes.GetInt64(buf);
					break;

				case DataType.TypeInteger:
					m_Value = (int) K2Bytes.GetInt32(buf);
					break;

				case DataType.TypeDouble:
					m_Value = (double) K2Bytes.GetDouble(buf);
					break;

				case DataType.TypeDecimal:
					m_Value = (decimal) K2Bytes.GetDecimal(buf);
					break;

				case DataType.TypeDate:
					m_Value = (DateTime) K2Bytes.GetDateTime(buf);
					break;

				// String values never reach this path, because LoadValue reads them directly as
				// text.
				case DataType.TypeString:
					break;

				case DataType.TypeBinary:
					m_Value = (byte[]) buf;
					break;

				case DataType.TypeBoolean:
					m_Value = K2Bytes.GetBool(buf);
					break;
			}
		}

		internal void LoadValueFromArchive(ArchiveX ar) 
		{
			switch (m_Type) 
			{
				case DataType.TypeLong:
					m_Value = (long) ar.GetInt64();
					break;

				case DataType.TypeInteger:
					m_Value = (int) ar.GetInt32();
					break;

				case DataType.TypeDouble:
					m_Value = (double) ar.GetDouble();
					break;

				case DataType.TypeDecimal:
					m_Value = (decimal) ar.GetDecimal();
					break;

				case DataType.TypeDate:
					m_Value = (DateTime) ar.GetDateTime();
					break;

				case DataType.TypeString:
					m_Value = (string) ar.GetString();
					break;

				case DataType.TypeBinary:
					m_Value = (byte[]) ar.GetByteArray();
					break;

				case DataType.TypeBoolean:
					m_Value = ar.GetBool();
					break;
			}
			m_Loaded = true;
		}

		internal string GetValueAsString() 
		{
			if (m_Value == null) 
			{
				return "";
			}

			// Binary values are rendered as Base64 because arbitrary bytes cannot be represented
			// as plain text.
			if (m_Type == DataType.TypeBinary) 
			{
				return Convert.ToBase64String((byte[])m_Value);
			}
			return Convert.ToString(m_Value);
		}
	}

	/// <summary>
	/// Collection of data fields for an object like in activity instance.
	/// </summary>
	public class DataFields:IEnumerable
	{
		internal Hashtable m_Items;
		internal ProcessInstance m_ProcInst;

		/// <summary>
		/// Enumerator for the data fields
		/// </summary>
		/// <returns>Data field IEnumerator interface.</returns>
		public virtual IEnumerator	 GetEnumerator()
		{
			return new FieldEnumerator(m_Items.GetEnumerator());
		}

		/// <summary>
		/// Index based accessor for the data fields.
		/// </summary>
		public DataField this[int Index] 
		{
			get 
				{
					// The fields are held in a Hashtable, so index order follows hash order, not
					// the order in which fields were loaded or added. Each call walks the
					// enumerator from the start.
					if (Index>=0 && Index < this.m_Items.Count) 
					{
						IEnumerator d = this.GetEnumerator();
						d.MoveNext(); //sets at first record.
						if (Index > 0) 
						{
							for (uint p = 0;p < Index;p++) 
							{
								d.MoveNext();
							}
						}
						return (DataField)d.Current;
					}
					throw new Exception("Index out of range");
				}
		}

		/// <summary>
		/// Name based accessor for the data fields, ignoring case; an unknown name gives null.
		/// </summary>
		public DataField this[string Index] 
		{
			get 
				{
					return GetItem(Index);
				}
		}

		/// <summary>
		/// Count of data fields.
		/// </summary>
		public int Count 
		{
			get	{return this.m_Items.Count;}
		}

		internal DataFields(ProcessInstance pi)
		{
			m_Items = new Hashtable();
			m_ProcInst = pi;
		}

		internal void Save(ArchiveX ar) 
		{
			// The field count is not known until the loop below has filtered the fields, so a zero
			// is written as a placeholder and patched afterwards through the saved position. For
			// example, with 5 fields of which 2 were set, the slot first holds 0 and is then set
			// to 2.
			int savedataindex = ar.Position;
			ar.AddInt32(0);
			IEnumerator rd = this.GetEnumerator();
			int savedatacount = 0;
			if (rd.MoveNext()) 
			{
				do 
				{
					DataField item = (DataField) rd.Current;
					if (item.m_Modified || m_ProcInst.m_SaveAllFields) 
					{
						savedatacount++;
						item.Save(ar);
					}
				} while (rd.MoveNext());
			}
			// This must run after every item has been written; the position recorded before the
			// placeholder is what ties the count to its slot.
			ar.SetInt32(savedataindex, savedatacount);
		}
	
		internal void Load(ArchiveX ar) 
		{
			int n = ar.GetInt32();
			for (uint i = 0;i<n;i++) 
			{
				DataField df = new DataField(m_ProcInst);
				df.Load(ar);
				this.Add(df);
			}
		}

		// Indexed by uppercase
		internal DataField GetItem(string Index) 
		{
			// Lookups are case-insensitive because keys are stored upper-cased; an unknown name
			// returns null.
			return (DataField) m_Items[Index.ToUpper()];
		}

		internal void Add(DataField data) 
		{
			// Keys are the upper-cased name, so names that differ only in case collide.
			// Hashtable.Add throws on a duplicate key.
			m_Items.Add(data.m_Name.ToUpper(), data);
		}

		internal void LoadBytes(byte[] bytes) 
		{
			ArchiveX ar = new ArchiveX(bytes);
			Load(ar);
		}
	}
}
