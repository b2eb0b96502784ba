/*
 * Drives the gateway service, ConfigTool and GenericTask against the running program's
 * configuration file and a random temporary folder. The constructor saves the file's text and sets
 * ConfigLocation, DropLocation, TimerInterval and ResponsePhrase through SetSetting. Dispose
 * writes the saved text back and deletes the folder, so each test starts from the same file.
 * Service tests call the protected handlers through ControlledService and name tasks in
 * GatewayTasks. FailingTask and BlockingTask are the controlled tasks, and BlockingTask signals
 * through static events so that a test can act while a run is in progress.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using SelraNia.Common.Config;
using SelraNia.EmailGateway.Logic.Tasks;
using SelraNia.EmailGateway.Service;
using Xunit;

// Every test edits the one running configuration file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelraNia.EmailGateway.Tests
{
    /// <summary>
    /// Starts the service the way the service control manager does.
    /// </summary>
    public class ControlledService : EmailGatewayService
    {
        /// <summary>
        /// Each method only exposes the protected handler of the same name, so a test can call it
        /// directly or from its own thread.
        /// </summary>
        public void Start(params string[] args) { OnStart(args); }
        public void Pause() { OnPause(); }
        public void Continue() { OnContinue(); }
        public void Shutdown() { OnShutdown(); }
    }

    /// <summary>
    /// A task whose every run fails, loaded as "SelraNia.EmailGateway.Tests@FailingTask".
    /// </summary>
    public class FailingTask : IGatewayTask
    {
        public string Name { get { return "FailingTask"; } }
        public bool Busy { get { return false; } }
        public void Configure(GatewayOptions options) { }
        public void Run() { throw new InvalidOperationException("Run failed."); }
        public void Dispose() { }
    }

    /// <summary>
    /// A task whose runs wait for Release, loaded as "SelraNia.EmailGateway.Tests@BlockingTask".
    /// </summary>
    public class BlockingTask : IGatewayTask
    {
        /// <summary>
        /// These are AutoResetEvents, so each Set lets exactly one WaitOne through: Running is set
        /// once per run, and each Release lets one run finish. They are static, so the test reaches
        /// them without a reference to the task instance.
        /// </summary>
        public static readonly AutoResetEvent Running = new AutoResetEvent(false);
        public static readonly AutoResetEvent Release = new AutoResetEvent(false);
        public static int Runs;
        public static bool DisposedWhileRunning;
        private bool running;

        public string Name { get { return "BlockingTask"; } }
        public bool Busy { get { return false; } }
        public void Configure(GatewayOptions options) { }
        /// <summary>
        /// running is set before Running is signalled and cleared only after Release, so a Dispose
        /// that arrives while the run waits records true.
        /// </summary>
        public void Run() { running = true; Runs++; Running.Set(); Release.WaitOne(); running = false; }
        public void Dispose() { DisposedWhileRunning = running; }
    }

    public class EmailGatewayServiceTests : IDisposable
    {
        /// <summary>
        /// The reply text comes before the quoted original, so with ResponsePhrase "-----Original"
        /// the only text submitted is "Approved.".
        /// </summary>
        private const string message = "From: Ann <ann@example.com>\r\nSubject: Re: Request 42\r\n\r\nApproved.\r\n\r\n-----Original Message-----\r\nPlease approve.\r\n";

        /// <summary>
        /// The configuration file of the test AppDomain, which these tests expect ConfigTool to
        /// read as well.
        /// </summary>
        private readonly string configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
        private readonly string original;
        /// <summary>
        /// A random name under the temp path keeps each test's files apart, and Dispose deletes the
        /// folder whole.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string drop;
        private readonly string responses;

        public EmailGatewayServiceTests()
        {
            // Read before any SetSetting, so that Dispose can write the file back exactly.
            original = File.ReadAllText(configFile);
            drop = Path.Combine(folder, "Drop");
            responses = Path.Combine(folder, "Config", "Responses.txt");
            Directory.CreateDirectory(Path.Combine(folder, "Config"));

            SetSetting("ConfigLocation", Path.Combine(folder, "Config"));
            SetSetting("DropLocation", drop);
            // A short interval keeps the waits below short. The encryption test also reads it back
            // as the double 300.0.
            SetSetting("TimerInterval", "300");
            SetSetting("ResponsePhrase", "-----Original");
        }

        public void Dispose()
        {
            File.WriteAllText(configFile, original);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ServiceSubmitsDroppedResponsesAndPauses()
        {
            SetSetting("GatewayTasks", "SelraNia.EmailGateway.Tests@FailingTask,Tasks.GenericTask");
            ControlledService service = new ControlledService();

            service.Start("CONFIG");
            service.Pause();
            File.WriteAllText(Path.Combine(drop, "a.eml"), message);

            // Nothing runs while paused.
            Thread.Sleep(1000);
            Assert.True(File.Exists(Path.Combine(drop, "a.eml")));

            // The failing task runs first, and the generic task still runs after it.
            service.Continue();
            // Waits until the response has been appended and the file deleted, so the assertions
            // after Shutdown see a finished run.
            WaitFor(() => File.Exists(responses) && !File.Exists(Path.Combine(drop, "a.eml")));
            service.Shutdown();

            // A single line shows the message was submitted once, as sender, subject and trimmed
            // reply separated by tabs.
            Assert.Equal(new[] { "ann@example.com\tRe: Request 42\tApproved." }, File.ReadAllLines(responses));
            // The "config" argument keeps the file in plain text.
            Assert.Contains("-----Original", File.ReadAllText(configFile));
        }

        [Fact]
        public void PauseAndShutdownWaitForTheRunningTick()
        {
            SetSetting("GatewayTasks", "SelraNia.EmailGateway.Tests@BlockingTask");
            ControlledService service = new ControlledService();
            service.Start("config");

            // A pause asked for during a run holds until the run ends, and no run follows it.
            ControlDuringRun(service.Pause);
            // Runs is read after the pause returns. It must not grow over the next second, so no
            // tick ran after the pause.
            int runs = BlockingTask.Runs;
            Thread.Sleep(1000);
            Assert.Equal(runs, BlockingTask.Runs);

            // A shutdown during a run disposes the task only after the run.
            service.Continue();
            ControlDuringRun(service.Shutdown);
            // Dispose writes DisposedWhileRunning, so false means Dispose came after Run had
            // cleared running.
            Assert.False(BlockingTask.DisposedWhileRunning);
        }

        [Fact]
        public void StartWithBadTasksFailsAndLeavesConfigUnchanged()
        {
            // One loadable name and two that cannot be loaded, which the expected message counts
            // as 2.
            SetSetting("GatewayTasks", "Tasks.GenericTask,Tasks.Missing,Missing@Task");
            // Points Mono's event log at files under the test folder so the entry can be read
            // back. The finally block clears the variable so that later tests use the default.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(folder, "EventLog"));
            string before = File.ReadAllText(configFile);

            try
            {
                // Assert.Throws requires the exact type Exception, not a subclass of it.
                Assert.Throws<Exception>(() => new ControlledService().Start());
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }

            Assert.Equal(before, File.ReadAllText(configFile));
            // Takes the first .log file found in any subfolder, so at least one entry must have
            // been written.
            string entry = File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "EventLog"), "*.log", SearchOption.AllDirectories)[0]);
            Assert.Contains("Failed to load 2 task(s).", entry);
        }

        [Fact]
        public void EncryptHidesValuesThatReadsStillGive()
        {
            string plain = File.ReadAllText(configFile);

            // Every appSettings value and the connection string are replaced by the prefixed
            // protected form, so none of the plain text is left in the file.
            ConfigTool.Encrypt(configFile, true);

            string encrypted = File.ReadAllText(configFile);
            Assert.DoesNotContain("-----Original", encrypted);
            Assert.DoesNotContain("Initial Catalog", encrypted);
            // The reads unprotect each value before converting it. For example, "300" becomes
            // 300.0 through ChangeType with the invariant culture.
            Assert.Equal("-----Original", ConfigTool.ReadSettings<string>("ResponsePhrase", ""));
            Assert.Equal(300.0D, ConfigTool.ReadSettings<double>("TimerInterval", 0.0D));
            Assert.Equal("Data Source=localhost;Initial Catalog=SelraNia;Integrated Security=SSPI", ConfigTool.ReadConnectionString(""));

            ConfigTool.Encrypt(configFile, false);
            // An exact text match is expected, which relies on Encrypt loading and saving with
            // PreserveWhitespace.
            Assert.Equal(plain, File.ReadAllText(configFile));
        }

        [Fact]
        public void GenericTaskSubmitsOnlyKnownSenders()
        {
            File.WriteAllText(Path.Combine(folder, "Config", "Users.txt"), "ANN@example.com\r\n");
            GenericTask task = Configure(true);
            File.WriteAllText(Path.Combine(drop, "a.eml"), message);
            File.WriteAllText(Path.Combine(drop, "b.eml"), message.Replace("ann@", "bob@"));

            task.Run();
            task.Dispose();

            // Both files are gone: bob's was deleted as an unknown sender and ann's after it was
            // submitted.
            Assert.Empty(Directory.GetFiles(drop));
            Assert.Equal(new[] { "ann@example.com\tRe: Request 42\tApproved." }, File.ReadAllLines(responses));
        }

        [Fact]
        public void GenericTaskMovesMessageToFailedAfterMaxFailures()
        {
            GenericTask task = Configure(false);
            // The message has no From header, so ProcessMessage throws and the file counts one
            // failure.
            File.WriteAllText(Path.Combine(drop, "a.eml"), "Subject: No sender\r\n\r\nApproved.\r\n");

            task.Run();
            // MaxFailures is 2 from Configure, so the first run leaves the file and the second
            // moves it.
            Assert.True(File.Exists(Path.Combine(drop, "a.eml")));

            task.Run();
            task.Dispose();
            Assert.False(File.Exists(Path.Combine(drop, "a.eml")));
            Assert.True(File.Exists(Path.Combine(drop, "Failed", "a.eml")));
            // Nothing was submitted, so Responses.txt was never created.
            Assert.False(File.Exists(responses));
        }

        private GenericTask Configure(bool validateSender)
        {
            GenericTask task = new GenericTask();
            // ServerConnection and PluginNames stay null here, and MaxFailures 2 drives the
            // failure test.
            task.Configure(new GatewayOptions { ConfigLocation = Path.Combine(folder, "Config"), ValidateSender = validateSender, ResponsePhrase = "-----Original", MaxFailures = 2 });
            return task;
        }

        private static void ControlDuringRun(ThreadStart control)
        {
            // The control is called while a run is in progress and holds until the run ends.
            Assert.True(BlockingTask.Running.WaitOne(30000));
            Thread thread = new Thread(control);
            thread.Start();
            // Join(500) returning false shows the control is still blocked while the run waits for
            // Release.
            Assert.False(thread.Join(500));
            BlockingTask.Release.Set();
            Assert.True(thread.Join(30000));
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 50 ms for up to 30 seconds, failing the test on timeout rather than
            // hanging it.
            DateTime timeout = DateTime.Now.AddSeconds(30);

            while (!condition())
            {
                Assert.True(DateTime.Now < timeout, "Timed out.");
                Thread.Sleep(50);
            }
        }

        private void SetSetting(string key, string value)
        {
            // The key must already exist under appSettings, because SelectSingleNode returns null
            // otherwise and the call on the cast result throws. PreserveWhitespace keeps the rest
            // of the file's text unchanged.
            XmlDocument document = new XmlDocument();
            document.PreserveWhitespace = true;
            document.Load(configFile);
            ((XmlElement)document.SelectSingleNode("/configuration/appSettings/add[@key='" + key + "']")).SetAttribute("value", value);
            document.Save(configFile);
        }
    }
}
