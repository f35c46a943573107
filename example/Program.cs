// The host's part, for trying the back end: loads the ClinicalSystem plug-in around one adapter and serves its
// Get/Post/Put/Delete over HTTP on 127.0.0.1. Usage: Example <port> <Vision|Inps> "<connection string>"
using System;
using System.IO;
using System.Net;
using System.Text;
using ClinicalSystemWrapper;
using com.mireto.pyrusium.contracts;
using Common;
using TaldaLix;
using VisionRestApiAdapter;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Returns 2 when the argument count is wrong; otherwise it loops without end, so it can
        /// only leave by an exception that neither Serve nor the catch below handles.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: Example <port> <Vision|Inps> \"<connection string>\"");
                return 2;
            }

            // The name is compared ignoring case, and any name other than Inps gives
            // VisionAdapter, so a mistyped name still starts the Vision adapter.
            IClinicalSystemAdapter adapter = args[1].Equals("Inps", StringComparison.OrdinalIgnoreCase)
                ? (IClinicalSystemAdapter)new InpsVisionAdapter(args[2])
                : new VisionAdapter(args[2]);
            // The invoker is set before the first request. If the plug-in asks it for login
            // details, that request waits on console input.
            IPlugin plugin = new ClinicalSystem(adapter) { Invoker = new ConsoleInvoker() };
            Console.WriteLine($"{plugin.Name} {plugin.Version}");

            var listener = new HttpListener();
            // Only the loopback address is bound, so requests from other machines are not served.
            listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
            listener.Start();
            Console.WriteLine($"Listening on http://127.0.0.1:{args[0]}/");
            while (true)
            {
                // GetContext blocks until a request arrives. Requests are handled one after
                // another on this thread, so a slow call holds up the rest.
                var context = listener.GetContext();
                try
                {
                    Serve(plugin, context);
                }
                catch (Exception e) when (e is HttpListenerException || e is IOException)
                {
                    // the client went away before its request was read or its answer written
                    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.RawUrl}: {e.Message}");
                    context.Response.Abort();
                }
            }
        }

        private static void Serve(IPlugin plugin, HttpListenerContext context)
        {
            var request = context.Request;
            // The whole raw URL, query included, is unescaped before the plug-in sees it, so "%2F"
            // reaches the plug-in as "/".
            var uri = Uri.UnescapeDataString(request.RawUrl);
            // The body is read for every method, GET and DELETE included, though only POST and PUT
            // pass it on; the reader decodes UTF-8 by default.
            var body = new StreamReader(request.InputStream).ReadToEnd();
            string answer;
            try
            {
                switch (request.HttpMethod)
                {
                    case "GET": answer = plugin.Get(uri, request.Headers); break;
                    case "POST": answer = plugin.Post(uri, body, request.Headers); break;
                    case "PUT": plugin.Put(uri, body, request.Headers); answer = null; break;
                    case "DELETE": plugin.Delete(uri, request.Headers); answer = null; break;
                    // Falls into the catch below, so an unsupported method gets 500 with this
                    // message.
                    default: throw new NotSupportedException($"{request.HttpMethod} is not supported");
                }
                context.Response.StatusCode = 200;
            }
            catch (Exception e)
            {
                // Any exception from the plug-in becomes a 500 response whose body is the
                // exception's message.
                answer = e.Message;
                context.Response.StatusCode = 500;
            }
            Console.WriteLine($"{request.HttpMethod} {uri} -> {context.Response.StatusCode}");
            // A null answer, as from PUT and DELETE, is sent as an empty body.
            var bytes = Encoding.UTF8.GetBytes(answer ?? string.Empty);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>Asks for the login details that the plug-in needs on the console.</summary>
        private class ConsoleInvoker : IPluginInvoker
        {
            /// <summary>
            /// Prompts for the user, then the password, then the additional item with the info
            /// items listed after its label. For example, the label Site with the items A and B
            /// gives the prompt "Site (A, B): ". A null infoItems makes string.Join throw
            /// ArgumentNullException.
            /// </summary>
            public LoginCredentials RequestLoginDetails(string message, string additionalInfoLabel, string[] infoItems)
            {
                Console.WriteLine(message);
                var credentials = new LoginCredentials { UserName = Ask("User"), Password = Ask("Password") };
                credentials.AdditionalInfo = Ask($"{additionalInfoLabel} ({string.Join(", ", infoItems)})");
                return credentials;
            }

            private static string Ask(string label)
            {
                Console.Write($"{label}: ");
                // ReadLine gives null once console input is closed, so a credential field can come
                // back null.
                return Console.ReadLine();
            }
        }
    }
}
