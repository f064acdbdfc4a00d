/*
 * The plug-in is built for one process (static PluginContext, one DI container, one UI
 * dispatcher), so every test of a run shares one front program stand-in with the plug-in loaded,
 * talking to an in-process EFR stand-in on a free loopback port. A second terminal runs as its own
 * process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using EfrService;
using FrontHost;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EfstaEs.Tests
{
    [CollectionDefinition("Front")]
    public sealed class FrontCollection : ICollectionFixture<FrontFixture>
    {
    }

    public sealed class FrontFixture : IDisposable
    {
        private static readonly string BinDirectory = Path.GetDirectoryName(new Uri(typeof(FrontFixture).Assembly.CodeBase).LocalPath);
        private readonly StringWriter output = new StringWriter();

        public FrontFixture()
        {
            DataDirectory = Path.Combine(Path.GetTempPath(), "EfstaEsTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDirectory);
            // The terminals take external operation calls on free ports of their own.
            SeedPath = Path.Combine(DataDirectory, "seed.json");
            File.WriteAllText(SeedPath, File.ReadAllText(Path.Combine(BinDirectory, "seed.json"))
                .Replace("\"Port\": 5701", "\"Port\": " + FreePort()).Replace("\"Port\": 5702", "\"Port\": " + FreePort()));

            EfrPort = FreePort();
            Efr.Start(EfrPort);
            Front = new FrontProgram(Seed.Load(SeedPath), null, Path.Combine(DataDirectory, "Till1"), output);
            Front.Load(Path.Combine(BinDirectory, "Brarovo.Front.Api.EfstaEs.dll"), "127.0.0.1", EfrPort);
            // Setting the device up stops it first, and its stop audit goes to the default address,
            // where no EFR listens: it is cached and resent once the retry finds this EFR.
            WaitFor(() => Audits(0).Any(a => (int)a["Code"] == 125), 40);
            Run("logon Ana", "shift open");
            LoadOutput = output.ToString();
        }

        public EfrServer Efr { get; } = new EfrServer();
        public int EfrPort { get; }
        public string SeedPath { get; }
        public string DataDirectory { get; }
        public string LoadOutput { get; }
        internal FrontProgram Front { get; }

        /// <summary>
        /// Types the lines into the front program (commands and dialog answers) and returns what it
        /// showed meanwhile.
        /// </summary>
        public string Run(params string[] lines)
        {
            var start = output.GetStringBuilder().Length;
            Front.Run(new StringReader(string.Join("\n", lines)));
            return output.GetStringBuilder().ToString(start, output.GetStringBuilder().Length - start);
        }

        /// <summary>
        /// Opens the shift unless it is open.
        /// </summary>
        public void EnsureShift() => Run("shift open");

        internal Order LastOrder => Front.orders.Last();

        public int ButtonNumber(string caption) =>
            int.Parse(Regex.Match(Run("buttons"), $@"(\d+)\. \[\w+\] {caption}").Groups[1].Value);

        public decimal Cash() => decimal.Parse(Regex.Match(Run("device data"), @"\[result\] cash ([-\d.]+)").Groups[1].Value);

        /// <summary>
        /// The receipts ("ESR") the EFR registered after the first n journal entries.
        /// </summary>
        public List<JObject> Receipts(int n) => Since(n, "Tra").Select(e => (JObject)JObject.Parse(e.Request)["Tra"]["ESR"]).ToList();

        public List<JObject> Answers(int n) => Since(n, "Tra").Select(e => (JObject)JObject.Parse(e.Answer)["TraC"]).ToList();

        public List<JObject> Audits(int n) => Since(n, "Aud").Select(e => (JObject)JObject.Parse(e.Request)["Aud"]).ToList();

        private IEnumerable<JournalEntry> Since(int n, string kind) => Efr.Journal.Skip(n).Where(e => e.Kind == kind);

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts another front program stand-in process; its output is gathered in the returned
        /// writer.
        /// </summary>
        public Process StartFrontProcess(StringWriter processOutput, params string[] args)
        {
            var process = Process.Start(new ProcessStartInfo("mono",
                $"\"{Path.Combine(BinDirectory, "FrontHost.exe")}\" --seed \"{SeedPath}\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = DataDirectory
            });
            process.OutputDataReceived += (sender, e) =>
            {
                lock (processOutput)
                    processOutput.WriteLine(e.Data);
            };
            process.ErrorDataReceived += (sender, e) =>
            {
                lock (processOutput)
                    processOutput.WriteLine(e.Data);
            };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "Timed out.");
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            Front.Unload();
            Front.Dispose();
            Efr.Stop();
        }
    }
}
