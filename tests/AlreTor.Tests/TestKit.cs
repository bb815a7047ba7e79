/*
 * Test helpers reach private members by reflection, run the WinForms message loop until a
 * condition holds or a time limit fails the test, and poll open forms with a timer to answer
 * dialogs, modal ones included. WifiWindow instances are found through Mono's internal Hwnd table,
 * because hidden windows are missing from OpenForms. HiveProcess runs Hive.exe from the test
 * assembly's folder under mono, gathers its standard output under a lock, and blocks until it
 * prints "pass code". Tests run one at a time, since they share the UI thread and global window
 * state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlreTor.Tests
{
    // Reaches the program's private controls and handlers, pumps the UI thread, and answers the
    // modal windows the program opens.
    static class TestKit
    {
        /// <summary>
        /// Static is included so lookups by name find static members as well as instance ones.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static T Field<T>(object owner, string name)
        {
            // A name that matches no field makes GetField return null, and this line then throws.
            return (T)owner.GetType().GetField(name, Private).GetValue(owner);
        }

        public static object Call(object owner, string name, params object[] args)
        {
            // Invoke wraps any exception the method throws in a TargetInvocationException.
            return owner.GetType().GetMethod(name, Private).Invoke(owner, args);
        }

        public static void Pump(Func<bool> until, string what, int seconds = 15)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // The condition is checked before pumping, so an already true condition returns at
            // once.
            while (!until())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out waiting for " + what);
                // DoEvents lets timers and handlers run on this thread while it waits; with the
                // default 15 seconds and 20 ms sleeps that is roughly 750 rounds at most.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        // Runs answer on the first visible form of type T once it opens (also inside a modal loop)
        public static System.Windows.Forms.Timer WhenShown<T>(Action<T> answer) where T : Form
        {
            return WhenShown(answer, form => true);
        }

        // Mono's message box keeps its text in msgbox_text
        public static System.Windows.Forms.Timer WhenMessageShown(Action<string> read)
        {
            return WhenShown<Form>(box =>
            {
                read((string)box.GetType().GetField("msgbox_text", Private).GetValue(box));
                box.Close();
            }, form => form.GetType().Name == "MessageBoxForm");
        }

        static System.Windows.Forms.Timer WhenShown<T>(Action<T> answer, Func<T, bool> which) where T : Form
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                // OpenForms is copied first, so the search does not walk the live collection.
                T form = Application.OpenForms.Cast<Form>().ToList().OfType<T>().FirstOrDefault(f => f.Visible && which(f));
                if (form != null)
                {
                    // Stopping before answering keeps the same form from being answered again
                    // while answer runs.
                    timer.Stop();
                    answer(form);
                }
            };
            timer.Start();
            // The timer is returned so the caller can stop it if the form never appears.
            return timer;
        }

        // Hidden windows are not in Application.OpenForms: Mono keeps every window in Hwnd.windows
        public static List<WifiWindow> HivesWindows()
        {
            Type hwnd = typeof(Control).Assembly.GetType("System.Windows.Forms.Hwnd");
            Hashtable windows = (Hashtable)hwnd.GetField("windows", Private).GetValue(null);
            lock (windows)
            {
                // FromHandle gives null for handles without a control, which OfType drops;
                // Distinct removes a control reached through several entries.
                return windows.Values.Cast<object>().Select(window => Control.FromHandle((IntPtr)hwnd.GetProperty("Handle").GetValue(window)))
                    .OfType<WifiWindow>().Distinct().ToList();
            }
        }

        public static void CloseHivesWindows()
        {
            // HivesWindows returns a list, so closing windows here does not change what the loop
            // walks.
            foreach (WifiWindow window in HivesWindows())
            {
                window.Close();
                window.Dispose();
            }
        }
    }

    // A hive stand-in process on a loopback address, with what it printed
    sealed class HiveProcess : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        public HiveProcess(string arguments)
        {
            // The assembly path is quoted so spaces survive; arguments are appended as given.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Path.GetDirectoryName(typeof(HiveProcess).Assembly.Location), "Hive.exe") + "\" " + arguments);
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            process = Process.Start(start);
            // Output events arrive on another thread, hence the lock shared with Output.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            // The constructor returns only after "pass code" appears, pumping the UI meanwhile.
            WaitFor("pass code");
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public void WaitFor(string text, int seconds = 15)
        {
            TestKit.Pump(() => Output.Contains(text), "the hive to print " + text + "; it printed:\n" + Output, seconds);
        }

        public void Kill()
        {
            process.Kill();
            process.WaitForExit();
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.StandardInput.Close();
                // Closing standard input asks the process to end; it is killed after 5 seconds.
                if (!process.WaitForExit(5000)) Kill();
            }
        }
    }
}
