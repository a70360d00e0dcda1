/*
 * Collects Windows Update figures from a local or remote Windows machine through PowerShell and
 * reports them as numbered channels in a shared result object. Main registers and parses the
 * settings, opens a runspace (plain local when the host resolves to this machine, otherwise WSMan
 * with credentials), then calls GetOSDetails, GetTimeSinceLastUpdate and GetWindowsUpdatesCounters
 * in that order, because the later two read static fields that the OS check sets. Every script
 * goes through RunRequest, which returns null instead of throwing, so each caller picks its own
 * fallback. Update objects are tallied in a 3×5 grid indexed by UpdateStatus and Severity, and
 * each cell becomes one channel. Any exception reaching Main becomes the error text, and the
 * result is printed once at the end in every case.
 */
using Lordalix.Config;
using Lordalix.Xml;
using Lordalix.Logging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Collections;
using System.Collections.Generic;

namespace LastWindowsUpdateSensor
{
    /// <summary>
    /// Values double as the column index into the update counter grid, so they must stay contiguous
    /// from 0 to 4; WriteDebugResultCounters loops up to Critical.
    /// </summary>
    public enum Severity
    {
        None = 0,
        Low = 1,
        Moderate = 2,
        Important = 3,
        Critical = 4

    }

    /// <summary>
    /// The numeric values are written out as channel ids: installed/missing pairs 1..10 follow
    /// severity order, 11 is the time channel, and hidden counts use 12..16, so changing a value
    /// moves data to another channel.
    /// </summary>
    public enum ChannelNames
    {
        Updates_Unclassified_Installed = 1, //This is used as the lookup-Index as well! Unclassified has no severity value.
        Updates_Unclassified_Missing = 2, //We're using these numbers directly for the XML output
        Updates_SevLow_Installed = 3,
        Updates_SevLow_Missing = 4,
        Updates_SevMod_Installed = 5,
        Updates_SevMod_Missing = 6,
        Updates_SevImp_Installed = 7,
        Updates_SevImp_Missing = 8,
        Updates_SevCrit_Installed = 9,
        Updates_SevCrit_Missing = 10,
        Time_since_last_update = 11,
        Updates_Unclassified_Hidden = 12,
        Updates_SevLow_Hidden = 13,
        Updates_SevMod_Hidden = 14,
        Updates_SevImp_Hidden = 15,
        Updates_SevCrit_Hidden = 16
    }

    /// <summary>
    /// Values are the row index into the counter grid; WriteDebugResultCounters loops up to Hidden,
    /// so a new status needs a new last value and a larger grid.
    /// </summary>
    public enum UpdateStatus
    {
        Installed = 0,
        Missing = 1,
        Hidden = 2
    }


    public class Program
    {
        private static bool _writeDebugOutput = false; /* when false -> no debug file, when true -> debug file */

        /// <summary>
        /// Shared output: methods add channels to Results or append to Text, and Main prints it
        /// once.
        /// </summary>
        public static Prtg Result;
        /// <summary>
        /// Holds the seconds elapsed between the OS install and now, set by GetOSDetails;
        /// GetTimeSinceLastUpdate uses it both as fallback and as upper bound, and it stays 0 until
        /// GetOSDetails has run.
        /// </summary>
        private static long _remoteSystemOSInstallDateInSeconds;
        /// <summary>
        /// Replaced in Main when a ResultFile setting is given.
        /// </summary>
        private static Logger _logger = new Logger(null, true);
        /// <summary>
        /// Set from the OS caption; selects the resource script over the inline COM search and
        /// decides whether the reply needs base64 decoding.
        /// </summary>
        private static bool _targetMachineIsWindows10Or2016;
        private static void Main(string[] args)
        {
            Result = new Prtg(""); /* construct output for PRTG */
            Runspace runspace = null;

            try
            {
                // Items must be registered before parseArguments so the arguments have settings to
                // match.
                InitializeConfig();
                String strError;
                if (!Config.Instance.parseArguments(args, out strError))
                {
                    throw new Exception(strError);
                }

                // Any non-empty debugfile turns on debug output, including the debug flag inside
                // the update script, and sends logging to that file.
                if (!String.IsNullOrEmpty(Config.Instance["ResultFile"] as String))
                {
                    _writeDebugOutput = true;
                    _logger = new Logger((String) Config.Instance["ResultFile"], true);
                }

                _logger.Debug("############## BEGIN ##############");
                // An empty host or one that fails to resolve is treated as remote.
                if (!IsLocalhost(Config.Instance["Host"] as string))
                {
                    runspace = CreateRemoteRunspace();
                    _logger.Debug("Remote Connection to PS succeeded");
                }
                else
                {
                    runspace = RunspaceFactory.CreateRunspace();
                    _logger.Debug("Local Connection to PS succeeded");
                }

                // Attached before Open so that the transitions caused by opening, including
                // failure reasons, are logged.
                runspace.StateChanged += RunspaceStateChanged;
                runspace.Open();
                _logger.Debug("Runspace Open");
                var osDetails = GetOSDetails(runspace);
                // Plain substring test: a caption such as "Microsoft Windows Server 2016 Standard"
                // gives true, "Microsoft Windows Server 2019 Standard" gives false.
                _targetMachineIsWindows10Or2016 = osDetails.Contains("2016") || osDetails.Contains("Windows 10");
                _logger.Debug("Getting last windows update seconds value.");
                // Must follow GetOSDetails because it reads the install-age seconds that call
                // sets.
                GetTimeSinceLastUpdate(runspace);
                _logger.Debug("Starting Windows Updates counting.");
                GetWindowsUpdatesCounters(runspace); // metrics
                _logger.Debug("############## END ##############");
            }
            catch (Exception ex)
            {
                // Any failure marks the whole output as an error with the message as its text;
                // channels added before the failure stay in Result.
                _logger.Debug("Exception Message: " + ex.Message);
                _logger.Debug("Exception Stack: " + ex.StackTrace);
                Result.Text = ex.Message;
                Result.Error = true;
            }
            finally
            {
                // Null when the failure happened before a runspace was created.
                if (runspace != null) runspace.Close();
            }

            // Only an empty text becomes "Ok"; a warning appended by GetTimeSinceLastUpdate or an
            // exception message is kept.
            if (Result.Text.Length <= 0)
            {
                Result.Text = "Ok";
            }

            Result.Print(null); // print the result for Prtg
        }

        /// <summary>
        /// Builds a WSManConnectionInfo from the settings and returns an unopened runspace; Main
        /// opens it.
        /// </summary>
        private static Runspace CreateRemoteRunspace()
        {
            _logger.Debug("Entering Remote Connection to PS");
            var port = (int)Config.Instance["Port"];
            var credentialsUser = Config.Instance.WindowsUser;
            var credentialsDomain = Config.Instance.WindowsDomain;
            if (!String.IsNullOrEmpty(credentialsDomain)) credentialsUser = credentialsDomain + "\\" + credentialsUser;
            var credentialsPw = Config.Instance.WindowsPassword;

            // Falls back to the Username and Password settings when either the combined Windows
            // user or the Windows password is empty.
            if (String.IsNullOrEmpty(credentialsUser) || String.IsNullOrEmpty(credentialsPw))
            {
                credentialsUser = Config.Instance["Username"] as string;
                credentialsPw = Config.Instance["Password"] as string;
            }

            // The integer setting is cast straight to the enum; its default is Kerberos.
            var mechanism = (AuthenticationMechanism) Config.Instance["AuthenticationMechanism"];
                                                                        
            var pssecpwd = new PSCredential(credentialsUser, StrToSecureStr(credentialsPw));

            IPAddress ipAddress;
            // Kerberos works with host names rather than IP addresses, so an IP host is
            // reverse-resolved and written back into Config, and the later read of Host below sees
            // the name.
            if (IPAddress.TryParse(Config.Instance["Host"] as string, out ipAddress) 
                && mechanism == AuthenticationMechanism.Kerberos)
            {
                Config.Instance["Host"] = Dns.GetHostEntry(ipAddress).HostName;
            }

            // Only the exact string "1" turns IncludePortInSPN on; any other value or no value
            // leaves it off.
            var includePortInSPN = Config.Instance["PortInSPN"] as string == "1";

            _logger.Debug("AuthenticationMechanism: " + mechanism + " PortInSPN: " + includePortInSPN);
            // The false first argument means no SSL, matching the default port 5985;
            // OperationTimeout converts seconds to milliseconds, e.g. the default 300 gives
            // 300000, while idle and open timeouts stay fixed at 60 seconds.
            var connectionInfo = new WSManConnectionInfo(false,
                Config.Instance["Host"] as string,
                port,
                "",
                "http://schemas.microsoft.com/powershell/Microsoft.PowerShell",
                pssecpwd)
            {
                AuthenticationMechanism = mechanism,
                OperationTimeout = (int)Config.Instance["Timeout"] * 1000,
                IdleTimeout = 60000,
                OpenTimeout = 60000,
                IncludePortInSPN = includePortInSPN
            }; // to create runspace for remote

            return RunspaceFactory.CreateRunspace(connectionInfo); // runspace create
        }

        /// <summary>
        /// Resource names follow the manifest form "Namespace.folder.file"; a name that doesn't
        /// match throws, and since callers don't catch it the run ends as an error in Main.
        /// </summary>
        private static string ReadScriptFromResources(string resourceName)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null) throw new Exception("Couldn't load resources from manifest.");
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Integer items carry their defaults: timeout 300 seconds, port 5985, and Kerberos as
        /// authentication mechanism.
        /// </summary>
        private static void InitializeConfig()
        {
            Config.Instance.Items.Add(new ConfigItem("Host", "host", "The host address of the target machine", true, true));
            Config.Instance.Items.Add(new ConfigItem("Username", "user", "Username incl Domain", false, true));
            Config.Instance.Items.Add(new ConfigItem("Password", "pass", "Password", false, true));
            Config.Instance.Items.Add(new ConfigItemInteger("Timeout", "timeout", "Timeout in seconds", 300));
            Config.Instance.Items.Add(new ConfigItemInteger("Port", "port", "Port of target machine", 5985));
            Config.Instance.Items.Add(new ConfigItem("ResultFile", "debugfile",
                "If set, the file will be used to store debugdata for the sensor", false, true));
            Config.Instance.Items.Add(new ConfigItem("PortInSPN", "portinspn",
                "Enables the feature IncludePortInSPN in the powershell connection.", false, true));
            Config.Instance.Items.Add(new ConfigItemInteger("AuthenticationMechanism", "authmechanism",
                "Sets the AuthenticationMechanism for the powershell connection. Default is Kerberos.",
                (int)AuthenticationMechanism.Kerberos));
        }

        /// <summary>
        /// Maps each of the 15 grid cells to its channel id; the order of the Add calls is the
        /// order the channels appear in the output.
        /// </summary>
        private static void WriteWindowsUpdateCounterResult(Int32[][] updateCounter)
        {
            Result.Results.Add(new Result((int)ChannelNames.Updates_Unclassified_Installed, updateCounter[(int)UpdateStatus.Installed][(int)Severity.None]));
            Result.Results.Add(new Result((int)ChannelNames.Updates_Unclassified_Missing, updateCounter[(int)UpdateStatus.Missing][(int)Severity.None]));
            Result.Results.Add(new Result((int)ChannelNames.Updates_SevLow_Installed, updateCounter[(int)UpdateStatus.Installed][(int)Severity.Low]));
            Result.Results.Add(new Result((int)ChannelNames.Updates_SevLow_Missing, updateCounter[(int)UpdateStatus.Missing][(int)Severity.Low]));
            Result.Results.Add(new Result((int)ChannelNames.Updates_SevMod_Installed, updateCounter[(int)UpdateStatus.Installed][(int)Severity.Moderate]));
            Result.Results.Add(new Result((int)ChannelNames.Updates_SevMod_Missing, updateCounter[(int)UpdateStatus.Missing][(int)Severity.Moderate]));
            Result.Results.Add(new Result((int)ChannelNames.Updates_SevImp_Installed, updateCounter[(int)UpdateStatus.Installed][(int)Severity.Important]));
            Result.Results.Add(new Result((int)ChannelNames.Updates_SevImp_Missing, updateCounter[(int)UpdateStatus.Missing][(int)Severity.Important]));
            Result.Results.Add(new Result((int)ChannelNames.Updates_SevCrit_Installed, updateCounter[(int)UpdateStatus.Installed][(int)Severity.Critical]));
            Result.Results.Add(new Result((int)ChannelNames.Updates_SevCrit_Missing, updateCounter[(int)UpdateStatus.Missing][(int)Severity.Critical]));
            Result.Results.Add(new Result((int)ChannelNames.Updates_Unclassified_Hidden, updateCounter[(int)UpdateStatus.Hidden][(int)Severity.None]));
            Result.Results.Add(new Result((int)ChannelNames.Updates_SevLow_Hidden, updateCounter[(int)UpdateStatus.Hidden][(int)Severity.Low]));
            Result.Results.Add(new Result((int)ChannelNames.Updates_SevMod_Hidden, updateCounter[(int)UpdateStatus.Hidden][(int)Severity.Moderate]));
            Result.Results.Add(new Result((int)ChannelNames.Updates_SevImp_Hidden, updateCounter[(int)UpdateStatus.Hidden][(int)Severity.Important]));
            Result.Results.Add(new Result((int)ChannelNames.Updates_SevCrit_Hidden, updateCounter[(int)UpdateStatus.Hidden][(int)Severity.Critical]));
        }

        /* Get the amount of updates grouped by severity and status
         */
        public static void GetWindowsUpdatesCounters(Runspace runspace)
        {
            // Read outside any try, so a missing resource fails the whole run.
            string script = ReadScriptFromResources("LastWindowsUpdateSensor.res.WinUpdate.ps1");
            if (_writeDebugOutput)
            {
                // The search text must match the script exactly; if it doesn't, Replace leaves the
                // script unchanged.
                script = script.Replace("$isDebugMode = $false;", "$isDebugMode = $true;");
            }
            if (!_targetMachineIsWindows10Or2016)
            {
                // Other systems skip the resource script and run a direct COM search for software
                // updates, whose objects come back as they are, without encoding.
                script = "$searcher = (New-Object -ComObject Microsoft.Update.Session).CreateUpdateSearcher();$searcher.Search(\"Type='Software'\").Updates";
            }
            var psResult = RunRequest(runspace, script);
            // Only the resource script path returns a base64 CLIXML payload that has to be decoded
            // first.
            if (psResult != null && _targetMachineIsWindows10Or2016)
            {
                psResult = DecodeRemoteResponse(psResult);
            }

            if (psResult != null)
            {
                _logger.Debug("Start Parsing Script Result");
                WriteWindowsUpdateCounterResult(CountWindowsUpdates(psResult));
            }
            else
            {
                // When the request failed or decoding yielded nothing, no update channels are
                // added; only the time channel from the earlier call remains.
                _logger.Debug("Script Result empty.");
            }
        }

        /// <summary>
        /// Every object in psResult lands in exactly one grid cell, so the 15 counters sum to
        /// psResult.Count.
        /// </summary>
        private static int[][] CountWindowsUpdates(Collection<PSObject> psResult)
        {
            //WindowsUpdateCounter = [0] = Installed //  [1] = Missing // [2] = Hidden
            //Severity                = [0] = None // [1] = Low // [2] = Moderate // [3] = Important // [4] = Critical
            var updateCounter = new[]
            {
                new int[5],
                new int[5],
                new int[5]
            };
            foreach (var psObject in psResult)
            {
                // ToLower makes the match case-insensitive, e.g. "Critical" hits the critical
                // case; a null severity or an unknown value falls to default and counts as None.
                switch (psObject.Properties["MsrcSeverity"].Value?.ToString().ToLower())
                {
                    case "low":
                        UpdateStatusDecider(updateCounter, psObject, Severity.Low);
                        break;
                    case "moderate":
                        UpdateStatusDecider(updateCounter, psObject, Severity.Moderate);
                        break;
                    case "important":
                        UpdateStatusDecider(updateCounter, psObject, Severity.Important);
                        break;
                    case "critical":
                        UpdateStatusDecider(updateCounter, psObject, Severity.Critical);
                        break;
                    default:
                        UpdateStatusDecider(updateCounter, psObject, Severity.None);
                        break;
                }
            }

            _logger.Debug("Debugoutput result values:");
            WriteDebugResultCounters(updateCounter);
            return updateCounter;
        }

        /// <summary>
        /// Installed wins over hidden: IsInstalled true with IsHidden true counts as Installed, and
        /// only uninstalled updates are split into Hidden or Missing. The casts throw if a property
        /// is missing or not a bool, and that exception reaches Main.
        /// </summary>
        private static void UpdateStatusDecider(Int32[][] updateCounter, PSObject psObject, Severity sev)
        {
            var isInstalled = (Boolean) psObject.Properties["IsInstalled"].Value;
            var isHidden = (Boolean) psObject.Properties["IsHidden"].Value;
            if (isInstalled)
            {
                updateCounter[(int) UpdateStatus.Installed][(int) sev]++;
            }
            else
            {
                if (isHidden)
                {
                    updateCounter[(int) UpdateStatus.Hidden][(int) sev]++;
                }
                else
                {
                    updateCounter[(int) UpdateStatus.Missing][(int) sev]++;
                }
            }
        }

        private static Collection<PSObject> DecodeRemoteResponse(Collection<PSObject> psResult)
        {

            // Convert CLIXML base64 to CLIXML to PSObject
            string decodedString = null;
            // With exactly two objects the payload is the second; any other count uses the first.
            string resultbase64String = psResult.Count == 2 ? psResult[1].ToString() : psResult[0].ToString(); // $psResult variable does in some cases return with index 0 or 1.

            try
            {
                // Base64 text becomes bytes, and the bytes are read as UTF-16 text to get the
                // CLIXML string.
                var decbuff = Convert.FromBase64String(resultbase64String);
                decodedString = Encoding.Unicode.GetString(decbuff);

                var deserializedPSObj = PSSerializer.Deserialize(decodedString) as PSObject;

                // Check if there is an empty result from remote. PSObjImmediateBaseObject is not of the type ArrayList then and therefore cannot be converted to Collection<PSObject> type.
                if ((bool) deserializedPSObj.GetType().GetRuntimeProperties().Single(pi => pi.Name == "ImmediateBaseObjectIsEmpty").GetValue(deserializedPSObj))
                {
                    _logger.Debug("Seems like we didn't get any results from remote back. PSObj.ImmediateBaseObject after deserializing isn't of the type ArrayList for converting to a Collection<PSObject>.");
                    return null; // There is no IUpdate object to count.
                }

                // A base object that isn't an ArrayList makes the cast throw, which is also caught
                // and turned into null.
                psResult = new Collection<PSObject>(
                    ((ArrayList) deserializedPSObj.ImmediateBaseObject).Cast<PSObject>().ToArray());

                if (psResult.Count == 0)
                {
                    _logger.Debug("Seems like we didn't get any results from remote back. psResult.Count after deserializing is 0.");
                    return null; // There is no IUpdate object to count.
                }

            }
            catch (Exception)
            {
                // decodedString is still null here when the base64 step itself failed.
                _logger.Debug("Couldn't convert string to PSObject: " + decodedString);
                return null;
            }

            return psResult;
        }

        /// <summary>
        /// Logs one line per cell, 15 in all, e.g. "Missing; Critical; Value: 2".
        /// </summary>
        public static void WriteDebugResultCounters(int[][] updateCounter)
        {
            for (int i = 0; i <= (int)UpdateStatus.Hidden; i++)
            {
                for (int j = 0; j <= (int)Severity.Critical; j++)
                {
                    var debugString =
                        $"{Enum.GetName(typeof(UpdateStatus), i)}; {Enum.GetName(typeof(Severity), j)}; Value: {updateCounter[i][j]}";
                    _logger.Debug(debugString);
                }
            }
        }

        public static void GetTimeSinceLastUpdate(Runspace runspace)
        {
            long secondsResult;
            // Read outside a try, so a missing resource ends the run in Main.
            var script = ReadScriptFromResources("LastWindowsUpdateSensor.res.SecondsSinceLastUpdate.ps1");
            var psResult = RunRequest(runspace, script);

            // Connection failed, we could not retrieve the update history, assuming the update has not been installed since system installation
            if (psResult == null)
            {
                _logger.Debug($"Parsing for last windows update seconds failed. Result will be System OS install date in seconds until today: {_remoteSystemOSInstallDateInSeconds}");
                secondsResult = _remoteSystemOSInstallDateInSeconds;

            } 
            else
            {
                _logger.Debug("Try parsing for WinUpdate Seconds");
                // Takes the first line of the first result object: "86400\r\nsomething" becomes
                // "86400", which parses to 86400; text that doesn't parse falls back to the
                // install age.
                if (!long.TryParse(psResult[0].ToString().Replace("\r\n", "\r").Split('\r')[0].Trim(), out secondsResult))
                {
                    _logger.Debug($"Parsing for last windows update seconds failed, result will be System OS install date in seconds until Today: {_remoteSystemOSInstallDateInSeconds}");
                    secondsResult = _remoteSystemOSInstallDateInSeconds;
                }
            }

            // Caps the value at the install age: a reported 5,000,000 with the OS installed
            // 3,000,000 seconds ago gives 3,000,000. The negative codes -2 and -3 pass this check
            // unchanged.
            if (secondsResult > _remoteSystemOSInstallDateInSeconds)
            {
                _logger.Debug($"Time since last windows update was longer than System OS installation date. Result will be System OS install date in seconds until today: {_remoteSystemOSInstallDateInSeconds}");
                secondsResult = _remoteSystemOSInstallDateInSeconds;
            }

            _logger.Debug($"Final last windows update seconds result: {secondsResult}");

            // Codes -3 and -2 add the time channel as 0 with a warning flag and append a message,
            // then return early so the normal channel isn't added as well.
            switch (secondsResult)
            {
                case -3: // no successful update in history => Error -3
                    Result.Results.Add(new Result((int)ChannelNames.Time_since_last_update, 0)
                    {
                        Warning = true
                    });
                    // Appended with += so the message survives to the final print instead of being
                    // replaced by "Ok".
                    Result.Text += $"We could not identify a successful update in the last 10,000 history entries of Windows Update.";

                    return;

                case -2: // no updates => Error -2
                    _logger.Debug("IUpdateHistoryEntryCollection wasn't containing at least one entry.");
                    Result.Results.Add(new Result((int)ChannelNames.Time_since_last_update, 0)
                    {
                        Warning = true
                    });
                    Result.Text += $"Update history does not contain any entries. Please enable the sensor debug options and contact support for further help.";
                    return;
            }
            // if no error => success
            Result.Results.Add(new Result((int)ChannelNames.Time_since_last_update, secondsResult));
        }

        private static Collection<PSObject> RunRequest(Runspace runspace, string script)
        {
            using PowerShell powerShell = PowerShell.Create();
            powerShell.Runspace = runspace;

            _logger.Debug("Running script: " + script);
            Collection<PSObject> result;
            try
            {
                powerShell.AddScript(script);
                result = powerShell.Invoke();
                foreach (var psObject in result)
                {
                    // COM update objects print only their type name, so their Title property is
                    // logged instead.
                    if (psObject.ToString() == "System.__ComObject")
                    {
                        _logger.Debug($"Result: {psObject.Properties["Title"].Value}");
                    }
                    else
                    {
                        _logger.Debug($"Result: {psObject}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one raised while logging the results, discards the
                // results and returns null.
                _logger.Debug("Exception in RunRequest: " + ex.Message);
                _logger.Debug("ExceptionTrace in RunRequest: " + ex.StackTrace);
                return null;
            }

            return result;
        }

        /// <summary>
        /// Returns the trimmed OS caption and, as a side effect, sets the install-age seconds
        /// field; every failure is logged and rethrown so Main reports it.
        /// </summary>
        private static string GetOSDetails(Runspace runspace)
        {
            string returnString;
            try
            {
                var result = RunRequest(
                    runspace, "$PSVersionTable.PSVersion.Major");

                // A null result or a major version below 3 both throw; the cast assumes the
                // version comes back as an int.
                if ((result != null && (int)result[0].BaseObject < 3) || result == null)
                {
                    throw new Exception(
                        $"Powershell version not supported. Current Powershell major version: {result?[0]}. Please install Powershell 3.0 or later.");
                }

                // Selects only Caption and InstallDate, the two properties read below.
                var osResult = RunRequest(runspace, "Get-CimInstance Win32_OperatingSystem | Select-Object  Caption, InstallDate");
                if (osResult.Count > 0)
                {
                    returnString = osResult[0].Properties["Caption"].Value.ToString().Trim();
                }
                else
                {
                    throw new Exception("Couldn't retrieve OS information. Resultset was empty.");
                }

                // Age is now minus install time, both in UTC: an install ten days ago gives 864000
                // seconds, truncated to a whole number.
                var installDateTime = Convert.ToDateTime(osResult[0].Properties["InstallDate"].Value);
                _remoteSystemOSInstallDateInSeconds =
                    (long) (DateTime.Now.ToUniversalTime() - installDateTime.ToUniversalTime()).TotalSeconds;
            }
            catch (Exception ex)
            {
                _logger.Debug("GetOSDetails Exception: " + ex.Message);
                _logger.Debug("GetOSDetails ExceptionTrace: " + ex.StackTrace);
                throw;
            }

            return returnString;
        }

        /// <summary>
        /// Resolves both the target and this machine's own name; e.g. "localhost" resolves to a
        /// loopback address and gives true. A resolution failure gives false, which sends Main down
        /// the remote path.
        /// </summary>
        private static bool IsLocalhost(string hostNameOrAddress)
        {
            if (String.IsNullOrEmpty(hostNameOrAddress))
            {
                return false;
            }

            try
            {
                var hostIps = Dns.GetHostAddresses(hostNameOrAddress);
                var localIPs = Dns.GetHostAddresses(Dns.GetHostName());
                return hostIps.Any(hostIp => IPAddress.IsLoopback(hostIp) || localIPs.Contains(hostIp));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the password into a SecureString one character at a time for the PSCredential.
        /// </summary>
        private static SecureString StrToSecureStr(string strPassword)
        {
            SecureString returnString = new SecureString();
            foreach (char t in strPassword)
            {
                returnString.AppendChar(t);
            }

            return returnString;
        }

        private static void RunspaceStateChanged(object sender, EventArgs args)
        {
            RunspaceStateEventArgs stateInfo = (RunspaceStateEventArgs)args;
            _logger.Debug($" Runspace state changed to: {stateInfo.RunspaceStateInfo.State}");

            // A non-null Reason carries the exception behind the change, e.g. a failed open, and
            // is logged as an error.
            if (stateInfo.RunspaceStateInfo.Reason != null)
            {
                _logger.Error("Exception occured during state change", stateInfo.RunspaceStateInfo.Reason);
            }
        }
    }
}
