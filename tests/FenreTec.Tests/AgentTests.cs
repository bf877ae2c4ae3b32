using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenreTec.Tests
{
    public class AgentRun : IDisposable
    {
        public AgentRun() { Agent.Start(); }
        public void Dispose() { Agent.Stop(); }
    }

    public class AgentTests : IClassFixture<AgentRun>
    {
        private const string EXTERNAL = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Virtual Machine\External";
        private const string GUEST = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Virtual Machine\Guest";

        internal static string AgentField(string name)
        {
            return (string)typeof(Agent).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        private static HVAppScriptResult Send(HVAppScript request)
        {
            var xml = new StringWriter();
            new XmlSerializer(typeof(HVAppScript)).Serialize(xml, request);
            Registry.SetValue(EXTERNAL, "TEST_" + request.Id, xml.ToString());

            for (var i = 0; i < 60; i++)
            {
                var reply = Registry.GetValue(GUEST, "RESULT_" + request.Id, null) as string;
                if (reply != null)
                    return (HVAppScriptResult)new XmlSerializer(typeof(HVAppScriptResult)).Deserialize(new StringReader(reply.TrimStart('\uFEFF')));
                Thread.Sleep(500);
            }
            throw new TimeoutException("no reply");
        }

        [Fact]
        public void RunsRequestedScriptWithItsParameters()
        {
            var id = Guid.NewGuid();
            File.WriteAllText(AgentField("_tempDirPath") + @"\TEST_" + id + ".ps1", "param($Name, $Count)\n\"name=$Name\"\n\"count=$($Count + 1)\"\n");

            var result = Send(new HVAppScript { Id = id, Timeout = 30, Params = new List<HVParam> {
                new HVParam { Name = "Name", Value = "O'Brien" }, new HVParam { Name = "Count", Value = 41 } } });

            Assert.Null(result.Error);
            Assert.Equal("name=O'Brien" + Environment.NewLine + "count=42" + Environment.NewLine, result.Result);
            Assert.Null(Registry.GetValue(EXTERNAL, "TEST_" + id, null));
            Assert.NotEmpty((string)Registry.GetValue(GUEST, AgentField("KEYAGENTINSTALLED"), null));
        }

        [Fact]
        public void MissingScriptIsReportedAsError()
        {
            var result = Send(new HVAppScript { Id = Guid.NewGuid() });

            Assert.Contains("does not exist", result.Error);
        }

        [Fact]
        public void OnlyStaleRepliesAreRemoved()
        {
            Func<TimeSpan, string> reply = age =>
            {
                var name = "RESULT_" + Guid.NewGuid();
                var xml = new StringWriter();
                new XmlSerializer(typeof(HVAppScriptResult)).Serialize(xml, new HVAppScriptResult { Date = DateTime.Now - age });
                Registry.SetValue(GUEST, name, xml.ToString());
                return name;
            };
            var minutes = reply(TimeSpan.FromMinutes(5));
            var hour = reply(TimeSpan.FromHours(1));
            var fresh = reply(TimeSpan.Zero);

            for (var i = 0; i < 20 && (Registry.GetValue(GUEST, minutes, null) != null || Registry.GetValue(GUEST, hour, null) != null); i++)
                Thread.Sleep(500);

            Assert.Null(Registry.GetValue(GUEST, minutes, null));
            Assert.Null(Registry.GetValue(GUEST, hour, null));
            Assert.NotNull(Registry.GetValue(GUEST, fresh, null));
        }

        [Fact]
        public void LogErrorWritesToEventLog()
        {
            var message = "logged " + Guid.NewGuid();
            Agent.LogError("Test", new Exception(message));

            var entries = new EventLog(Agent.SERVICELOGNAME).Entries;
            Assert.Contains(message, entries[entries.Count - 1].Message);
        }
    }

    public class ServiceTests
    {
        [Fact]
        public void RunsUnderMonoServiceUntilTerminated()
        {
            var registry = Path.Combine(Path.GetTempPath(), "fenretec-" + Guid.NewGuid());
            Directory.CreateDirectory(registry);
            var info = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(registry, "lock") + " " + typeof(Agent).Assembly.Location);
            info.UseShellExecute = false;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            var service = Process.Start(info);

            try
            {
                var values = Path.Combine(registry, "LocalMachine", "software", "microsoft", "virtual machine", "guest", "values.xml");
                var version = AgentTests.AgentField("KEYAGENTINSTALLED");
                for (var i = 0; i < 60 && !(File.Exists(values) && File.ReadAllText(values).Contains(version)); i++)
                    Thread.Sleep(500);
                Assert.Contains(version, File.ReadAllText(values));

                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(20000));
            }
            finally
            {
                // A failed run must not leave the service holding the runner's output open.
                if (!service.HasExited)
                    service.Kill();
            }
        }
    }
}
