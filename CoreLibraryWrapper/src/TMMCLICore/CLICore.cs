/*
 * Runs a native command and returns a newly allocated native result. Commands in a
 * case-insensitive table are handled in the core; any other name is POSTed to a management service
 * over HTTP. Execute first reads the internal settings for log level and log folder. It then picks
 * the table handler or builds the service address, runs the command, and appends a timestamped
 * line to a log file according to the level. Send turns the command's non-internal arguments into
 * a JSON body and adds credentials, a user agent and the locale set by setLocale. FromJson
 * converts the reply recursively into native records, vectors and scalars, each owned by its
 * container.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TMMCLICore
{
    /// <summary>
    /// A table handler receives the command and returns a newly allocated native result, which
    /// Execute passes on to its own caller.
    /// </summary>
    public unsafe delegate CLIData* CLICommandHandler(CLICommand* command);


    /// <summary>
    /// Runs commands: those in its own command table itself, every other one on the management
    /// service. It keeps the locale that requests are sent with.
    /// </summary>
    public static unsafe class CLICore
    {
        /// <summary>
        /// The file is created or appended to in the folder named by the
        /// __internal_localappdatapath setting, one line per logged outcome.
        /// </summary>
        private const string LOG_FILE = "tsmcli.log";

        /// <summary>
        /// Every later Send reads this field; an empty value means no Accept-Language header is
        /// sent.
        /// </summary>
        private static string s_locale = string.Empty;

        /// <summary>
        /// Keys match case-insensitively, so "Get-Help" also runs the core handler, and any name
        /// not listed here goes to the service.
        /// </summary>
        private static readonly Dictionary<string, CLICommandHandler> s_commandTable = new Dictionary<string, CLICommandHandler>(StringComparer.OrdinalIgnoreCase)
        {
            { "get-help", GetHelp },
            { "create-credential", CreateCredential },
        };


        public static void setLocale(string locale)
        {
            // Null is stored as empty, so the length check in Send needs no null test.
            s_locale = locale ?? string.Empty;
        }


        /// <summary>
        /// Runs the command and returns a new native result, which the caller owns. A failure
        /// throws, after it is logged from log level 1 on; from level 2 on every outcome is logged.
        /// </summary>
        public static CLIData* Execute(CLICommand* command)
        {
            string name = command->getName();
            // A missing setting means level 0, at which nothing is logged. Text that is not a
            // number makes int.Parse throw here, before the try, so that failure is never logged.
            string logLevelText = command->find("__internal_loglevel", true) ?? "0";
            int logLevel = int.Parse(logLevelText, CultureInfo.InvariantCulture);
            if (logLevel < 0)
            {
                throw new ArgumentException("Invalid log level: " + logLevelText);
            }
            string logFolder = command->find("__internal_localappdatapath", true);

            // Only service commands get an address; for a table command, service stays null and
            // the log names the target "core".
            Uri service = null;
            string target = "core";
            if (!s_commandTable.TryGetValue(name, out CLICommandHandler handler))
            {
                service = ServiceUri(command);
                // Uri.Port gives the scheme's default when no port was set, so without
                // __internal_port an http target reads as localhost:80.
                target = service.Host + ":" + service.Port;
            }
            try
            {
                CLIData* result = (handler != null) ? handler(command) : Send(command, service);
                Log(logFolder, logLevel >= 2, name + " on " + target + ": succeeded");
                return result;
            }
            catch (Exception e)
            {
                // The line is logged before the rethrow, and the bare throw keeps the original
                // exception for the caller.
                Log(logFolder, logLevel >= 1, name + " on " + target + ": failed: " + e.Message);
                throw;
            }
        }


        private static void Log(string folder, bool enabled, string line)
        {
            if (enabled)
            {
                Directory.CreateDirectory(folder);
                // Each line begins with the local time in sortable form, e.g. 2020-01-02T03:04:05,
                // followed by the outcome text.
                File.AppendAllText(Path.Combine(folder, LOG_FILE), DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
            }
        }


        private static CLIData* GetHelp(CLICommand* command)
        {
            // The vector owns each string pushed into it, so the caller frees the whole list with
            // one Delete.
            CLIDataVector* names = CLIData.New<CLIDataVector>()->DefaultConstructor();
            foreach (string name in s_commandTable.Keys)
            {
                names->push_back((CLIData*)CLIData.New<CLIDataString>()->ValueConstructor(name));
            }
            return (CLIData*)names;
        }


        /// <summary>
        /// Answers the credential as a record of Username and Password, and with savetofile also
        /// writes it to that file: the user name on the first line, the password on the second.
        /// </summary>
        private static CLIData* CreateCredential(CLICommand* command)
        {
            // Both required arguments are checked before anything is written, so a missing one
            // throws and leaves no file behind.
            string username = RequiredArgument(command, "Username");
            string password = RequiredArgument(command, "Password");
            string file = command->find("savetofile", true);
            if (!string.IsNullOrEmpty(file))
            {
                // The file name is taken relative to the working folder in __internal_pwd; a
                // rooted name makes Path.Combine ignore that folder.
                File.WriteAllLines(Path.Combine(command->find("__internal_pwd", true), file), new[] { username, password });
            }
            CLIDataArray* credential = CLIData.New<CLIDataArray>()->DefaultConstructor();
            credential->push_back("Username", (CLIData*)CLIData.New<CLIDataString>()->ValueConstructor(username));
            credential->push_back("Password", (CLIData*)CLIData.New<CLIDataString>()->ValueConstructor(password));
            return (CLIData*)credential;
        }


        private static string RequiredArgument(CLICommand* command, string key)
        {
            // Only command arguments are searched, not internal settings, and an empty value
            // counts as missing.
            string value = command->find(key, false);
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException("Missing argument: " + key);
            }
            return value;
        }


        private static Uri ServiceUri(CLICommand* command)
        {
            string port = command->find("__internal_port", true);
            return new UriBuilder(
                (command->find("__internal_usessl", true) != null) ? "https" : "http",
                command->find("__internal_computername", true) ?? "localhost",
                (port != null) ? int.Parse(port, CultureInfo.InvariantCulture) : -1,
                command->getName()).Uri;
        }


        /// <summary>
        /// POSTs the command's own arguments as a JSON object to the service and reads the JSON
        /// reply back as native data.
        /// </summary>
        private static CLIData* Send(CLICommand* command, Uri service)
        {
            using var handler = new HttpClientHandler();
            // Certificate validation is replaced only when the skip setting is present at all; its
            // value is not read.
            if (command->find("__internal_skipsslcertificatecheck", true) != null)
            {
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            }
            string username = command->find("__internal_username", true);
            string password = command->find("__internal_password", true);
            string credentialFile = command->find("__internal_credentialfile", true);
            // A credential file overrides the user name and password settings; it needs at least
            // two lines, or the indexing below throws.
            if (credentialFile != null)
            {
                string[] lines = File.ReadAllLines(Path.Combine(command->find("__internal_pwd", true), credentialFile));
                username = lines[0];
                password = lines[1];
            }
            // Without a user name no credentials are attached and the request is sent without
            // authentication.
            if (username != null)
            {
                string scheme = command->find("__internal_authentication", true) ?? "Basic";
                // The credential is bound to this service address and to the scheme, Basic by
                // default. The handler supplies it when the service answers with a challenge for
                // that scheme.
                handler.Credentials = new CredentialCache { { service, scheme, new NetworkCredential(username, password) } };
            }

            var body = new JsonObject();
            // Internal settings stay out of the body, so the service sees only the command's own
            // arguments, each as a JSON string; JsonObject.Add throws on a repeated key.
            for (int i = 0; i < command->count; i++)
            {
                if (command->arguments[i]->isInternal == 0)
                {
                    body.Add(new string(command->arguments[i]->key), new string(command->arguments[i]->value));
                }
            }
            var request = new HttpRequestMessage(HttpMethod.Post, service)
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
            };
            request.Headers.TryAddWithoutValidation("User-Agent", "TSMCLI/" + command->find("__internal_appversion", true));
            if (s_locale.Length > 0)
            {
                request.Headers.TryAddWithoutValidation("Accept-Language", s_locale);
            }

            using var client = new HttpClient(handler);
            HttpResponseMessage response;
            try
            {
                // Only transport failures, such as a refused connection or a rejected certificate,
                // arrive here. The message gets a host:port prefix and the inner exception's text
                // as well.
                response = client.Send(request);
            }
            catch (HttpRequestException e)
            {
                throw new InvalidOperationException(service.Host + ":" + service.Port + ": " + e.Message + " " + e.InnerException?.Message, e);
            }
            // The body is read before the status check, so an error reply's text can go into the
            // exception message.
            string reply = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException((int)response.StatusCode + " " + response.ReasonPhrase + ": " + reply);
            }
            using JsonDocument json = JsonDocument.Parse(reply);
            // FromJson copies everything into native memory, so disposing the JsonDocument
            // afterwards leaves the result intact.
            return FromJson(json.RootElement);
        }


        /// <summary>
        /// An object becomes a record, a list a vector, a string in sortable form a date, and null
        /// a plain CLIData.
        /// </summary>
        private static CLIData* FromJson(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    CLIDataArray* record = CLIData.New<CLIDataArray>()->DefaultConstructor();
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        // Each child is converted first and then owned by the record, so the whole
                        // reply becomes one tree that a single Delete frees.
                        record->push_back(property.Name, FromJson(property.Value));
                    }
                    return (CLIData*)record;
                case JsonValueKind.Array:
                    CLIDataVector* list = CLIData.New<CLIDataVector>()->DefaultConstructor();
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        list->push_back(FromJson(item));
                    }
                    return (CLIData*)list;
                case JsonValueKind.String:
                    // Only the exact sortable form matches: "2020-01-02T03:04:05" becomes a date,
                    // while "2020-01-02" or a value with a zone suffix stays a string.
                    if (DateTime.TryParseExact(element.GetString(), "s", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                    {
                        return (CLIData*)CLIData.New<CLIDataDateTime>()->ValueConstructor(date);
                    }
                    return (CLIData*)CLIData.New<CLIDataString>()->ValueConstructor(element.GetString());
                case JsonValueKind.Number:
                    // GetInt32 throws for a number with a fraction or outside the int range, e.g.
                    // 1.5 or 3000000000.
                    return (CLIData*)CLIData.New<CLIDataInteger>()->ValueConstructor(element.GetInt32());
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return (CLIData*)CLIData.New<CLIDataBoolean>()->ValueConstructor(element.GetBoolean() ? 1 : 0);
                default:
                    return CLIData.New<CLIData>()->DefaultConstructor();
            }
        }
    }
}
