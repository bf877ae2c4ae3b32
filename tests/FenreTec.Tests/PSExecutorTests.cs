using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace FenreTec.Tests
{
    public class PSExecutorTests
    {
        private static PSExecutor.PSLocalResult Run(string script, int timeOut = 30)
        {
            var dir = Path.Combine(Path.GetTempPath(), "fenretec test");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "x.ps1"), script);

            // Windows form, as the agent builds it: PSExecutor drops the drive.
            return PSExecutor.Execute("C:" + dir.Replace('/', '\\') + @"\x.ps1", new Dictionary<string, object>(), timeOut);
        }

        private static string Errors(PSExecutor.PSLocalResult result)
        {
            return string.Join(" ", result.Errors.ConvertAll(e => e.Message));
        }

        [Fact]
        public void RunsScriptInFolderWithSpace()
        {
            var result = Run("'out'; 42");

            Assert.Equal(PSExecutor.PSLocalResult.ResultType.Ok, result.Status);
            Assert.Equal(new[] { "out", "42" }, result.Result);
        }

        [Fact]
        public void ErrorsWinOverWarnings()
        {
            foreach (var script in new[] { "throw 'failed'", "Write-Error 'failed'", "$ErrorActionPreference = 'Stop'; Write-Error 'failed'", "Write-Error 'failed'; Write-Warning 'careful'" })
            {
                var result = Run(script);
                Assert.Equal(PSExecutor.PSLocalResult.ResultType.Error, result.Status);
                Assert.Contains("failed", Errors(result));
            }

            var warned = Run("Write-Warning 'careful'; 'kept'");
            Assert.Equal(PSExecutor.PSLocalResult.ResultType.Warning, warned.Status);
            Assert.Equal(new[] { "kept" }, warned.Result);
            Assert.Equal(new[] { "careful" }, warned.DebugWarnings);
        }

        [Fact]
        public void TimeoutStopsScript()
        {
            var result = Run("Start-Sleep 60", 3);

            Assert.Equal(PSExecutor.PSLocalResult.ResultType.Error, result.Status);
            Assert.Contains("Timeout expired", Errors(result));
            Assert.True(result.ElapsedTime < 10);
        }
    }
}
