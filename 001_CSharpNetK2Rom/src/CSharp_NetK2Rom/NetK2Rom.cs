/*
 * Starts a workflow process instance on a server and reads back the data of the matching worklist
 * item. Callers set Server, Project, Process, Folio and the two comma-separated field lists, then
 * call CreateProcess. CreateProcess opens one Connection, creates and starts the instance,
 * searches the worklist for an item of that instance and stores its Data, then closes the
 * connection. All state lives in the private string fields behind the properties.
 */
using SourceCode.K2ROM;
using System;

namespace CSharp_NetK2Rom
{
    public class NetK2Rom : iK2Rom
    {
        String m_Server;
        String m_Project;
        String m_Process;
        String m_Folio;
        String m_Data;
        String m_DataNames;
        String m_DataValues;
        public bool CreateProcess()
        {
            String commas = ",";
            char[] commaChar = commas.ToCharArray();
            String[] strDelimitedDataFieldNames = null;
            String[] strDelimitedDataFieldValues = null;
            // Names and values are split on commas and paired by array index. This runs before the
            // try, so a null list throws to the caller instead of returning false.
            strDelimitedDataFieldNames = DataFieldsCommaDelStrNames.Split(commaChar);
            strDelimitedDataFieldValues = DataFieldsCommaDelStrValues.Split(commaChar);

            Connection k2Connection = new Connection();
            ProcessInstance processInstance;
            Worklist worklist;

            bool result = true;
            try
            {
                k2Connection.Open(Server);
                // The instance is named by Project and Process joined with a backslash; for
                // example, Project "Sales" and Process "Order" give Sales\Order.
                processInstance = k2Connection.CreateProcessInstance(Project + @"\" + Process);
                for (int i = 0; i <= strDelimitedDataFieldNames.GetUpperBound(0) - 1; i++)
                    processInstance.DataFields[strDelimitedDataFieldNames[i]].Value = strDelimitedDataFieldValues[i];

                // An empty or whitespace Folio is replaced by the current local time as text. A
                // null Folio throws here, and the method then returns false.
                if (Folio.Trim() == "")
                    processInstance.Folio = System.DateTime.Now.ToString();
                else
                    processInstance.Folio = Folio;
                k2Connection.StartProcessInstance(processInstance, true);
                String serialNumber = processInstance.ID.ToString();

                //
                // switch to asp role and retrieve the data
                //
                worklist = k2Connection.OpenWorklist("ASP");
                // Items are matched to the new instance by comparing instance IDs as strings. If
                // none matches, Data keeps its earlier value.
                foreach (WorklistItem item in worklist)
                {
                    String serialNumber2;
                    serialNumber2 = item.ProcessInstance.ID.ToString();
                    if (serialNumber2 == serialNumber)
                    {
                        item.Open();
                        Data = item.Data;
                        break;
                    }
                }
                }
            catch (Exception ex)
            {
                // Any exception from opening, creating, starting or reading the worklist ends up
                // here and only sets the result to false.
                result= false;
            }
            finally
            {
                // Runs on both success and failure, so the connection opened above is closed
                // before the method returns.
                k2Connection.Close();
            }
            return result;
 
        }

        public String Project
        {
            get
            {
                return m_Project;
            }
            set
            {
                m_Project = value;
            }
        }
        public String Process
        {
            get
            {
                return m_Process;
            }
            set
            {
                m_Process = value;
            }
        }
        public String Server
        {
            get
            {
                return m_Server;
            }
            set
            {
                m_Server = value;
            }
        }
        public String Folio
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
        public String Data
        {
            get
            {
                return m_Data;
            }
            set
            {
                m_Data = value;
            }
        }

        public String DataFieldsCommaDelStrNames
        {
            get
            {
                return m_DataNames;
            }
            set
            {
                m_DataNames = value;
            }
        }

        public String DataFieldsCommaDelStrValues
        {
            get
            {
                return m_DataValues;
            }
            set
            {
                m_DataValues = value;
            }
        }

    }
}
