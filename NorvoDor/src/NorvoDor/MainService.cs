/*
 * Runs the Listener as a Windows service and writes its lifecycle and log messages to the
 * Application event log under the TelmeTro source. The constructor makes sure that source exists
 * before assigning it to eventLog1. OnStart builds the Listener, marks it as running as a service,
 * stamps it with the assembly version, wires its error and log events, and only then starts it. A
 * listen error logs the failure and stops the service, which brings control to OnStop.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Reflection;
using TelmeTro;

namespace NorvoDor
{
    public partial class MainService : ServiceBase
    {
        private Listener m_listener;

        public MainService()
        {
            InitializeComponent();
            eventLog1 = new System.Diagnostics.EventLog();
            // Entries can only be written under a registered source, so the source is created once
            // and later starts skip this step.
            if (!System.Diagnostics.EventLog.SourceExists("TelmeTro"))
            {
                System.Diagnostics.EventLog.CreateEventSource(
                    "TelmeTro", "Application");
            }
            eventLog1.Source = "TelmeTro";
            eventLog1.Log = "Application";
        }

        protected override void OnStart(string[] args)
        {
            eventLog1.WriteEntry("Service starting", EventLogEntryType.Information);
            m_listener = new Listener();
            m_listener.RunningAsService = true;
            m_listener.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            m_listener.OnListenError += new Action<Listener, Exception>(m_listener_OnListenError);
            m_listener.OnLog += new Action<Listener, string>(m_listener_OnLog);
            m_listener.Start();
            eventLog1.WriteEntry("Service started", EventLogEntryType.Information);
        }

        void m_listener_OnLog(Listener listener, string msg)
        {
            eventLog1.WriteEntry(msg, EventLogEntryType.Information);
        }

        void m_listener_OnListenError(Listener listener, Exception ex)
        {
            eventLog1.WriteEntry("Listener could not be started:" + ex.Message, EventLogEntryType.Error);
            // ServiceBase.Stop ends in OnStop, which calls Stop on the same listener that reported
            // the error.
            Stop();
        }

        protected override void OnStop()
        {
            eventLog1.WriteEntry("Service stopped", EventLogEntryType.Information);
            // m_listener is assigned only in OnStart, so this relies on OnStart having run first.
            m_listener.Stop();
        }
    }
}
