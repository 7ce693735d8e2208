using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace PlayerRadio.Tests
{
    /// <summary>Runs the example program (the game with the plug-in) as a user does, and reads its output.</summary>
    public sealed class Host : IDisposable
    {
        readonly Process _p;
        readonly StringBuilder _out = new StringBuilder();
        public string Data { get; }
        public string Music => Path.Combine(Data, "BepInEx", "config", "PlayerRadio", "Music");
        public string Cfg => Path.Combine(Data, "BepInEx", "config", "com.talrivio.playerradio.cfg");
        public string Cache => Path.Combine(Data, "BepInEx", "cache", "PlayerRadio");

        /// <summary>This test run's game folders, removed when the run ends.</summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "pr-tests-" + Environment.ProcessId);
        static Host() { AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(Root, true); } catch { } }; }

        public static string NewDataDir()
        {
            var d = Path.Combine(Root, Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        static string ExampleDll()
        {
            var bin = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);   // tests/bin/<Configuration>/net10.0
            var config = new DirectoryInfo(bin).Parent.Name;
            var root = new DirectoryInfo(bin);
            while (!File.Exists(Path.Combine(root.FullName, "example", "Example.csproj"))) root = root.Parent;
            return Path.Combine(root.FullName, "example", "bin", config, "net10.0", "Example.dll");
        }

        public Host(string data = null, string args = "", string env = null)
        {
            Data = data ?? NewDataDir();
            var psi = new ProcessStartInfo("dotnet", "\"" + ExampleDll() + "\" --data \"" + Data + "\" " + args)
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            if (env != null) psi.Environment[env.Split('=')[0]] = env.Split('=')[1];
            _p = Process.Start(psi);
            _p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
            _p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_out) _out.AppendLine("stderr: " + e.Data); };
            _p.BeginOutputReadLine();
            _p.BeginErrorReadLine();
        }

        public string Output { get { lock (_out) return _out.ToString(); } }

        public void Send(params string[] commands) { foreach (var c in commands) _p.StandardInput.WriteLine(c); _p.StandardInput.Flush(); }

        /// <summary>Waits until the output holds <paramref name="text"/> (after <paramref name="from"/>); returns its index.</summary>
        public int WaitFor(string text, int seconds = 20, int from = 0)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < seconds)
            {
                int i = Output.IndexOf(text, from, StringComparison.Ordinal);
                if (i >= 0) return i;
                if (_p.HasExited) break;
                Thread.Sleep(50);
            }
            throw new Xunit.Sdk.XunitException("Did not see \"" + text + "\". Output:\n" + Output);
        }

        /// <summary>Sends the commands, then the end of input, and waits for the program to quit.</summary>
        public string Run(params string[] commands)
        {
            Send(commands);
            _p.StandardInput.Close();
            if (!_p.WaitForExit(120000)) throw new Xunit.Sdk.XunitException("example did not quit:\n" + Output);
            _p.WaitForExit();
            Xunit.Assert.Equal(0, _p.ExitCode);
            return Output;
        }

        /// <summary>Runs the plug-in once on <paramref name="data"/> with these commands and returns its output.</summary>
        public static string Once(string data, params string[] commands) => new Host(data).Run(commands);

        /// <summary>The lines printed by the last `hud` command at or after <paramref name="from"/>.</summary>
        public static string Block(string output, string name, int nth = -1)
        {
            var parts = output.Split("--- " + name + " ---");
            var body = nth < 0 ? parts[parts.Length + nth] : parts[nth + 1];
            return body.Substring(0, body.IndexOf("--- end ---", StringComparison.Ordinal));
        }

        public static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>A player in room R on the relay at <paramref name="port"/>; a modded one has joined and read its songs.</summary>
        public static Host Join(string name, int port, string data, string extra = "")
        {
            var h = new Host(data, "--name " + name + " --room R --relay " + port + " " + extra);
            if (extra != "--no-mod") { h.WaitFor("Joined room 'R'", 30); h.WaitFor("My playlist:", 30); }
            return h;
        }

        /// <summary>The block printed by cmd (`hud`, `audio`) sent at output offset from.</summary>
        public string Printed(string cmd, int from)
        {
            WaitFor("--- end ---", 10, WaitFor("--- " + cmd + " ---", 10, from));
            return Block(Output.Substring(from), cmd, 0);
        }

        /// <summary>Sends cmd until the block it prints satisfies ok (for about 10 s); returns that block.</summary>
        public string Until(string cmd, Func<string, bool> ok)
        {
            var until = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                int from = Output.Length;
                Send(cmd);
                var block = Printed(cmd, from);
                if (ok(block)) return block;
                if (DateTime.UtcNow > until) throw new Xunit.Sdk.XunitException(cmd + " never matched:\n" + block);
                Thread.Sleep(250);
            }
        }

        public void Dispose() { try { if (!_p.HasExited) _p.Kill(true); } catch { } }

        /// <summary>A mono 16-bit WAV tone of the given length.</summary>
        public static void Wav(string path, float seconds, float hz = 440f, int rate = 8000)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            int n = (int)(seconds * rate);
            using var w = new BinaryWriter(File.Create(path));
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n * 2);
            for (int i = 0; i < n; i++) w.Write((short)(8000 * Math.Sin(2 * Math.PI * hz * i / rate)));
        }
    }
}
