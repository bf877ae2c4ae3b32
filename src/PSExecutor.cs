using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Collections.ObjectModel;

namespace FenreTec
{
    // Executes a Powershell script in a local runspace
    public static class PSExecutor
    {
        /// <summary>
        /// Runs the script on a worker thread, waiting at most timeOut seconds; ElapsedTime is
        /// reported in whole seconds.
        /// </summary>
        public static PSLocalResult Execute(string filePath, Dictionary<string, object> parameters, int timeOut)
        {
            var result = new PSLocalResult();
            var sw = new Stopwatch();

            sw.Start();

            try
            {
                var iss = InitialSessionState.CreateDefault();
                // A fresh AuthorizationManager with a random shell id, so no existing shell's
                // execution policy settings are picked up.
                iss.AuthorizationManager = new AuthorizationManager(Guid.NewGuid().ToString());
                iss.ThreadOptions = PSThreadOptions.UseCurrentThread;
                iss.ApartmentState = ApartmentState.MTA;

                using (var rsp = RunspaceFactory.CreateRunspace(iss))
                {
                    rsp.Open();

                    using (var powershell = PowerShell.Create())
                    {
                        powershell.Runspace = rsp;

                        var cmd = PreparePath(filePath);

                        foreach (var param in parameters)
                        {
                            // Strings are single-quoted and escaped; other values are inserted
                            // through ToString unquoted, so they must form valid PowerShell
                            // literals.
                            var value = param.Value is string ? "'" + CodeGeneration.EscapeSingleQuotedStringContent((string)param.Value) + "'" : param.Value;
                            // Parameter names are reduced to letters, digits and underscores, so a
                            // name cannot inject extra syntax; an empty result yields a bare "-".
                            cmd = string.Format("{0} -{1} {2}", cmd, SafeParameterName(param.Key), value);
                        }

                        powershell.AddScript(cmd, false);

                        Thread th = new Thread(() =>
                        {
                            try
                            {
                                // Only primitive-like outputs are kept below; objects such as
                                // tables or custom PSObjects are dropped from the result.
                                Collection<PSObject> response = powershell.Invoke(new List<string>());

                                if (response != null)
                                {
                                    foreach (PSObject item in response)
                                    {
                                        if (item != null && item.BaseObject != null)
                                            if (item.BaseObject is string ||
                                                item.BaseObject is int ||
                                                item.BaseObject is bool ||
                                                item.BaseObject is long ||
                                                item.BaseObject is short ||
                                                item.BaseObject is DateTime ||
                                                item.BaseObject is decimal ||
                                                item.BaseObject is char ||
                                                item.BaseObject is float ||
                                                item.BaseObject is byte)
                                            {
                                                result.Result.Add(item.ToString());
                                            }
                                    }
                                }

                                result.Status = PSLocalResult.ResultType.Ok;
                            }
                            catch (ActionPreferenceStopException ex)
                            {
                                result.Errors.Add(ex.ErrorRecord != null ? new Exception(ex.ErrorRecord.ToString()) : ex);
                                result.Status = PSLocalResult.ResultType.Error;
                            }
                            catch (Exception ex)
                            {
                                result.Errors.Add(ex);
                                result.Status = PSLocalResult.ResultType.Error;
                            }
                        });

                        th.Start();
                        th.Join(timeOut * 1000);

                        // After the Join limit the worker may still be running; Stop asks the
                        // pipeline to end, and any result the worker sets afterwards is
                        // overwritten here.
                        if (th.ThreadState != System.Threading.ThreadState.Stopped)
                        {
                            powershell.Stop();
                            result.Errors.Add(new TimeoutException(string.Format("Timeout expired '{0}'", timeOut)));
                            result.Status = PSLocalResult.ResultType.Error;
                        }
                        else
                        {
                            if (result.Status != PSLocalResult.ResultType.Error)
                            {
                                // Non-terminating errors do not throw, so the error stream is
                                // checked separately; records without an Exception set the status
                                // but add no message.
                                if (powershell.Streams.Error.Count > 0)
                                {
                                    foreach (var error in powershell.Streams.Error)
                                    {
                                        if (error.Exception != null)
                                            result.Errors.Add(error.Exception);
                                    }
                                    result.Status = PSLocalResult.ResultType.Error;
                                }
                                else
                                {
                                    result.Status = PSLocalResult.ResultType.Ok;
                                }

                                if (powershell.Streams.Warning.Count > 0)
                                {
                                    foreach (var warning in powershell.Streams.Warning)
                                        result.DebugWarnings.Add(warning.Message);

                                    // An Error status from the error stream is kept.
                                    if (result.Status != PSLocalResult.ResultType.Error)
                                        result.Status = PSLocalResult.ResultType.Warning;
                                }

                                if (powershell.Streams.Debug.Count > 0)
                                {
                                    foreach (var debug in powershell.Streams.Debug)
                                        result.DebugWarnings.Add(debug.Message);
                                }
                            }
                        }
                    }

                    rsp.Close();
                }
            }
            catch (Exception ex)
            {
                result.Errors.Add(ex);
                result.Status = PSLocalResult.ResultType.Error;
            }
            finally
            {
                // Integer division: 1999 ms is reported as 1 second.
                result.ElapsedTime = sw.ElapsedMilliseconds / 1000;
                sw.Stop();
            }

            return result;
        }

        private static string SafeParameterName(string name)
        {
            var sb = new StringBuilder();
            if (name != null)
                foreach (var c in name)
                    if (char.IsLetterOrDigit(c) || c == '_')
                        sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// Rebuilds the path without its first segment, so "C:\Program Data\x.ps1" becomes
        /// "\'Program Data'\x.ps1", quoting segments with spaces; the drive is dropped and the
        /// current drive is assumed.
        /// </summary>
        private static string PreparePath(string from)
        {
            var paths = from.Split('\\');

            var cmd = string.Empty;

            if (paths.Length > 1)
                for (var i = 1; i < paths.Length; i++)
                    if (!string.IsNullOrEmpty(paths[i]))
                    {
                        if (paths[i].Contains(" "))
                        {
                            cmd = cmd + "\\'" + paths[i] + "'";
                        }
                        else
                        {
                            cmd = cmd + "\\" + paths[i];
                        }
                    }
            return cmd;
        }

        public class PSLocalResult
        {
            public enum ResultType
            {
                Ok,
                Error,
                Warning
            }

            public IList<string> Result { get; set; }
            public List<Exception> Errors { get; set; }
            public List<string> DebugWarnings { get; set; }
            public long ElapsedTime { get; set; }
            public ResultType Status { get; set; }

            public PSLocalResult()
            {
                Errors = new List<Exception>();
                Result = new List<string>();
                DebugWarnings = new List<string>();
                // Starts as Error so any path that never sets a status reports failure.
                Status = ResultType.Error;
            }
        }
    }
}
