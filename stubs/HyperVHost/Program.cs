// Stand-in for the Hyper-V host's side of the key-value exchange: copies the script into the
// agent's temp folder, writes one TEST_ request and waits for the agent's RESULT_ reply.
// Usage: HyperVHost SCRIPT.ps1 [Name=Value ...] [--timeout SECONDS]
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace FenreTec.HyperVHost
{
    static class Program
    {
        private const string ENTRYKEYPATH = @"SOFTWARE\Microsoft\Virtual Machine\External";
        private const string RESULTKEYPATH = @"SOFTWARE\Microsoft\Virtual Machine\Guest";

        private static string AgentField(string name)
        {
            return (string)typeof(HVAppScript).Assembly.GetType("FenreTec.Agent").GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        static int Main(string[] args)
        {
            var request = new HVAppScript { Id = Guid.NewGuid(), Params = new List<HVParam>() };

            for (var i = 1; i < args.Length; i++)
            {
                if (args[i] == "--timeout")
                {
                    request.Timeout = int.Parse(args[++i]);
                }
                else
                {
                    // A value of digits goes as int, any other as string.
                    var pair = args[i].Split(new[] { '=' }, 2);
                    request.Params.Add(new HVParam { Name = pair[0], Value = Regex.IsMatch(pair[1], "^[0-9]+$") ? (object)int.Parse(pair[1]) : pair[1] });
                }
            }

            if (File.Exists(args[0]))
                File.Copy(args[0], AgentField("_tempDirPath") + @"\TEST_" + request.Id + ".ps1");

            var xml = new StringWriter();
            new XmlSerializer(typeof(HVAppScript)).Serialize(xml, request);
            var entry = Registry.LocalMachine.CreateSubKey(ENTRYKEYPATH);
            entry.SetValue("TEST_" + request.Id, xml.ToString());
            entry.Close();

            // The agent falls back to 60 seconds for a timeout of zero.
            var deadline = DateTime.Now.AddSeconds((request.Timeout > 0 ? request.Timeout : 60) + 30);
            while (DateTime.Now < deadline)
            {
                var key = Registry.LocalMachine.OpenSubKey(RESULTKEYPATH);
                if (key != null)
                {
                    var reply = key.GetValue("RESULT_" + request.Id) as string;
                    var version = key.GetValue(AgentField("KEYAGENTINSTALLED")) as string;
                    key.Close();

                    if (reply != null)
                    {
                        Console.WriteLine(reply);
                        Console.WriteLine("Agent version: " + version);
                        return 0;
                    }
                }
                Thread.Sleep(1000);
            }

            Console.WriteLine("No reply for " + request.Id);
            return 1;
        }
    }
}
