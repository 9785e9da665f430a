/*
 * Runs one CLI command through the native service layer as a PowerShell cmdlet and writes the
 * result to the pipeline. ProcessRecord builds a CLICommandWrapper from CommandName, using
 * get-help when the name is empty, and sets the locale on a BaseService. It then appends internal
 * entries for log level, version, resource and app-data paths, working directory, host, port and
 * SSL switches, followed by the command's own arguments. Authentication and Credential go last,
 * the service is called, PSObjectConverter turns the result into a PSObject, and both native
 * objects are disposed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Globalization;
using System.Diagnostics;
using System.Management.Automation;
using CoreLibraryWrapper;
using System;
using TMMCLIPowerShell.Helper;
using System.Threading;

namespace TSMCLIPowerShell.Snapin
{
    [Cmdlet(VerbsLifecycle.Invoke, "TSMCLI")]
    public class InvokeTSMCLICmdlet : PSCmdlet
    {
        private const string ARGUMENT_LOCALE = "locale";

        private const string ARGUMENT_USERNAME = "Username";
        private const string ARGUMENT_PASSWORD = "Password";
        private const string ARGUMENT_SAVETOFILE = "SaveToFile";

        /// <summary>
        /// Keys match ignoring case, so "username" and "Username" are one entry; the CommandArgs
        /// setter copies into this table, so the comparer is kept.
        /// </summary>
        private Hashtable _commandArgs = new Hashtable(StringComparer.InvariantCultureIgnoreCase);

        [Parameter(Mandatory = false, Position = 1, ValueFromPipelineByPropertyName = true, HelpMessageResourceId = "CommandNameHelpMessage")]
        public string CommandName { get; set; }

        [Parameter(Mandatory = false, Position = 2, ValueFromPipelineByPropertyName = true)]
        public Hashtable CommandArgs
        {
            get { return _commandArgs; }
            // A null assignment is ignored and leaves earlier entries in place. Otherwise the
            // table is cleared first, so arguments bound for a previous pipeline record are not
            // mixed in. As a result the getter never returns null.
            set
            {
                if (value != null)
                {
                    _commandArgs.Clear();
                    foreach (var key in value.Keys)
                    {
                        _commandArgs.Add(key, value[key]);
                    }
                }
            }
        }

        [Parameter(Mandatory = false, Position = 3, ValueFromPipelineByPropertyName = true)]
        public string ComputerName { get; set; }

        [Parameter(Mandatory = false, Position = 4, ValueFromPipelineByPropertyName = true)]
        public int? Port { get; set; }

        [Parameter(Mandatory = false, Position = 5, ValueFromPipelineByPropertyName = true)]
        public string Authentication { get; set; }

        /// <summary>
        /// Either a PSObject whose Username and Password properties are read, or a string forwarded
        /// as a credential file path; ParseAuthenticationParameters ignores any other type.
        /// </summary>
        [Parameter(Mandatory = false, Position = 6, ValueFromPipelineByPropertyName = true)]
        public object Credential { get; set; }

        [Parameter(Mandatory = false, Position = 7)]
        public SwitchParameter UseSSL { get; set; }

        [Parameter(Mandatory = false, Position = 8)]
        public SwitchParameter SkipSSLCertificateCheck { get; set; }

        [Parameter(Mandatory = false, Position = 9)]
        public string Locale { get; set; }

        [Parameter(Mandatory = false, Position = 10)]
        public string LogLevel { get; set; }

        protected override void BeginProcessing()
        {
            //NOOP
        }

        protected override void ProcessRecord()
        {
            CLIDataWrapper cliData = null;
            BaseService tsmWrapper = new BaseService();
            CLICommandWrapper cliCommand = null;

            if (String.IsNullOrEmpty(CommandName))
            {
                cliCommand = new CLICommandWrapper("get-help");
            }
            else
            {
                cliCommand = new CLICommandWrapper(CommandName);
            }

            if (String.IsNullOrEmpty(Locale))
            {
                // Without -Locale, the UI culture name of the running thread, such as en-US, is
                // used.
                tsmWrapper.setLocale(System.Threading.Thread.CurrentThread.CurrentUICulture.Name);
            }
            else
            {
                tsmWrapper.setLocale(Locale);
            }

            // BoundParameters is checked, so the entry is sent only when -LogLevel was given. A
            // value that is not an integer, such as "debug", is sent as -1.
            if (this.MyInvocation.BoundParameters.ContainsKey("LogLevel"))
            {
                if (int.TryParse(LogLevel, out _))
                {
                    cliCommand.push_back("__internal_loglevel", LogLevel, true);
                }
                else
                {
                    cliCommand.push_back("__internal_loglevel", "-1", true);
                }
            }

            cliCommand.push_back("__internal_appversion", GetVersion(), true);
            cliCommand.push_back("__internal_appresourcespath", GetAppResourcesDirectory(), true);
            cliCommand.push_back("__internal_localappdatapath", GetLocalAppDataDirectory(), true);
            // Resolves "." against the current PowerShell location, which can differ from the
            // process working directory.
            cliCommand.push_back("__internal_pwd", GetUnresolvedProviderPathFromPSPath("."), true);
            
            if (!String.IsNullOrEmpty(ComputerName))
            {
                // IdnMapping converts an internationalized host name to its ASCII Punycode form; a
                // plain ASCII name passes unchanged, and an invalid name throws before the service
                // is called.
                var mapping = new IdnMapping();

                var asciiHostName = mapping.GetAscii(ComputerName);

                cliCommand.push_back("__internal_computername", asciiHostName, true);
            }

            if (Port != null)
            {
                cliCommand.push_back("__internal_port", Port.ToString(), true);
            }

            if (UseSSL.IsPresent)
            {
                // Both switches are sent with an empty value, so only the presence of the entry is
                // passed on.
                cliCommand.push_back("__internal_usessl", string.Empty, true);
            }

            if (SkipSSLCertificateCheck.IsPresent)
            {
                cliCommand.push_back("__internal_skipsslcertificatecheck", string.Empty, true);
            }

            // The name is compared ignoring case, so Create-Credential also takes this branch.
            if (cliCommand.getName().Equals("create-credential", StringComparison.InvariantCultureIgnoreCase))
            {
                string username = CommandArgs.ContainsKey(ARGUMENT_USERNAME) ? CommandArgs[ARGUMENT_USERNAME] as string : null;
                string password = CommandArgs.ContainsKey(ARGUMENT_PASSWORD) ? CommandArgs[ARGUMENT_PASSWORD] as string : null;
                if (username != null)
                {
                    // Leading spaces and backslashes are stripped, so a value like " \admin" is
                    // sent as "admin". A value that is not a string fails the as-cast and is not
                    // sent at all.
                    cliCommand.push_back(ARGUMENT_USERNAME, username.TrimStart(new char[] { ' ', '\\' }), false);
                }
                if (password != null)
                {
                    cliCommand.push_back(ARGUMENT_PASSWORD, password, false);
                }

                if (CommandArgs != null && CommandArgs.ContainsKey(ARGUMENT_SAVETOFILE))
                {
                    string saveToFile = CommandArgs[ARGUMENT_SAVETOFILE] as string;
                    if (saveToFile != null)
                    {
                        // SaveToFile is forwarded under the lower-case name savetofile, with
                        // surrounding whitespace trimmed and the true flag, unlike user arguments,
                        // which are pushed with false.
                        cliCommand.push_back("savetofile", saveToFile.Trim(), true);
                    }
                }
                foreach (string key in CommandArgs.Keys)
                {
                    // Case-insensitive like the table lookup, so a key spelled "username" is not
                    // forwarded a second time.
                    if (!key.Equals(ARGUMENT_USERNAME, StringComparison.InvariantCultureIgnoreCase) && !key.Equals(ARGUMENT_PASSWORD, StringComparison.InvariantCultureIgnoreCase) && !key.Equals(ARGUMENT_SAVETOFILE, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // A null value is sent empty.
                        cliCommand.push_back(key, CommandArgs[key]?.ToString(), false);
                    }
                }

                ParseAuthenticationParameters(cliCommand);
            }
            else if (CommandArgs != null)
            {
                foreach (string key in CommandArgs.Keys)
                {
                    // Values are sent as their ToString text. A DateTime, or a DateTime wrapped in
                    // a PSObject, is written in the sortable "s" pattern yyyy-MM-ddTHH:mm:ss, so
                    // the text does not depend on the current culture.
                    var actualValue = CommandArgs[key]?.ToString();
                    if (CommandArgs[key] is DateTime)
                    {
                        DateTime dateValue = (DateTime)CommandArgs[key];
                        actualValue = dateValue.ToString("s");
                    }
                    else if (CommandArgs[key] is PSObject && ((PSObject)CommandArgs[key]).BaseObject is DateTime) 
                    {
                        actualValue = ((DateTime)((PSObject)CommandArgs[key]).BaseObject).ToString("s");
                    }

                    cliCommand.push_back(key, actualValue, false);
                }

                // In both branches the authentication entries are appended after the command
                // arguments.
                ParseAuthenticationParameters(cliCommand);
            }

            try
            {
                // If ServiceWrapper throws, cliData stays null, so the finally block disposes it
                // with ?. while the exception propagates to PowerShell.
                cliData = tsmWrapper.ServiceWrapper(cliCommand);

                // An array result becomes one PSObject with a note property per named item, which
                // is written as a single object.
                PSObject psData = PSObjectConverter.ConvertFrom(cliData);

                WriteObject(psData);
            }
            finally
            {
                // The converted objects hold copies, so the native command and result go now.
                cliCommand.Dispose();
                cliData?.Dispose();
            }
        }
        private static string GetAppResourcesDirectory()
        {
            //Get the directory of the assembly and remove the protocol part
            string assemblyPath = Assembly.GetExecutingAssembly().GetName().CodeBase;

            if (assemblyPath.StartsWith("file:///"))
            {
                assemblyPath = assemblyPath.Remove(0, "file:///".Length);
            }

            string resourcesDirectory = Path.GetDirectoryName(assemblyPath);
            if (resourcesDirectory.StartsWith("file:\\"))
            {
                resourcesDirectory = resourcesDirectory.Remove(0, "file:\\".Length);
            }

            return resourcesDirectory;
        }
        private static string GetLocalAppDataDirectory()
        {
            // The relative folder is combined under the current user's local application data
            // folder; its backslash separator assumes Windows paths.
            return System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Evritra\\TSMCLI");
        }

        private static string GetVersion()
        {
            Assembly assem = Assembly.GetExecutingAssembly();
            // Reports the file version resource of the loaded assembly file, which need not equal
            // the assembly version.
            FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(assem.Location);
            return myFileVersionInfo.FileVersion;
        }

        protected override void EndProcessing()
        {
            //NOOP
        }

        /// <summary>
        /// Adds nothing when neither Authentication nor Credential is set.
        /// </summary>
        void ParseAuthenticationParameters(CLICommandWrapper command)
        {
            if (Authentication != null)
            {
                command.push_back("__internal_authentication", Authentication, true);
            }

            if (Credential != null && Credential is PSObject)
            {
                var psObject = Credential as PSObject;
                var userName = psObject.Properties.Where(property => property.Name.Equals(ARGUMENT_USERNAME, StringComparison.InvariantCultureIgnoreCase)).Select(property => property.Value.ToString()).FirstOrDefault();
                var password = psObject.Properties.Where(property => property.Name.Equals(ARGUMENT_PASSWORD, StringComparison.InvariantCultureIgnoreCase)).Select(property => property.Value.ToString()).FirstOrDefault();

                // Property names match ignoring case, and the first match is used. Both values
                // must be non-empty, so a credential object missing either one adds neither entry.
                if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(password))
                {
                    command.push_back("__internal_username", userName, true);
                    command.push_back("__internal_password", password, true);
                }
            }
            else if (Credential is string)
            {
                // A string Credential is forwarded unchanged as the credential file entry.
                command.push_back("__internal_credentialfile", Credential as string, true);
            }
        }


    }
}
