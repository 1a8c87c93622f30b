using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

// The serial tests share port names in one working folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests
{
    /// <summary>
    /// Runs the mcu stand-in from stubs/ on a port name in the working folder.
    /// </summary>
    sealed class Device : IDisposable
    {
        readonly Process m_process;
        readonly List<string> m_lines = new List<string>();
        readonly string m_name;

        public Device(string name)
        {
            // Without it a port fails to open, and the form's error box would wait for a click.
            Assert.True((Environment.GetEnvironmentVariable("LD_PRELOAD") ?? "").Contains("libseriallines"), "run the tests with the README's command");
            m_name = name;
            File.Delete(name);
            var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mcu"), name)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Environment.CurrentDirectory,
            };
            m_process = Process.Start(info);
            m_process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (m_lines) m_lines.Add(e.Data); };
            m_process.BeginOutputReadLine();
            Assert.True(Printed("wave sine"), "the stand-in did not start");
        }

        public bool Printed(string text, int waitMs = 3000)
        {
            for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < waitMs; Thread.Sleep(20))
            {
                lock (m_lines)
                {
                    if (m_lines.Exists(l => l.Contains(text))) return true;
                }
            }
            return false;
        }

        public void Dispose()
        {
            m_process.Kill();
            m_process.WaitForExit();
            File.Delete(m_name);
        }
    }

    /// <summary>
    /// Reaches the form's private members, as its designer code and timer do.
    /// </summary>
    static class Private
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        public static T Get<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, Flags).GetValue(o);
        }

        public static void Set(object o, string name, object value)
        {
            o.GetType().GetField(name, Flags).SetValue(o, value);
        }

        public static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, Flags).Invoke(o, args);
        }
    }
}
