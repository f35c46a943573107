/*
 * Writes API activity into a per-run folder. Configure must run first: it reads the log folder and
 * flags from the connection settings, and until it finds a logDir setting every write is a no-op.
 * Each call appends a JSON line to access.log.json. When message logging is on, request bodies,
 * response bodies and exception details go to separate files named by request id and function, and
 * free-text messages are appended to log.txt. All state is static and shared by every caller.
 */
using System;
using System.IO;

namespace Common
{
    public static class ApiAccessLogger
    {
        private static string _logDir;
        private static string _messageLog;
        private static string _accessLog;
        private static bool _enableActivity;
        private static bool _enableMessages;
        private static string _endpoint;

        public static void Configure(ConnectionSettings connectionSettings)
        {
            _logDir = connectionSettings.GetItem("logDir");
            // An empty logDir leaves both flags false, so all logging stays off.
            if (string.IsNullOrEmpty(_logDir)) return;
            _enableActivity = true;

            _logDir = Environment.ExpandEnvironmentVariables(_logDir);
            var now = DateTime.UtcNow;
            // Example: a logDir of C:\Logs configured at 14:05:09 UTC on day 3 of month 3 gives
            // C:\Logs\<year>\3\3\140509. Month and day are not zero-padded, and each Configure
            // call starts a new folder.
            _logDir = $"{_logDir}\\{now.Year}\\{now.Month}\\{now.Day}\\{now:HHmmss}"; 
            _accessLog = $@"{_logDir}\access.log.json";
            _messageLog = $@"{_logDir}\log.txt";
            // Message logging needs logMessages set to "true" in any letter case. A missing
            // setting reads as empty and leaves it off.
            _enableMessages = connectionSettings.GetItem("logMessages").ToUpper() == "TRUE";
            // Endpoint text recorded in each access entry; a missing or non-numeric Port shows as
            // 0.
            _endpoint = $"{connectionSettings.GetItem("Address")}:{connectionSettings.GetIntegerItem("Port")}";
        }

        public static void Message(string message)
        {
            // Null or empty messages are dropped, which lets the exception overload pass a null
            // context or exception harmlessly.
            if (!_enableMessages || string.IsNullOrEmpty(message)) return;

            MakeDir(_logDir);
            // Uses local time, not the UTC of the folder name, and shows only hours and minutes.
            File.AppendAllText(_messageLog, $"{DateTime.Now.ToShortTimeString()}: {message}{Environment.NewLine}");
        }

        public static void Message(Exception ex, string context = null)
        {
            Message(context);
            Message(ex?.ToString());
        }
        
        public static void ApiCall(string requestId, string functionName, int elapsedMs, string request, string response)
        {
            // Example: elapsedMs of 120 records the outcome "OK (120 ms)".
            Action(requestId, functionName, $"OK ({elapsedMs} ms)");
            MessageBody(requestId, functionName, "req", request);
            MessageBody(requestId, functionName, "res", response);
        }

        public static void ApiException(string requestId, string functionName, string request, Exception ex)
        {
            // ex must not be null, because its Message is read here even when logging is off.
            Action(requestId, functionName, $"Error: {ex.Message}");
            MessageBody(requestId, functionName, "req", request);
            RequestException(requestId, functionName, ex);
        }

        private static void Action(string requestId, string functionName, string outcome)
        {
            if (!_enableActivity) return;
            MakeDir(_logDir);

            var entry = new ApiAccessLogEntry
            {
                EndPoint = _endpoint,
                RequestId = requestId,
                FunctionName = functionName,
                Outcome = outcome
            };
            // Appending one line per call keeps access.log.json as newline-delimited JSON rather
            // than a single array.
            File.AppendAllLines(_accessLog, new [] { entry.ToJson() });
        }
        
        private static void MessageBody(string requestId, string functionName, string action, string body, string extension = "xml")
        {
            if (!_enableMessages) return;
            MakeDir(_logDir);
            // Example: request id abc, function GetPatient and action req give
            // abc.GetPatient.req.xml. A repeated request id and function overwrite the earlier
            // file.
            File.WriteAllText($"{_logDir}\\{requestId}.{functionName}.{action}.{extension}", body);
        }

        private static void RequestException(string requestId, string functionName, Exception ex)
        {
            if (!_enableMessages) return;
            MakeDir(_logDir);
            File.WriteAllText($"{_logDir}\\{requestId}.{functionName}.ex.txt", ex.ToString());
        }

        private static void MakeDir(string path)
        {
            // The folder is created lazily before each write; CreateDirectory also creates any
            // missing parent folders.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
    }
}
