// Stand-in for the log server that the library uploads to: takes POST api/logging under the URL it is
// started with, decrypts the log message, prints what it received and answers with an encrypted reply
// that names the entries received. Start it with `mono LogServer.exe http://127.0.0.1:PORT/`.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using ProtobufMessage.Models;

namespace LogServer
{
    public class Server
    {
        private readonly HttpListener _listener = new HttpListener();

        public Server(string url)
        {
            _listener.Prefixes.Add(url);
        }

        public static void Main(string[] args)
        {
            new Server(args[0]).Start();
            Console.WriteLine("Log server listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                // Ends when Stop closes the listener: Mono keeps IsListening true after Close, and
                // GetContext then throws ObjectDisposedException.
                while (_listener.IsListening)
                {
                    try
                    {
                        Handle(_listener.GetContext());
                    }
                    catch (HttpListenerException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private static void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                if (context.Request.HttpMethod != "POST" || !context.Request.Url.AbsolutePath.EndsWith("/api/logging"))
                {
                    response.StatusCode = 404;
                    return;
                }

                var encryption = new Encryption();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    body = reader.ReadToEnd();
                }

                var message = encryption.DecryptLogMessage(JsonConvert.DeserializeObject<EncryptedMessage>(body));
                Console.WriteLine($"Received {message.LogEntries.Count} entries from {message.SystemInfo?.ComputerName} " +
                                  $"(system {message.SystemInfo?.SystemId}, sent {message.TransmitDate:u})");
                foreach (var entry in message.LogEntries)
                {
                    Console.WriteLine($"  {entry.LogLevel}: {entry.LogText}");
                }

                var reply = encryption.EncryptServerMessage(new ServerResponseMessage
                {
                    TransmissionSuccess = true,
                    LogEntryIds = message.LogEntries.Select(entry => entry.Id).ToList()
                });
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                response.ContentType = "application/json";
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Bad request: " + ex.Message);
                response.StatusCode = 400;
            }
            finally
            {
                response.Close();
            }
        }
    }
}
