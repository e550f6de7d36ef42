/*
 * Answers session-ticket requests over a local named pipe. A background listener thread creates a
 * server pipe instance, waits for a client and reads one message as the ticket. It writes back a
 * reply that begins with that ticket and adds two challenge values, then disconnects and waits for
 * the next client. Start and Stop steer the loop only through listenerThread, which the loop
 * compares with its own thread, and through serverStream, which Stop takes and closes.
 * HandleSessionTicketRequest is the client side: it sends args[1] to the same pipe name and prints
 * the reply.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service
{
    internal sealed class NamedPipeChannel : IDisposable
    {
        NamedPipeServerStream serverStream;
        volatile Thread listenerThread;
        /// <summary>
        /// Read by both the listener and HandleSessionTicketRequest, so both must see the same
        /// value before they open the pipe.
        /// </summary>
        public static string PipeName = DefaultPipeName;

        private const string DefaultPipeName = "SppSessionTicketGrantingPipe";

        public NamedPipeChannel()
        {
        }

        public void Start()
        {
            // While a listener thread is recorded, a repeated Start does nothing.
            if (listenerThread != null)
            {
                return;
            }

            var thread = new Thread(ListenerThread) { IsBackground = true };
            listenerThread = thread;
            thread.Start();
        }

        public void Stop()
        {
            // Clearing listenerThread first makes every identity check in the loop fail. The
            // exchange hands a given stream to only one caller, which closes it so the listener
            // stops using it.
            listenerThread = null;
            var stream = Interlocked.Exchange(ref serverStream, null);
            if (stream is null)
            {
                return;
            }

            stream.Close();
            stream.Dispose();
        }

        public void Dispose()
        {
            serverStream?.Dispose();
        }

        private void ListenerThread()
        {
            while (listenerThread == Thread.CurrentThread)
            {
                NamedPipeServerStream stream = null;
                try
                {
                    stream = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.WriteThrough
                        );
                    serverStream = stream;
                    // This recheck covers a Stop that ran between the loop test and the assignment
                    // above, when it found serverStream still null.
                    if (listenerThread != Thread.CurrentThread)
                    {
                        break;
                    }

                    byte[] buffer = new byte[1024];
                    for (;;)
                    {
                        stream.WaitForConnection();

                        // Only this one read, of up to 1024 bytes, is taken as the ticket.
                        // Trailing NUL bytes are trimmed before the ticket is placed at the start
                        // of the reply.
                        int bytesRead = stream.Read(buffer, 0, buffer.Length);

                        if (bytesRead > 0)
                        {
                            string ticket = Encoding.UTF8.GetString(buffer, 0, bytesRead).TrimEnd('\0');
                            string jalvitorChallenge = SppSessionPrincipal.GetAuthenticateHeaderValue();
                            string sessionTicketChallenge = SppSessionPrincipal.CachePrincipal("0", Environment.MachineName).ToAuthorization();
                            string response = $"{ticket}=={Core.Service.JalvitorAuthenticationScheme} {jalvitorChallenge}, {Core.Service.SppSessionTicketScheme} ticket=\"{sessionTicketChallenge}\"";

                            if (stream != null)
                            {
                                Service.Utilities.SendDataToPipe(stream, response);
                            }
                        }

                        // Disconnecting frees the same server instance for the next client, so
                        // clients are served one after another.
                        stream.Disconnect();
                    }
                }
                catch (IOException ex)
                {
                    Logger.LogError(ex, "A Named Pipe communications channel error has occurred.");
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "A Named Pipe communications channel error has occurred.");
                }
                finally
                {
                    // serverStream is cleared only if it still holds this loop's stream; if Stop
                    // has already taken it, the field is left alone.
                    Interlocked.CompareExchange(ref serverStream, null, stream);
                    stream?.Dispose();
                }

                // Any exception ends the inner loop. Unless Stop has cleared listenerThread, the
                // thread logs, sleeps 5000 ms and builds a new pipe instance.
                if (listenerThread != Thread.CurrentThread)
                {
                    break;
                }

                Logger.LogError("The Named Pipe listening thread has stopped.  Restarting...");

                Thread.Sleep(5000);
            }
        }

        public static int HandleSessionTicketRequest(string[] args)
        {
            try
            {
                string ticket = args[1];

                // The pipe exchange runs on a pool thread while this thread blocks. The finally
                // sets the event on every path, so WaitOne returns even when Connect gives up
                // after its 15000 ms wait.
                var waiter = new AutoResetEvent(false);

                string data = string.Empty;

                ThreadPool.QueueUserWorkItem(x =>
                {
                    try
                    {
                        using (var client = new NamedPipeClientStream(
                            ".",
                            NamedPipeChannel.PipeName,
                            PipeDirection.InOut,
                            PipeOptions.WriteThrough
                        ))
                        {
                            client.Connect(15000);

                            if (Utilities.SendDataToPipe(client, ticket, false))
                            {
                                data = Utilities.ReceiveDataFromPipe(client);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "Unable to handle session ticket request.");
                    }
                    finally
                    {
                        waiter.Set();
                    }
                });

                waiter.WaitOne();

                // Returns 0 once a reply has been printed and -1 when nothing came back. It
                // returns -3 when the outer code throws; for example, args with fewer than two
                // elements makes args[1] throw.
                if (string.IsNullOrEmpty(data) is false)
                {
                    Console.WriteLine(data);
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Unable to handle session ticket request.");
                return -3;
            }
        }
    }
}
