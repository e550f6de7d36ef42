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
        public static string PipeName = DefaultPipeName;

        private const string DefaultPipeName = "SppSessionTicketGrantingPipe";

        public NamedPipeChannel()
        {
        }

        public void Start()
        {
            if (serverStream != null)
            {
                return;
            }

            var thread = new Thread(ListenerThread) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            if (serverStream is null)
            {
                return;
            }

            serverStream.Close();
            serverStream.Dispose();
            serverStream = null;
        }

        public void Dispose()
        {
            serverStream?.Dispose();
        }

        private void ListenerThread()
        {
            for (;;)
            {
                try
                {
                    serverStream = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.WriteThrough
                        );

                    byte[] buffer = new byte[1024];
                    for (;;)
                    {
                        serverStream.WaitForConnection();

                        int bytesRead = serverStream.Read(buffer, 0, buffer.Length);

                        if (bytesRead > 0)
                        {
                            string ticket = Encoding.UTF8.GetString(buffer, 0, bytesRead).TrimEnd('\0');
                            string challenge1 = SppSessionPrincipal.GetAuthenticateHeaderValue();
                            string challenge2 = SppSessionPrincipal.CachePrincipal("0", Environment.MachineName).ToAuthorization();
                            string response = $"{ticket}=={Core.Service.JalvitorAuthenticationScheme} {challenge1}, {Core.Service.SppSessionTicketScheme} ticket=\"{challenge2}\"";

                            if (serverStream != null)
                            {
                                Service.Utilities.SendDataToPipe(serverStream, response);
                            }
                        }

                        serverStream.Disconnect();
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

                Logger.LogError("The Named Pipe listening thread has stopped.  Restarting...");

                Thread.Sleep(5000);
            }
        }

        public static int HandleHandleSessionTicketRequest(string[] args)
        {
            try
            {
                string ticket = args[1];

                var waiter = new AutoResetEvent(false);

                string data = string.Empty;

                ThreadPool.QueueUserWorkItem(x =>
                {
                    try
                    {
                        var client = new NamedPipeClientStream(
                            ".",
                            NamedPipeChannel.PipeName,
                            PipeDirection.InOut,
                            PipeOptions.WriteThrough
                        );

                        client.Connect(15000);

                        if (Utilities.SendDataToPipe(client, ticket, false))
                        {
                            data = Utilities.ReceiveDataFromPipe(client);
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
