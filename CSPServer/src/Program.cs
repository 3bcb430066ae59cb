/*
 * Runs a local HTTP server that lets web pages in the browser list certificates, sign data and
 * verify signatures through a DSProvider, with a tray icon on its own thread for viewing logs and
 * exiting. Main checks for a single instance per user domain, reads the port, starts the listener,
 * then starts a request thread and the icon thread and parks the main thread in a message loop.
 * ResponseThread handles one request at a time: it checks the Origin header on POSTs, parses the
 * JSON body and dispatches on its "type" field. Every reply goes out through SendResponse, which
 * closes the response. WriteLog feeds a rolling in-memory list that the Logs window reads.
 */
using DigitalSignature;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CSPServer
{
    class Program
    {
        /// <summary>
        /// Used when the registry holds no port value or an empty one.
        /// </summary>
        private static string _defaultPort = "9421";
        private static string _appName = "CSPServer";

        private static HttpListener _httpListener;
        private static DSProvider _dsProvider;
        /// <summary>
        /// Shared between WriteLog, which runs on any thread, and the Logs window on the icon
        /// thread. It holds at most the 50 newest entries.
        /// </summary>
        private static List<string> _logs = new List<string>();
        private static JsonSerializerSettings _jsonSerializerSettings;

        /// <summary>
        /// Origins that may call the server, read from application settings. SendResponse also uses
        /// them to decide whether to send the CORS allow-origin header.
        /// </summary>
        private static StringCollection _availableDomains;

        private static bool _debug = false;

        /// <summary>
        /// Kept in a static field so the mutex stays referenced, and so stays held, for the life of
        /// the process.
        /// </summary>
        private static Mutex _instanceMutex;

        static void Main(string[] args)
        {
            try
            {
                _httpListener = new HttpListener();
                _dsProvider = new DSProvider();
                _jsonSerializerSettings = new JsonSerializerSettings();
                _availableDomains = Properties.Settings.Default.AvailableDomains;

                // Any argument equal to "debug" turns on writing the log to a file as well. Other
                // arguments are ignored.
                foreach (var arg in args)
                {
                    if (arg == "debug")
                        _debug = true;
                }

                // This check runs before the listener starts, so a second copy exits without
                // trying to bind the same port.
                if (!CheckInstance())
                {
                    MessageBox.Show("CSPServer уже запущен.", _appName, MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);
                    WriteLog("the application is already running");
                    return;
                }

                // The thread is built here but started only after the listener is running. It runs
                // its own Application.Run loop so the tray icon's menu receives messages.
                var iconThread = new Thread(new ThreadStart(delegate
                {
                    try
                    {
                        var notifyIcon = new NotifyIcon();
                        notifyIcon.Icon = Properties.Resources.icon;
                        notifyIcon.Text = "csp";
                        notifyIcon.ContextMenu = new ContextMenu();
                        notifyIcon.ContextMenu.MenuItems.Add(new MenuItem("Logs", delegate(object sender, EventArgs e)
                        {
                            using (var form = new LogsForm(_logs))
                            {
                                form.ShowDialog();
                            }
                        }));
                        notifyIcon.ContextMenu.MenuItems.Add(new MenuItem("Exit", delegate(object sender, EventArgs e)
                        {
                            notifyIcon.Dispose();
                            Application.Exit();
                            // Application.Exit alone would not end the process, because the
                            // request thread is a foreground thread blocked in GetContext.
                            // Environment.Exit stops it.
                            Environment.Exit(0);
                        }));
                        notifyIcon.Visible = true;

                        Application.Run();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), _appName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        WriteLog(ex.ToString());
                        Environment.Exit(0);
                    }
                }));

                // Serializes replies, exceptions included, with camelCase property names.
                _jsonSerializerSettings.ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver();

                string port = GetPort();
                WriteLog("Starting server with port: " + port);
                // The prefix binds only to localhost, so only local clients such as the user's
                // browser can reach the server.
                _httpListener.Prefixes.Add($"http://localhost:{port}/");
                _httpListener.Start();

                WriteLog("Server started.");
                var responseThread = new Thread(ResponseThread);
                responseThread.Start();
                iconThread.Start();

                // Runs a message loop with no form, which keeps the main thread alive while the
                // other two threads do the work.
                Application.Run();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), _appName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                WriteLog(ex.ToString());
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Получает параметр порта из реестра. Если он не задан, использует значение по умолчанию.
        /// </summary>
        static string GetPort()
        {
            // The registry value is returned as text without any check. For example, an absent key
            // or a value of "" gives "9421".
            var port = "";
            var key = Registry.CurrentUser.OpenSubKey(@"Software\Bravatec.NET\UserSettings\SignatureSettings");
            if (key != null)
            {
                port = key.GetValue("port", "").ToString();
                key.Close();
            }
            return string.IsNullOrEmpty(port) ? _defaultPort : port;
        }

        /// <summary>
        /// Метод в потоке, в котором обрабатываются входящие запросы
        /// </summary>
        static void ResponseThread()
        {
            // Requests are served one after another on this thread. A slow DSProvider call delays
            // every later request.
            while (true)
            {
                var context = _httpListener.GetContext();
                object response = null;

                try
                {
                    JObject data = null;
                    string type = "";
                    // The origin check and body parsing happen only for POST. For GET and other
                    // methods, type stays "" and the request falls through to the 400 branch
                    // below.
                    if (context.Request.HttpMethod == "POST")
                    {
                        if (!IsOriginAllowed(context.Request.Headers["Origin"]))
                        {
                            SendException(context, new UnauthorizedAccessException(@"Источник запроса не разрешён."), 403);
                            // Skips the dispatch, because SendException has already closed the
                            // response.
                            continue;
                        }

                        data = GetPostData(context.Request);
                        // A body without "type" makes the indexer return null and Value throw. The
                        // catch below then answers with status 500.
                        type = data["type"].Value<string>();
                    }

                    // Answers the CORS preflight. A Max-Age of -1 tells the browser not to cache
                    // it, so a preflight precedes every POST.
                    if (context.Request.HttpMethod == "OPTIONS")
                    {
                        context.Response.AddHeader("Access-Control-Allow-Headers", "Content-Type");
                        context.Response.AddHeader("Access-Control-Allow-Methods", "POST");
                        context.Response.AddHeader("Access-Control-Max-Age", "-1");
                        SendResponse(context, "");
                    }
                    else if (type == "needAuthorize")
                    {
                        var thumbprint = data["thumbprint"].Value<string>();
                        response = _dsProvider.NeedAuthorize(thumbprint);
                        SendResponse(context, response);
                    }
                    else if (type == "authorize")
                    {
                        var pin = data["pin"].Value<string>();
                        // A pin that is not valid Base64 throws FormatException, which is reported
                        // as a 500.
                        var pinBytes = Convert.FromBase64String(pin);
                        _dsProvider.Authorize(pinBytes);
                        // Null data makes SendResponse send headers with an empty body.
                        SendResponse(context, null);
                    }
                    else if (type == "getCertificates")
                    {
                        var filterType = data["filterType"].Value<string>();
                        var filterValue = data["filterValue"].Value<string>();
                        response = _dsProvider.GetCertificatesInfo(filterType, filterValue);
                        SendResponse(context, response);
                    }
                    else if (type == "verify")
                    {
                        string dataString = null;
                        var signature = data["signature"].Value<string>();
                        var certificateRawData = data["certificateRawData"].Value<string>();
                        var signType = "rawSign";
                        string dataType = "text";
                        string signDate = null;
                        if (data["text"] != null)
                        {
                            dataString = data["text"].Value<string>();
                        }

                        // This is checked after "text", so when both are present the Base64
                        // payload wins and dataType becomes "base64". For example, {text:"a",
                        // dataBase64:"YQ=="} passes "YQ==" with "base64".
                        if (data["dataBase64"] != null)
                        {
                            dataString = data["dataBase64"].Value<string>();
                            dataType = "base64";
                        }

                        if (data["signType"] != null)
                        {
                            signType = data["signType"].Value<string>();
                        }

                        if (data["signDate"] != null)
                        {
                            signDate = data["signDate"].Value<string>();
                        }

                        // signDate stays null when the request omits it, and signType defaults to
                        // "rawSign".
                        response = _dsProvider.Verify(dataString, signature, certificateRawData, signDate, signType, dataType);
                        SendResponse(context, response);
                    }
                    else if (type == "sign")
                    {
                        string signedData = null;
                        var thumbprint = data["thumbprint"].Value<string>();
                        var signType = "rawSign";
                        string dataType = "text";
                        if (data["text"] != null)
                        {
                            signedData = data["text"].Value<string>();
                        }

                        if (data["signType"] != null)
                        {
                            signType = data["signType"].Value<string>();
                        }

                        // As in verify, "dataBase64" overrides "text" when both are sent.
                        if (data["dataBase64"] != null)
                        {
                            signedData = data["dataBase64"].Value<string>();
                            dataType = "base64";
                        }

                        response = _dsProvider.Sign(signedData, thumbprint, signType, dataType);
                        SendResponse(context, response);
                    }
                    else
                    {
                        SendException(context, new ArgumentException(@"Недопустимое значение параметра type."), 400);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in parsing or in the provider becomes a 500 whose body is the
                    // serialized exception.
                    SendException(context, ex);
                }
            }
        }

        /// <summary>
        /// Проверяет, входит ли источник запроса в список разрешённых доменов
        /// </summary>
        private static bool IsOriginAllowed(string origin)
        {
            // A request with no Origin header, as sent by non-browser clients, is allowed. A
            // browser origin must match an entry exactly, including scheme and port.
            return origin == null || (_availableDomains != null && _availableDomains.Contains(origin));
        }

        /// <summary>
        /// Отправляет сообщение
        /// </summary>
        private static void SendResponse(HttpListenerContext context, object data)
        {
            try
            {
                try
                {
                    var origin = context.Request.Headers["Origin"];

                    // The allow-origin header echoes only a listed origin. A browser page from any
                    // other origin cannot read the reply, even though the reply is still sent.
                    if (_availableDomains.Contains(origin))
                    {
                        context.Response.AddHeader("Access-Control-Allow-Origin", origin);
                    }

                    context.Response.AddHeader("Content-Type", "application/json");

                    if (data != null)
                    {
                        var json = JsonConvert.SerializeObject(data, _jsonSerializerSettings);
                        var buffer = Encoding.UTF8.GetBytes(json);

                        context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                    }
                }
                catch (Exception ex)
                {
                    // Write failures, such as a client that has disconnected, are only logged. The
                    // finally block still closes the response.
                    WriteLog(ex.Message);
                }
            }
            finally
            {
                try
                {
                    // Closing sends the reply and frees the context. Without it the client would
                    // wait until it timed out.
                    context.Response.Close();
                }
                catch (Exception ex)
                {
                    WriteLog(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Отправляет исколючение в HTTP-ответе
        /// </summary>
        private static void SendException(HttpListenerContext context, Exception exception, int statusCode = 500)
        {
            WriteLog(exception.ToString());
            // The status must be set before SendResponse writes the body, because headers go out
            // with the first write.
            context.Response.StatusCode = statusCode;
            // The exception object itself becomes the JSON body, so its message and stack trace
            // reach the caller.
            SendResponse(context, exception);
        }

        /// <summary>
        /// Получает параметр из URL
        /// </summary>
        private static string GetUrlParameter(HttpListenerContext context, string name)
        {
            // If the name is absent, GetValues returns null and the indexing throws. When a name
            // repeats, only the first value is returned.
            return context.Request.QueryString.GetValues(name)[0];
        }

        /// <summary>
        /// Обрабатывает данные, которые приходят в POST-запросе
        /// </summary>
        private static JObject GetPostData(HttpListenerRequest request)
        {
            var data = "";

            // Decodes with the encoding the client declared for the request body.
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                data = reader.ReadToEnd();
            }

            // Throws when the body is not a JSON object, for example an array or an empty body.
            // ResponseThread turns that into a 500.
            var json = JObject.Parse(data);
            return json;
        }

        /// <summary>
        /// Логирует
        /// </summary>
        private static void WriteLog(string message)
        {
            try
            {
                var builder = new StringBuilder();
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                builder.Append(timestamp);
                builder.Append(@" ");
                builder.Append(message);
                builder.Append(Environment.NewLine);
                // The second newline leaves a blank line between entries in the Logs window and in
                // the file.
                builder.Append(Environment.NewLine);

                _logs.Add(builder.ToString());
                // Drops the oldest entry, so adding the 51st entry removes the first.
                if (_logs.Count > 50)
                {
                    _logs.RemoveAt(0);
                }

                if (_debug)
                {
                    // The path is relative to the current working directory, not to the
                    // executable.
                    File.AppendAllText(@"./log.txt", builder.ToString());
                    builder.Clear();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Проверяет, прилжение уже запущено
        /// </summary>
        private static bool CheckInstance()
        {
            Process process = Process.GetCurrentProcess();
            bool createdNew;
            // The name joins the process name with the user's domain name. Without a "Global\"
            // prefix the mutex lives in the session's namespace, so each logon session allows one
            // copy.
            string mutexName = process.ProcessName + Environment.UserDomainName;
            // The mutex is requested as owned. createdNew is false when another process already
            // created a mutex with this name.
            _instanceMutex = new Mutex(true, mutexName, out createdNew);

            return createdNew;
        }
    }
}
