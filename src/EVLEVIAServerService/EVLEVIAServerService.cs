/*
 * Runs as a Windows service that collects timestamped messages in one string and writes them in
 * batches to its own event log. The constructor sets up the event source before anything is
 * logged. OnStart passes the instance to HttpServer.
 */
using System;
using System.ServiceProcess;
using BriviNor;

namespace EVLEVIAServerService
{
    public partial class EVLEVIAServerService : ServiceBase, IBriviNor
    {
        string Messages = "";

        public EVLEVIAServerService()
        {
            InitializeComponent();
            
       
            // ServiceName is set before CreateLogger because it becomes the event source name.
            this.ServiceName = "EVLEVIA Server Service";
            CreateLogger();
        }


        public void Log()
        {
            if (!string.IsNullOrEmpty(Messages.Trim()))
            {
                System.Diagnostics.EventLogEntryType myType = System.Diagnostics.EventLogEntryType.Information;

                // One occurrence of "error", in any case, marks the whole batch as an Error entry.
                if (Messages.ToLower().Contains("error"))
                {
                    myType = System.Diagnostics.EventLogEntryType.Error;
                }


                this.EventLog.WriteEntry(Messages, myType);
                // Clearing the buffer after writing means each message is logged only once.
                Messages = "";
            }
        }

        public void AddMessage(string message)
        {
            // "hh" is a 12-hour clock without AM/PM, so 14:05:09 is shown as 02:05:09.
            Messages += DateTime.Now.ToString("hh:mm:ss")+" - "+message + "\n";

        }

        public string ShowGUI()
        {
            return "There is no GUI to show";
        }

        protected override void OnStart(string[] args)
        {
            HttpServer server = new HttpServer(this);
            
            
        }

        protected override void OnStop()
        {
        }

        protected void CreateLogger()
        {
            ((System.ComponentModel.ISupportInitialize)(this.EventLog)).BeginInit();

            if (!System.Diagnostics.EventLog.SourceExists(this.ServiceName))
            {
                System.Diagnostics.EventLog.CreateEventSource(this.ServiceName, "EVLEVIA Server");
            }

            ((System.ComponentModel.ISupportInitialize)(this.EventLog)).EndInit();

            this.EventLog.Source = this.ServiceName;
            this.EventLog.Log = "EVLEVIA Server";
        }
    }
}
