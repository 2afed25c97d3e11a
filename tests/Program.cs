/*
 * Custom entry point for the test run. Before any test starts, it points the XDG config and data
 * homes at a new temporary folder and seeds the sign-in token. It then runs the in-process xUnit
 * console runner and exits with its result. Tests run one at a time because they share the config,
 * the log, the environment variables and the singleton.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]

namespace BeldaRo.Tests {
    /// <summary>
    /// Runs the tests with the config, log and sign-in token of a new temporary home, the token
    /// where GoogleHelper's FileDataStore reads it.
    /// </summary>
    static class Program {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "BeldaRo.Tests-" + Guid.NewGuid().ToString("N"));

        static void Main(string[] args) {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
            // FileDataStore names each file after the stored type's full name and the key, here
            // BeldaRo.
            string store = Path.Combine(Home, "data", "google-filedatastore", Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName));
            Directory.CreateDirectory(store);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "token.json"), Path.Combine(store, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-BeldaRo"));
            Environment.Exit(Xunit.Runner.InProc.SystemConsole.ConsoleRunner.Run(args).GetAwaiter().GetResult());
        }

        public static string Log() {
            // On Linux, .NET maps ApplicationData to XDG_CONFIG_HOME, so Logger's file lands here.
            return File.ReadAllText(Path.Combine(Home, "config", "BeldaRo.Tests", "BeldaRo.Tests.log"));
        }
    }
}
