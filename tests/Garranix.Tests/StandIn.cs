using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Garranix.Classes;
using Xunit;

// The tests share one IIS stand-in, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garranix.Tests
{
    /// <summary>
    /// The IIS stand-in that the README's test command runs the tests on (stubs/iis-host).
    /// </summary>
    internal static class StandIn
    {
        public static readonly string Windows = Environment.GetEnvironmentVariable("windir");

        public static string File(params string[] path)
        {
            return Path.Combine(new[] { Windows }.Concat(path).ToArray());
        }

        public static string Config
        {
            get { return System.IO.File.ReadAllText(File("system32", "inetsrv", "config", "applicationHost.config")); }
        }

        /// <summary>
        /// Runs Garranix.Tools as a user does and gives what it printed.
        /// </summary>
        public static string RunTools(params string[] args)
        {
            return Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Garranix.Tools.exe"), args);
        }

        public static string Run(string sExe, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { sExe }.Concat(args).Select(a => "\"" + a + "\"")));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (var process = Process.Start(psi))
            {
                var sOutput = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return sOutput;
            }
        }

        /// <summary>
        /// Gives what TheLog wrote while the call ran.
        /// </summary>
        public static string Log(Action call)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            var log = (IDisposable)TORLADORLog.InitLog(true);
            try
            {
                call();
            }
            finally
            {
                log.Dispose();
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
