// Stand-in for Windows PowerShell's System.Management.Automation, which has no build for Mono,
// holding only what PSExecutor calls. Invoke hands the script to real PowerShell (pwsh on PATH)
// in a child process, where a nested [powershell] runs it; the child prints back each output
// object with its type, each error, warning and debug record and any terminating error.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public sealed class PowerShell : IDisposable
    {
        // Runs in pwsh after $script, $local and $in are set. One line a record: a letter, then
        // its fields in base64: O type value, E/W/D message, S message record (stopped by the
        // Stop preference) or T message (any other terminating error).
        private const string RUNNER = @"
function Put([string]$kind, [object[]]$fields) { [Console]::Out.WriteLine($kind + ' ' + (($fields | ForEach-Object { [Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes([string]$_)) }) -join ' ')) }
$ps = [powershell]::Create()
$null = $ps.AddScript($script, $local)
try {
    foreach ($o in $ps.Invoke([object[]]$in)) {
        if ($null -ne $o) {
            $b = $o.psobject.BaseObject
            if ($b -is [datetime]) { $v = $b.ToString('o') } else { $v = [Convert]::ToString($b, [cultureinfo]::InvariantCulture) }
            Put O $b.GetType().FullName, $v
        }
    }
} catch {
    $x = $_.Exception
    if ($x.InnerException) { $x = $x.InnerException }
    if ($x -is [System.Management.Automation.ActionPreferenceStopException]) { Put S $x.Message, $x.ErrorRecord } else { Put T $x.Message }
}
foreach ($e in $ps.Streams.Error) { Put E $e.Exception.Message }
foreach ($w in $ps.Streams.Warning) { Put W $w.Message }
foreach ($d in $ps.Streams.Debug) { Put D $d.Message }
";

        private string _script;
        private bool _useLocalScope;
        private Process _process;
        private bool _stopped;

        private PowerShell()
        {
            Streams = new PSDataStreams();
        }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public Runspace Runspace { get; set; }
        public PSDataStreams Streams { get; private set; }

        public PowerShell AddScript(string script, bool useLocalScope)
        {
            _script = script;
            _useLocalScope = useLocalScope;
            return this;
        }

        public Collection<PSObject> Invoke(IEnumerable input)
        {
            var items = new List<string>();
            foreach (var item in input)
                items.Add("'" + CodeGeneration.EscapeSingleQuotedStringContent(Convert.ToString(item, CultureInfo.InvariantCulture)) + "'");
            var command = "$in = @(" + string.Join(",", items) + "); $local = $" + _useLocalScope + "; $script = '" + CodeGeneration.EscapeSingleQuotedStringContent(_script) + "'" + RUNNER;

            var info = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(command)));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            _process = Process.Start(info);

            var output = new Collection<PSObject>();
            Exception terminating = null;
            string line;
            while ((line = _process.StandardOutput.ReadLine()) != null)
            {
                var fields = line.Split(' ');
                for (var i = 1; i < fields.Length; i++)
                    fields[i] = Encoding.UTF8.GetString(Convert.FromBase64String(fields[i]));

                switch (fields[0])
                {
                    case "O":
                        var type = Type.GetType(fields[1]);
                        if (type == typeof(DateTime))
                            output.Add(new PSObject(DateTime.Parse(fields[2], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)));
                        else if (type != null && (type.IsPrimitive || type == typeof(string) || type == typeof(decimal)))
                            output.Add(new PSObject(Convert.ChangeType(fields[2], type, CultureInfo.InvariantCulture)));
                        break;
                    case "E":
                        Streams.Error.Add(new ErrorRecord(new Exception(fields[1])));
                        break;
                    case "W":
                        Streams.Warning.Add(new WarningRecord(fields[1]));
                        break;
                    case "D":
                        Streams.Debug.Add(new DebugRecord(fields[1]));
                        break;
                    case "S":
                        terminating = new ActionPreferenceStopException(fields[1], new ErrorRecord(new Exception(fields[2])));
                        break;
                    case "T":
                        terminating = new Exception(fields[1]);
                        break;
                }
            }
            _process.WaitForExit();

            if (_stopped)
                throw new Exception("The pipeline has been stopped.");
            if (terminating != null)
                throw terminating;
            return output;
        }

        /// <summary>
        /// Ends the child process, so that a running Invoke returns.
        /// </summary>
        public void Stop()
        {
            _stopped = true;
            if (_process != null && !_process.HasExited)
                _process.Kill();
        }

        public void Dispose()
        {
            if (_process != null)
                _process.Dispose();
        }
    }

    public class PSDataStreams
    {
        public Collection<ErrorRecord> Error = new Collection<ErrorRecord>();
        public Collection<WarningRecord> Warning = new Collection<WarningRecord>();
        public Collection<DebugRecord> Debug = new Collection<DebugRecord>();
    }

    public class PSObject
    {
        public PSObject(object obj)
        {
            BaseObject = obj;
        }

        public object BaseObject { get; private set; }

        public override string ToString()
        {
            return BaseObject.ToString();
        }
    }

    public class ErrorRecord
    {
        public ErrorRecord(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }

        public override string ToString()
        {
            return Exception.Message;
        }
    }

    public class InformationalRecord
    {
        public InformationalRecord(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    public class WarningRecord : InformationalRecord
    {
        public WarningRecord(string message) : base(message) { }
    }

    public class DebugRecord : InformationalRecord
    {
        public DebugRecord(string message) : base(message) { }
    }

    public class ActionPreferenceStopException : Exception
    {
        public ActionPreferenceStopException(string message, ErrorRecord errorRecord) : base(message)
        {
            ErrorRecord = errorRecord;
        }

        public ErrorRecord ErrorRecord { get; private set; }
    }

    public class AuthorizationManager
    {
        public AuthorizationManager(string shellId) { }
    }
}

namespace System.Management.Automation.Runspaces
{
    public enum PSThreadOptions
    {
        Default,
        UseNewThread,
        ReuseThread,
        UseCurrentThread
    }

    public class InitialSessionState
    {
        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }

        public AuthorizationManager AuthorizationManager { get; set; }
        public PSThreadOptions ThreadOptions { get; set; }
        public ApartmentState ApartmentState { get; set; }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(InitialSessionState initialSessionState)
        {
            return new Runspace();
        }
    }

    // The script runs in a child process started by each Invoke, so there is nothing to open.
    public class Runspace : IDisposable
    {
        public void Open() { }
        public void Close() { }
        public void Dispose() { }
    }
}

namespace System.Management.Automation.Language
{
    public static class CodeGeneration
    {
        /// <summary>
        /// Doubles each single quote, including the typographic ones PowerShell also accepts.
        /// </summary>
        public static string EscapeSingleQuotedStringContent(string value)
        {
            var sb = new StringBuilder();
            foreach (var c in value)
            {
                sb.Append(c);
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201a' || c == '\u201b')
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
