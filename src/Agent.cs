using System;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Threading;
using System.Text;
using System.Xml;
using System.Reflection;

namespace FenreTec
{
    /// <summary>
    /// Polls the host's registry handoff keys on a background thread, runs each requested test
    /// script once and writes one result value back per request.
    /// </summary>
    internal static class Agent
    {
        public const string SERVICENAME = "FenreTec";
        public const string SERVICEDESCRIPTION = "RDR Communicator";
        public const string SERVICEDISPLAY = "Zenmerio VM Agent";
        public const string SERVICELOGNAME = "Application";

        private const string DIRAPPDATA = @"\Unitrends\ReliableDR\TempAppTest";

        private static readonly string _tempDirPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + DIRAPPDATA;

        private const int MAXLENGTH = 1000;
        private const string KEYTESTPREFIX = "TEST_";
        private const string KEYRESULTPREFIX = "RESULT_";
        private const string KEYAGENTINSTALLED = "RDR_AGENT";

        private const string HKEY = "HKEY_LOCAL_MACHINE";
        private const string ENTRYKEYPATH = @"SOFTWARE\Microsoft\Virtual Machine\External";
        private const string RESULTKEYPATH = @"SOFTWARE\Microsoft\Virtual Machine\Guest";

        private static Thread _thread;
        private static bool _running;

        private static void ReadRegistry()
        {
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(ENTRYKEYPATH, RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (rk != null)
            {
                foreach (var valueName in rk.GetValueNames())
                    if (valueName.StartsWith(KEYTESTPREFIX))
                    {
                        HVAppScriptResult result = new HVAppScriptResult();
                        HVAppScript request = null;

                        try
                        {
                            request = Deserialize<HVAppScript>(rk.GetValue(valueName) as string);
                            string path = _tempDirPath + @"\" + KEYTESTPREFIX + request.Id + ".ps1";

                            if (!File.Exists(path))
                            {
                                result.Error = "Application test file does not exists";
                            }
                            else
                            {
                                // A timeout of zero or less falls back to 60 seconds; the script
                                // must already exist in the shared temp folder named by the
                                // request Id.
                                var psResult = PSExecutor.Execute(path, ToDictionary(request.Params), request.Timeout > 0 ? request.Timeout : 60);
                                result.ElapsedTime = psResult.ElapsedTime;
                                result.Date = DateTime.Now;

                                // Warning status counts as success here, so scripts that only emit
                                // warnings still report their output rather than an error.
                                if (psResult.Status != PSExecutor.PSLocalResult.ResultType.Error)
                                {
                                    var output = new StringBuilder();
                                    foreach (var str in psResult.Result)
                                        output.AppendLine(str);

                                    result.Result = TruncateMessage(output.ToString());
                                }
                                else
                                {
                                    result.Error = TruncateMessage(string.Join(" ", ExToList(psResult.Errors).ToArray()));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // On a failed execution the result carries the error, and is committed
                            // below whenever the request parsed.
                            result.Error = TruncateMessage(ex.Message);
                            LogError("Execution", ex);
                        }

                        try
                        {
                            // A request that could not be deserialized has no Id, so no result is
                            // written, but its value is still deleted so it is not retried every
                            // poll.
                            if (request != null)
                                Registry.SetValue(HKEY + @"\" + RESULTKEYPATH, KEYRESULTPREFIX + request.Id,
                                Serialize<HVAppScriptResult>(result), RegistryValueKind.String);

                            // Deleting the request only after writing the result means the host
                            // never sees the request gone without a reply, unless the result write
                            // itself throws.
                            rk.DeleteValue(valueName);
                        }
                        catch (Exception ex)
                        {
                            LogError("Commit", ex);
                        }
                    }
                rk.Close();
            }

            rk = Registry.LocalMachine.OpenSubKey(RESULTKEYPATH, RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (rk != null)
            {
                foreach (var valueName in rk.GetValueNames())
                    if (valueName.StartsWith(KEYRESULTPREFIX))
                    {
                        try
                        {
                            var reply = Deserialize<HVAppScriptResult>(rk.GetValue(valueName) as string);
                            // Date is set from the guest clock both when written and when
                            // compared, so host clock skew does not affect this age.
                            var age = DateTime.Now - reply.Date;

                            // The whole age counts, so replies more than a minute old are
                            // removed.
                            if (age.TotalMinutes > 1)
                                rk.DeleteValue(valueName);
                        }
                        catch (Exception ex)
                        {
                            LogError("Delete", ex);
                        }
                    }
                rk.Close();
            }
        }

        public static void Start()
        {
            _running = true;
            BeforeLoad();

            _thread = new Thread(() =>
            {
                while (_running)
                {
                    ReadRegistry();
                    // The poll interval reuses MAXLENGTH, so a change to the truncation length
                    // also changes the polling period, currently 1000 ms.
                    Thread.Sleep(MAXLENGTH);
                }
            });

            _thread.Start();
        }

        /// <summary>
        /// Publishes the agent's product version under the result key so the host can detect that
        /// the agent is installed.
        /// </summary>
        public static void BeforeLoad()
        {
            try
            {
                var fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

                Registry.SetValue(HKEY + @"\" + RESULTKEYPATH, KEYAGENTINSTALLED,
                    fileVersionInfo.ProductVersion, RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                LogError("BeforeLoad", ex);
            }
        }

        public static void Stop()
        {
            _running = false;

            // Stop returns once the loop thread has exited, after any script it is running.
            while (_thread.IsAlive)
                Thread.Sleep(100);
        }

        public static void LogError(string method, Exception ex)
        {
            // Creating an event source needs administrative rights; if this throws, the error
            // being logged is lost.
            if (!EventLog.SourceExists(SERVICENAME))
                EventLog.CreateEventSource(SERVICENAME, SERVICELOGNAME);

            using (EventLog elog = new EventLog())
            {
                elog.Source = SERVICENAME;
                elog.WriteEntry("<-->" + method + "<-->:" + ex.Message + " - " + ex.StackTrace, EventLogEntryType.Error);
            }
        }
      
        private static string Serialize<T>(T param) where T : class
        {
            var outStream = new MemoryStream();
            using (XmlTextWriter xmlTextWriter = new XmlTextWriter(outStream, Encoding.UTF8))
            {
                var serializer = new XmlSerializer(typeof(T));
                serializer.Serialize(xmlTextWriter, param);
                var content = outStream.ToArray();
                return Encoding.UTF8.GetString(content);
            }
        }

        private static T Deserialize<T>(string param) where T : class
        {
            // Resolver is null so no external entities or DTDs are fetched while parsing
            // host-supplied XML.
            using (XmlTextReader xmlTextReader = new XmlTextReader(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(param)))))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                xmlTextReader.WhitespaceHandling = WhitespaceHandling.All;
                xmlTextReader.XmlResolver = null;
                // Returns null for XML whose root does not match T; callers then fail with
                // NullReferenceException, which their catch blocks log.
                if (!serializer.CanDeserialize(xmlTextReader))
                    return null;
                return serializer.Deserialize(xmlTextReader) as T;
            }
        }

        private static Dictionary<string, object> ToDictionary(List<HVParam> list)
        {
            var dictionary = new Dictionary<string, object>();

            if (list != null)
            {
                foreach (var param in list)
                {
                    // Dictionary.Add throws on a duplicate parameter name, failing the whole
                    // request.
                    dictionary.Add(param.Name, param.Value);
                }
            }

            return dictionary;
        }

        private static string TruncateMessage(string text)
        {
            // Example: a 1500-character output keeps its first 1000 characters; shorter text is
            // returned unchanged.
            return text.Substring(0, text.Length > MAXLENGTH ? MAXLENGTH : text.Length);
        }

        private static List<string> ExToList(List<Exception> exceptions)
        {
            var messages = new List<string>();

            if (exceptions != null)
            {
                foreach (var exception in exceptions)
                    messages.Add(exception.Message + " ");
            }

            return messages;
        }
    }
}
