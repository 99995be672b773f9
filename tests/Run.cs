using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

// The tests that start the SQL Server stand-in share its port, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppFabricDemo.Tests
{
    /// <summary>
    /// Starts the built programs and the SQL Server stand-in as the README does.
    /// </summary>
    sealed class Run : IDisposable
    {
        public static readonly string Root = FindRoot(AppContext.BaseDirectory);
        public static readonly string Script = Path.Combine(Root, "db/AppFabricTestDb.sql");
        readonly Process _standIn;
        readonly StringBuilder _log = new StringBuilder();

        /// <summary>Starts stubs/SqlServer with these arguments and waits until it listens.</summary>
        public Run(string standInArgs)
        {
            var listening = new ManualResetEventSlim();
            _standIn = Start(Path.Combine(Root, "stubs/SqlServer/bin/Debug"), "SqlServer.dll " + standInArgs);
            _standIn.OutputDataReceived += (sender, e) =>
            {
                lock (_log) _log.AppendLine(e.Data);
                if (e.Data != null && e.Data.StartsWith("Listening")) listening.Set();
            };
            _standIn.BeginOutputReadLine();
            Assert.True(listening.Wait(TimeSpan.FromSeconds(30)), "the stand-in did not start");
        }

        /// <summary>What the stand-in printed: the statements it was asked to run.</summary>
        public string Log
        {
            get { lock (_log) return _log.ToString(); }
        }

        /// <summary>Runs a program from its folder's bin/Debug, with input on standard input.</summary>
        public static (int Code, string Output) Program(string folder, string dll, string input = "")
        {
            Process p = Start(Path.Combine(Root, folder, "bin/Debug"), dll);
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            var error = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000), dll + " did not end");
            return (p.ExitCode, output + error.Result);
        }

        static Process Start(string directory, string arguments)
        {
            var info = new ProcessStartInfo("dotnet", arguments)
            {
                WorkingDirectory = directory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            return Process.Start(info);
        }

        static string FindRoot(string directory)
        {
            while (!File.Exists(Path.Combine(directory, "AppFabricDemo.slnx")))
                directory = Path.GetDirectoryName(directory);
            return directory;
        }

        public void Dispose()
        {
            _standIn.Kill();
            _standIn.WaitForExit();
        }
    }
}
