/*
 * Runs a named-pipe server that hands each client's message, as a string, to one callback and then
 * waits again on a fresh pipe instance. Listen stores the callback and pipe name in fields,
 * creates the first instance with an access list and begins an asynchronous wait.
 * WaitForConnectionCallBack reads the message, calls the callback, closes the pipe and re-creates
 * it from those stored fields. On an exception in that cycle it closes the failed instance and
 * calls Listen again.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace PenBatteryNotifier
{
    public class PipeServer
    {
        private static PipeServer instance;
        private bool isPipesServerStarted;
        public static PipeServer Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new PipeServer();
                }
                return instance;
            }
        }

        public bool IsPipesServerStarted { get { return isPipesServerStarted; } set { isPipesServerStarted = value; } }

        /// <summary>
        /// Size in bytes of both the in and out buffers for every pipe instance created here.
        /// </summary>
        internal const int buffersize = 2048;

        public event DelegateMessage PipeMessage
        {
            add { pipeMessageHandler += value; }
            remove { pipeMessageHandler -= value; }
        }
        public delegate void DelegateMessage(string Reply);

        DelegateMessage pipeMessageHandler;
        private string _pipeName;

        /// <summary>
        /// Assigns the callback rather than adding it, so any handlers attached earlier through
        /// PipeMessage, which share this field, are replaced. A failure while creating the pipe is
        /// logged and no wait is started.
        /// </summary>
        public void Listen(string PipeName, DelegateMessage pipeServerCallback)
        {
            try
            {
                pipeMessageHandler = pipeServerCallback;
                _pipeName = PipeName;
                //start listening to the pipe

                System.IO.Pipes.PipeSecurity PsPipeSecurity = CreateSystemIOPipeSecurity();

                NamedPipeServerStream serverStream = NamedPipeServerStreamAcl.Create(PipeName, System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.NamedPipeServerStream.MaxAllowedServerInstances,System.IO.Pipes.PipeTransmissionMode.Byte,System.IO.Pipes.PipeOptions.Asynchronous,buffersize,buffersize,PsPipeSecurity,HandleInheritability.None);
                serverStream.BeginWaitForConnection(new AsyncCallback(WaitForConnectionCallBack), serverStream);
            }
            catch (Exception exception)
            {
                ErrorLog.WriteError("Exception in starting PipeServer : " + exception.Message + " " + exception.StackTrace);
            }
        }

        /// <summary>
        /// Runs on a completion thread chosen by the runtime when a client connects, so the
        /// callback runs there too, not on a UI thread.
        /// </summary>
        private void WaitForConnectionCallBack(IAsyncResult iar)
        {
            try
            {
                NamedPipeServerStream pipeServer = (NamedPipeServerStream)iar.AsyncState;
                pipeServer.EndWaitForConnection(iar);

                // Read data from client here..
                byte[] buffer = new byte[255];
                // A single Read decides the message, up to 255 bytes: a client writing "endcmdl"
                // gives pipeBytesRead 7 and the string "endcmdl", and a client that disconnects
                // without writing gives 0 and an empty string.
                int pipeBytesRead = pipeServer.Read(buffer, 0, 255);
                string strMsg = Encoding.UTF8.GetString(buffer, 0, pipeBytesRead);

                pipeMessageHandler(strMsg);

                // Close the pipe.
                pipeServer.Close();
                pipeServer = null;

                // A closed instance cannot accept another client, so a new one with the same name,
                // options and access list is created for the next wait.
                PipeSecurity PsPipeSecurity = CreateSystemIOPipeSecurity();
                // Recursively wait for the connection again and again....
                pipeServer = NamedPipeServerStreamAcl.Create(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, buffersize, buffersize, PsPipeSecurity, HandleInheritability.None);
                pipeServer.BeginWaitForConnection(new AsyncCallback(WaitForConnectionCallBack), pipeServer);
            }
            catch (Exception exception)
            {
                ErrorLog.WriteError("Exception in PipeServer wait : " + exception.Message + " " + exception.StackTrace);
                // Close the failed pipe and wait for the next client.
                ((NamedPipeServerStream)iar.AsyncState).Close();
                Listen(_pipeName, pipeMessageHandler);
            }
        }

        /// <summary>
        /// Builds the access list given to every instance: read/write for authenticated users, and
        /// full control for Administrators and for the account running this process. SetAccessRule
        /// replaces any earlier Administrators rules rather than adding one more.
        /// </summary>
        private System.IO.Pipes.PipeSecurity CreateSystemIOPipeSecurity()
        {
            System.IO.Pipes.PipeSecurity PsPipeSecurity = new System.IO.Pipes.PipeSecurity();

            // Allow authenticated users to read and write to the pipe.
            PsPipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                                                            PipeAccessRights.ReadWrite, AccessControlType.Allow));

            // Allow Administrators full access to the pipe.
            PsPipeSecurity.SetAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                                                            PipeAccessRights.FullControl, AccessControlType.Allow));

            // Allow the account running this process full access to the pipe.
            PsPipeSecurity.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,
                                                            PipeAccessRights.FullControl, AccessControlType.Allow));

            return PsPipeSecurity;
        }


    }//end pipeserver
}
