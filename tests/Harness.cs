/*
 * Test helpers that run every test body on one STA thread. The static constructor points the
 * configuration folder at a new temporary directory, finds the repository root by climbing up
 * until the PBX script is found, and starts the thread that runs queued actions. Run queues a body
 * and blocks until it ends, rethrowing its failure. RunStarted chains Reset, SaveGroup and Start
 * around a fresh StandIn process. Pump keeps the window's messages flowing until a condition
 * holds. Parallel test runs are turned off because all tests share Form1's static state and this
 * one thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AsteriskClient;
using AsterNET.Manager;
using AsterNET.Manager.Action;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AsteriskClient.Tests
{
    /// <summary>
    /// Every test body runs on one window thread, against databases in a temporary folder.
    /// </summary>
    public static class Harness
    {
        /// <summary>
        /// Consumed only by the window thread; GetConsumingEnumerable blocks while the queue is
        /// empty.
        /// </summary>
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        public static readonly string Root;

        static Harness()
        {
            string config = Path.Combine(Path.GetTempPath(), "phonedesk-tests-" + Guid.NewGuid().ToString("N"));
            // Set before anything reads ApplicationData, which .NET on Linux takes from this
            // variable, so the program's data lands inside the temporary folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            Root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the build output one folder at a time until the folder holding
            // stubs/pbx_standin.py is reached.
            while (!File.Exists(Path.Combine(Root, "stubs", "pbx_standin.py")))
            {
                Root = Path.GetDirectoryName(Root.TrimEnd(Path.DirectorySeparatorChar));
            }
            Thread thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); });
            thread.IsBackground = true;
            // Windows Forms controls and dialogs need an STA thread; as a background thread, it
            // does not keep the test process alive.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action body)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    // A failure is captured on the window thread, and done is set in finally, so
                    // the waiting test thread is released even when the body throws.
                    try { body(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null)
            {
                // Rethrown on the test thread with the original exception kept as the inner
                // exception.
                throw new Exception(error.Message, error);
            }
        }

        /// <summary>
        /// Clears what an earlier test left: the databases and the program's static state.
        /// </summary>
        public static void Reset()
        {
            // Every open form except Loading ones is disposed, so windows from the last test do
            // not linger.
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => !(f is Loading)).ToList())
            {
                form.Dispose();
            }
            try
            {
                // Logs off a connection the last test left open before the static manager is
                // cleared.
                if (Form1.manager != null && Form1.manager.IsConnected())
                {
                    Form1.manager.Logoff();
                }
            }
            catch (IOException)
            {
                // The test before has stopped its stand-in, and the connection has not seen it yet.
            }
            Form1.manager = null;
            // Deleting the program's data folder makes the next OpenDatabase start from empty
            // databases.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Northwind Telephony");
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            // Applying a default SettingsFile returns every static option to its default value.
            new SettingsFile().Apply();
            Form1.SelectedExtensionGroup = 0;
            Form1.ListOfExtBuilders = new List<myBuilder>();
            Form1.ListOfCallHistoryRecords = new List<CallHistoryRecord>();
            Form1.ListOfIncomingChannels.Clear();
            Form1.namesCollection.Clear();
            Form1.ManagerConnectionState = "";
            Form1.reconnectCount = 0;
            Form1.TransferButtonClicked = false;
        }

        /// <summary>
        /// Saves one group: local extension 101 and the given monitored extensions, all permitted.
        /// </summary>
        public static ExtensionGroups SaveGroup(StandIn pbx, params int[] monitored)
        {
            ExtensionGroups group = new ExtensionGroups { Name = "Desk", LocalExtension = 101 };
            // ServerIP carries the HTTP port after a colon; the manager port is separate. The user
            // and secret match the ones StandIn.Send logs in with.
            group.GroupsServer = new GroupServer { ServerIP = "127.0.0.1:" + pbx.Http, AMIPort = pbx.Ami, AMIUser = "admin", AMISecret = "secret", Token = "old" };
            foreach (int number in monitored)
            {
                group.Extensions.Add(new extension { extName = "Ext" + number, extNumber = number, CanCall = true, CanListen = true, CanWhisper = true, CanBarge = true, CanSteal = true });
            }
            Form1.ListOfExtensionGroups = new List<ExtensionGroups> { group };
            // Saved to the database so that Start's LoadSettings reads the group back.
            Form1.SaveSettings();
            return group;
        }

        /// <summary>
        /// Runs the body on the window thread against a new PBX stand-in, with the program started
        /// on one saved group that monitors the given extensions.
        /// </summary>
        public static void RunStarted(int[] monitored, Action<StandIn, Form1> body, params string[] options)
        {
            Run(() =>
            {
                Reset();
                // The using block kills the process when the body ends, whether or not it failed.
                using (StandIn pbx = new StandIn(options))
                {
                    SaveGroup(pbx, monitored);
                    body(pbx, Start());
                }
            });
        }

        /// <summary>
        /// Starts the program's window as Main does and waits until its start has completed.
        /// </summary>
        public static Form1 Start()
        {
            Form1 form = new Form1();
            // Show creates the window, and Wait then pumps messages until the initialization
            // worker is no longer busy.
            form.Show();
            Wait(form, "backgroundWorkerInitalize");
            return form;
        }

        public static void Pump(Func<bool> until, int milliseconds = 15000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!until())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                {
                    throw new TimeoutException("The window did not get there in time");
                }
                // DoEvents lets the window handle queued messages and worker completions while
                // this thread polls every 20 ms. The default limit is 15 seconds, after which a
                // TimeoutException is thrown.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static T Get<T>(object target, string name)
        {
            // Reads a field by name, public or private, such as a designer-made control.
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        public static object Call(object target, string name, params object[] args)
        {
            return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        }

        public static extension Row(int number)
        {
            // First throws when no row has that extension number.
            return Form1.ListOfExtBuilders.First(b => b.Extension.extNumber == number).Extension;
        }

        public static bool Logged(string text)
        {
            return Form1.ReadErrorLog().Any(entry => entry.ErrorMessage.Contains(text));
        }

        /// <summary>
        /// Answers every modal window that opens while the action runs.
        /// </summary>
        public static void WhenShown(Action<Form> answer, Action action)
        {
            // A Windows Forms timer ticks on this thread even while a modal window runs its own
            // message loop, so each tick can answer the window that the action is blocked on.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form window in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    {
                        answer(window);
                    }
                };
                timer.Start();
                action();
            }
        }

        /// <summary>
        /// Closes every message box that opens while the action runs and returns their texts.
        /// </summary>
        public static List<string> CloseMessageBoxes(Action action)
        {
            List<string> texts = new List<string>();
            WhenShown(box =>
            {
                // Joins the values of all private string fields of the box into one text,
                // separated by newlines.
                texts.Add(string.Join("\n", box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(box))));
                box.Close();
            }, action);
            return texts;
        }

        public static void Click(Control control)
        {
            // Raises Click through the protected OnClick, so it works on any Control, not only on
            // buttons that have PerformClick.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
        }

        public static void Menu(Form1 form, string handler)
        {
            // The form is passed as the sender, with empty event arguments.
            Call(form, handler, form, EventArgs.Empty);
        }

        public static void Wait(Form1 form, string worker)
        {
            System.ComponentModel.BackgroundWorker w = Get<System.ComponentModel.BackgroundWorker>(form, worker);
            Pump(() => !w.IsBusy);
        }
    }

    /// <summary>
    /// The PBX stand-in, started on free ports for one test.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        Process process;
        readonly string[] options;
        /// <summary>
        /// Both ports are picked when the object is created and reused if Start runs again after
        /// Stop.
        /// </summary>
        public readonly int Http = FreePort();
        public readonly int Ami = FreePort();

        public StandIn(params string[] options)
        {
            this.options = options;
            Start();
        }

        static int FreePort()
        {
            // Port 0 lets the system choose a free port; the listener is stopped so that the
            // process can bind to it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Start()
        {
            // The script path is quoted, a ring value of 0.5 is always passed, and the test's own
            // options are appended after it.
            ProcessStartInfo info = new ProcessStartInfo("python3", string.Format("\"{0}\" --http {1} --ami {2} --ring 0.5 {3}", Path.Combine(Harness.Root, "stubs", "pbx_standin.py"), Http, Ami, string.Join(" ", options)));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            process = Process.Start(info);
            // Blocks until the process writes its first line of output.
            process.StandardOutput.ReadLine();
        }

        public void Stop()
        {
            process.Kill();
            // Waits for the process to end so that it is gone before Start or the next test runs.
            process.WaitForExit();
        }

        /// <summary>
        /// Sends one AMI action as another client of the PBX would, such as a phone that calls.
        /// </summary>
        public void Send(ManagerAction action)
        {
            // Opens a new connection for each action and logs off after sending it.
            ManagerConnection connection = new ManagerConnection("127.0.0.1", Ami, "admin", "secret");
            connection.Login();
            connection.SendAction(action);
            connection.Logoff();
        }

        public void Call(string from, string to)
        {
            // The caller becomes a "SIP/" channel that dials the target in context "default" at
            // priority 1.
            Send(new OriginateAction { Channel = "SIP/" + from, Exten = to, Context = "default", Priority = "1" });
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
