using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UMS.Tests
{
    /// <summary>
    /// Starts one stand-in program of stubs/ on 127.0.0.1 with `dotnet run`, in its own process group, and stops it on Dispose.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public static readonly string RepoRoot = Path.GetFullPath(typeof(StandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(x => x.Key == "RepoRoot").Value);
        private readonly Process process;
        public readonly int Port;

        public StandIn(string name, params string[] args)
        {
            var start = new ProcessStartInfo("setsid", $"dotnet run -c Release --project \"{Path.Combine(RepoRoot, "stubs", name)}\" -- 0 " + string.Join(" ", args.Select(x => "\"" + x + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            process = Process.Start(start);
            process.ErrorDataReceived += (s, e) => { };
            process.BeginErrorReadLine();
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("LISTENING ")) { }
            if (line == null)
                throw new Exception(name + " stand-in did not start");
            Port = int.Parse(line.Substring(10));
        }

        public void Dispose()
        {
            // `dotnet run` starts the stand-in as its child, so the whole process group is ended.
            Process.Start("kill", "-- -" + process.Id).WaitForExit();
            process.Dispose();
        }
    }
}
