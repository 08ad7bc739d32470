/*
 * Sends one string per connection to a named pipe on the local machine. Send connects
 * synchronously, starts an asynchronous write and returns; AsyncSend finishes the write on a
 * completion thread and then disposes the stream. The stream is passed as the async state, so Send
 * disposes it on a connect failure and AsyncSend disposes it once the write has started. The text
 * is UTF-8, which matches the decoding PipeServer uses.
 */
using System;
using System.IO.Pipes;
using System.Text;

namespace PenBatteryNotifier
{
    public class PipeClient
    {
        private static PipeClient instance;

        public static PipeClient Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new PipeClient();
                }
                return instance;
            }
        }

        public void Send(string SendStr , string PipeName , int TimeOut = 1000)
        {
            NamedPipeClientStream pipeStream = null;
            try
            {
                // TimeOut is in milliseconds; with the default of 1000, Connect throws
                // TimeoutException, caught below, if no server instance is free within one second.
                pipeStream = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut,PipeOptions.Asynchronous);
                // Connect to the pipe or wait until the pipe is available.
                pipeStream.Connect(TimeOut);
                
                byte[] buffer = Encoding.UTF8.GetBytes(SendStr);
                // Send returns before the bytes are written; "endcmdl", for example, becomes 7
                // bytes handed to BeginWrite.
                pipeStream.BeginWrite(buffer, 0, buffer.Length, new AsyncCallback(AsyncSend), pipeStream);
            }
            catch (TimeoutException exception)
            {
                ErrorLog.WriteError("Timeout exception in connecting pipe server : " + exception.Message);
                pipeStream?.Dispose();
            }
            catch (Exception exception)
            {
                ErrorLog.WriteError("Exception in connecting pipe server = " + exception.Message + " " + exception.StackTrace);
                pipeStream?.Dispose();
            }
        }

        private void AsyncSend(IAsyncResult iar)
        {
            try
            {
                NamedPipeClientStream pipeStream = (NamedPipeClientStream)iar.AsyncState;
                pipeStream.EndWrite(iar);
                pipeStream.Flush();
                pipeStream.Close();
                pipeStream.Dispose();
            }
            catch (Exception exception)
            {
                ErrorLog.WriteError("Exception in async send : " + exception.Message + " " + exception.StackTrace);
                ((NamedPipeClientStream)iar.AsyncState).Dispose();
            }
        }
    }//end pipeclient
}
