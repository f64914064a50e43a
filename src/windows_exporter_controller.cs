/*
 * Runs as a Windows service that listens on a named pipe for one-line text commands and starts or
 * stops the "windows_exporter" service in response. OnStart launches the pipe loop on a background
 * task with a cancellation token that OnStop cancels. Each pass of the loop opens a fresh pipe
 * instance, waits for one client, reads a single line and hands it to ProcessCommand. A shared
 * start counter lets repeated "start" requests be balanced by "stop" requests, so the exporter is
 * stopped only when the count is zero. Activity and errors are written to a custom event log.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace windows_exporter_controller
{
    public class WindowExporterControllerService : ServiceBase
    {
        private const string PipeName = "/tmp/toda_service_pipe";
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Number of "start" commands not yet matched by a "stop". It is changed only in
        /// ProcessCommand, which the pipe loop calls one command at a time.
        /// </summary>
        private int _startCount = 0;

        private System.ComponentModel.IContainer components = null;

        private EventLog eventLog1;
        public WindowExporterControllerService()
        {
            InitializeComponent();
            
            eventLog1 = new System.Diagnostics.EventLog();
            // Registers the source and its log on the first run; later runs find the source
            // already present and just bind to it.
            if (!System.Diagnostics.EventLog.SourceExists("windows_exporter_controller"))
            {
                System.Diagnostics.EventLog.CreateEventSource(
                    "windows_exporter_controller", "windows_exporter_controller_log");
            }
            eventLog1.Source = "windows_exporter_controller";
            eventLog1.Log = "windows_exporter_controller_log";
        }

        protected override void OnStart(string[] args)
        {
            _cancellationTokenSource = new CancellationTokenSource();
            // Runs the loop off the service control thread so OnStart returns promptly. The token
            // is how the loop is told to end.
            Task.Run(() => StartNamedPipeServer(_cancellationTokenSource.Token));
        }

        protected override void OnStop()
        {
            // The loop sees the cancellation at its next check or during the one-second error
            // pause; the blocking WaitForConnection call does not watch the token.
            _cancellationTokenSource?.Cancel();
        }

        private void StartNamedPipeServer(CancellationToken cancellationToken)
        {
            
            // The access list is built once and reused for every pipe instance the loop creates.
            var pipeSecurity = new System.IO.Pipes.PipeSecurity();
            // Allow all Users to do ReadWrite
            pipeSecurity.AddAccessRule(new System.IO.Pipes.PipeAccessRule(
                new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.WorldSid, null),
                        System.IO.Pipes.PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
            // Clients are local only: refuse connections from network logons
            pipeSecurity.AddAccessRule(new System.IO.Pipes.PipeAccessRule(
                new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.NetworkSid, null),
                        System.IO.Pipes.PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
            // Give the service's own account full control
            pipeSecurity.AddAccessRule(new System.IO.Pipes.PipeAccessRule(
                System.Security.Principal.WindowsIdentity.GetCurrent().Owner, System.IO.Pipes.PipeAccessRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                     // The pipe is inbound and byte-mode, and a new instance is created for each
                     // connection and disposed after one command, so each client gets to send
                     // exactly one line.
                     using (var pipeServer = new NamedPipeServerStream(PipeName,
                        System.IO.Pipes.PipeDirection.In, 
                        System.IO.Pipes.NamedPipeServerStream.MaxAllowedServerInstances,
                        System.IO.Pipes.PipeTransmissionMode.Byte, 
                        System.IO.Pipes.PipeOptions.Asynchronous, 
                        0, 0, pipeSecurity))
                    {
                        eventLog1.WriteEntry("Waiting for a connection...");
                        pipeServer.WaitForConnection();                        

                        using (var reader = new StreamReader(pipeServer))
                        {
                            // Only the first line is read; anything after it is dropped when the
                            // pipe closes. A null result means the client disconnected without
                            // sending a line.
                            string command = reader.ReadLine();
                            if (command != null)
                            {
                                ProcessCommand(command);
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    eventLog1.WriteEntry($"Error: {ex.Message}");
                    // Pausing for a second keeps a repeating failure from spinning and flooding
                    // the log. The wait ends early if cancellation arrives.
                    cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
                }
            }
        }

        private void ProcessCommand(string command)
        {
            eventLog1.WriteEntry($"received command:'{command}'");
            try
            {
                using (var sc = new ServiceController("windows_exporter"))
                {
                    // The match ignores case but does not trim, so "Start" is accepted while "
                    // start" falls through to the unknown-command branch.
                    if (string.Equals(command, "start", StringComparison.OrdinalIgnoreCase))
                    {

                        // Start MUST implement a counter so that 2 instances can't stop the service
                        // that could be in use.

                        if (sc.Status != ServiceControllerStatus.Running && sc.Status != ServiceControllerStatus.StartPending)
                        {
                            eventLog1.WriteEntry("Starting service: windows_exporter");
                            sc.Start();
                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                            eventLog1.WriteEntry("Service windows_exporter started successfully.");
                        }
                        else
                        {
                            eventLog1.WriteEntry("Service windows_exporter is already running.");
                        }
                        // The count goes up even when the service was already running. It is
                        // skipped if Start or the wait throws, because the exception leaves the
                        // block first.
                        _startCount++;
                    }
                    else if (string.Equals(command, "stop", StringComparison.OrdinalIgnoreCase))
                    {
                        // Stop MUST implement a counter so that 2 instances can't stop the service
                        // that could be in use.
                        if (_startCount > 0)
                        {
                            _startCount--;
                        }

                        // Example: after two starts the count is 2. The first stop lowers it to 1
                        // and leaves the service running; the second lowers it to 0 and stops the
                        // service. A stop that arrives while the count is already 0 stops the
                        // service directly.
                        if (_startCount == 0 && sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
                        {
                            eventLog1.WriteEntry("Stopping service: windows_exporter");
                            sc.Stop();
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                            eventLog1.WriteEntry("Service windows_exporter stopped successfully.");
                        }
                        else
                        {
                            eventLog1.WriteEntry("Service windows_exporter is already stopped.");
                        }
                    }
                    else
                    {
                        eventLog1.WriteEntry($"Unknown command: {command}");
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                // This covers the service not being found or refusing the requested state change.
                eventLog1.WriteEntry($"Error: The service 'windows_exporter' could not be controlled. {ex.Message}");
            }
            catch (System.ServiceProcess.TimeoutException ex)
            {
                // WaitForStatus throws this after 30 seconds. For a stop, the counter has already
                // been decremented by then.
                eventLog1.WriteEntry($"Error: Timeout while waiting for the service 'windows_exporter' to change its state. {ex.Message}");
            }
            catch (Exception ex)
            {
                eventLog1.WriteEntry($"Error: An unexpected error occurred while controlling the service. {ex.Message}");
            }            
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes designer-managed components before letting ServiceBase release its own
            // resources.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.eventLog1 = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            
            // 
            // Service1
            // 
            this.ServiceName = "Service1";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();
            
        }
    }

    static class Program
    {
        static void Main()
        {
            // Hands the service to the Service Control Manager and blocks until it stops. This
            // works only when the program is launched as a service.
            ServiceBase.Run(new ServiceBase[] { new WindowExporterControllerService() });
        }
    }
}
