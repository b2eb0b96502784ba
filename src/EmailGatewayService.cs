/*
 * Runs a Windows service that loads a configured list of gateway tasks by reflection and runs them
 * on a repeating timer. A cold start reads settings, builds and configures every task, calls
 * ConfigTool.Encrypt on the executable's configuration file, and creates the timer and a
 * configuration file watcher. Pause and continue only stop and restart the timer, while stop and
 * shutdown also dispose the tasks, timer and watcher. Each tick holds runLock and stops the timer.
 * It rebuilds everything if configChanged was set, runs the tasks that are not busy, then restarts
 * the timer. StopService takes the same lock, so it waits for a running tick.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Timers;
using SelraNia.Common.Config;
using SelraNia.EmailGateway.Logic.Tools;
using SelraNia.EmailGateway.Logic.Tasks;

namespace SelraNia.EmailGateway.Service
{
    public class EmailGatewayService : ServiceBase
    {
        /// <summary>
        /// Start argument that OnStart compares case-insensitively; passing it turns encryptConfig
        /// off.
        /// </summary>
        private const string configArgument = "config";
        private const bool watchConfiguration = false;

        /// <summary>
        /// True unless the service was started with the config argument; handed to every task's
        /// options and to ConfigTool.Encrypt.
        /// </summary>
        private bool encryptConfig;
        private List<IGatewayTask> tasks;
        private Timer timer;
        private FileSystemWatcher watcher;
        /// <summary>
        /// Set by the watcher handler, then read and cleared by the next timer tick, which rebuilds
        /// the tasks, timer and watcher.
        /// </summary>
        private bool configChanged;
        /// <summary>
        /// Held for a whole tick and for a whole stop, so the two never interleave; the lock is
        /// re-entrant, which lets a tick call StopService and StartService while already holding
        /// it.
        /// </summary>
        private readonly object runLock = new object();
        private System.ComponentModel.IContainer components;

        public EmailGatewayService()
        {
            InitializeComponent();

            // Setup SelraNia to run in plugin mode.
            APIManager.AssemblyName = "SelraNia.Server";
            APIManager.FullTypeName = "SelraNia.Server.Logic.APIManager";
        }

        protected override void OnStart(string[] args)
        {
            // Encryption is the default; the loop below can only clear it.
            encryptConfig = true;

            foreach (string arg in args)
            {
                if (string.Compare(arg, configArgument, true) == 0)
                {
                    encryptConfig = false;
                    break;
                }
            }

            LogTool.Instance.Debug("OnStart called.");
            StartService(true);
        }

        protected override void OnStop()
        {
            LogTool.Instance.Debug("OnStop called.");
            StopService(true);
        }

        protected override void OnPause()
        {
            LogTool.Instance.Debug("OnPause called.");
            // A pause keeps the tasks, timer and watcher alive and only stops ticking; OnContinue
            // then restarts the same timer without reading settings again.
            StopService(false);
        }

        protected override void OnContinue()
        {
            LogTool.Instance.Debug("OnContinue called.");
            StartService(false);
        }

        protected override void OnShutdown()
        {
            LogTool.Instance.Debug("OnShutdown called.");
            StopService(true);
        }

        /// <summary>
        /// A cold start initializes first; a warm start assumes the timer and watcher already
        /// exist, so it needs an earlier successful cold start.
        /// </summary>
        public void StartService(bool coldStart)
        {
            if (coldStart)
            {
                try
                {
                    InitializeService();
                }
                catch (Exception ex)
                {
                    // The full exception goes to the Windows event log under ServiceName, and the
                    // rethrown exception makes OnStart fail, so the service does not start.
                    EventLog.WriteEntry(ServiceName, ex.ToString(), EventLogEntryType.Error);
                    throw new Exception("Failed to initialize service. See previous event.");
                }
            }

            // System.Timers.Timer raises Elapsed on a thread-pool thread each interval until it is
            // stopped.
            timer.Start();
            watcher.EnableRaisingEvents = watchConfiguration;
        }

        public void StopService(bool coldStop)
        {
            // A pause or stop waits for a running tick to end, so the tick cannot start the
            // timer again or run tasks that are being disposed.
            lock (runLock)
            {
                timer.Stop();
                watcher.EnableRaisingEvents = false;

                // Only a cold stop disposes resources; a failure while finalizing is logged as a
                // warning and does not keep the service from stopping.
                if (coldStop)
                {
                    try
                    {
                        FinalizeService();
                    }
                    catch (Exception ex)
                    {
                        LogTool.Instance.Warn("Failed to finalize service.", ex);
                    }
                }
            }
        }

        private void InitializeService()
        {
            LogTool.Instance.Info("Initializing service with settings:");

            // This local string shadows the tasks field, which is reached through this.tasks
            // below.
            string tasks = ConfigTool.ReadSettings<string>("GatewayTasks", "Tasks.GenericTask");
            // Interval in milliseconds; the default of 60000.0 gives one tick a minute.
            double timerInterval = ConfigTool.ReadSettings<double>("TimerInterval", 60000.0D);

            LogTool.Instance.InfoFormat("\t{0} - {1}", "TimerInterval", timerInterval);
            LogTool.Instance.InfoFormat("\t{0} - {1}", "GatewayTasks", tasks);

            LogTool.Instance.InfoFormat("Initializing tasks with settings:");

            string serverConnection = ConfigTool.ReadConnectionString("Data Source=localhost;Initial Catalog=SelraNia;Integrated Security=SSPI");
            string configLocation = ConfigTool.ReadSettings<string>("ConfigLocation", "Config");
            bool validateSender = ConfigTool.ReadSettings<bool>("ValidateSender", false);
            string responsePhrase = ConfigTool.ReadSettings<string>("ResponsePhrase", "");
            int maxFailures = ConfigTool.ReadSettings<int>("MaxFailures", 2);

            // A relative location is resolved against the folder of the service assembly, so the
            // default "Config" becomes the Config subfolder next to the executable.
            if (!Path.IsPathRooted(configLocation))
                configLocation = Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), configLocation);

            LogTool.Instance.InfoFormat("\t{0} - {1}", "ConfigLocation", configLocation);
            LogTool.Instance.InfoFormat("\t{0} - {1}", "ValidateSender", validateSender);
            LogTool.Instance.InfoFormat("\t{0} - {1}", "ResponsePhrase", responsePhrase);
            LogTool.Instance.InfoFormat("\t{0} - {1}", "MaxFailures", maxFailures);

            string serverPlugins = ConfigTool.ReadSettings<string>("ServerPlugins", "SelraNia.Plugins.Distribution.DistributionPlugin,SelraNia.Plugins.Polling.PollingPlugin,SelraNia.Plugins.Workflow.WorkflowPlugin");
            // The same list instance is passed to the options of every task.
            IList<string> pluginNames = new List<string>(serverPlugins.Split(','));

            // A fresh list, so a rebuild after a configuration change does not keep the tasks that
            // FinalizeService disposed.
            this.tasks = new List<IGatewayTask>();

            // Process gateway tasks.
            string[] gatewayTasks = tasks.Split(',');

            if (gatewayTasks.Length == 0)
                throw new Exception("No gateway tasks defined.");

            for (int i = 0; i < gatewayTasks.Length; i++)
            {
                // An entry is "Type" or "Assembly@Type", and the type name is always prefixed with
                // the assembly name. "Tasks.GenericTask" gives
                // "SelraNia.EmailGateway.Logic.Tasks.GenericTask", while "My.Tasks@Inbox" gives
                // assembly "My.Tasks" and type "My.Tasks.Inbox".
                int typeDelimiter = gatewayTasks[i].IndexOf('@');

                string assemblyName;
                string typeName;

                if (typeDelimiter == -1)
                {
                    assemblyName = "SelraNia.EmailGateway.Logic";
                    typeName = gatewayTasks[i];
                }
                else
                {
                    assemblyName = gatewayTasks[i].Substring(0, typeDelimiter);
                    typeName = gatewayTasks[i].Substring(typeDelimiter + 1);
                }

                typeName = string.Format("{0}.{1}", assemblyName, typeName);
                LogTool.Instance.DebugFormat("Loading task '{0}'.", typeName);

                try
                {
                    // Load the assembly of the task.
                    Assembly taskAssembly = Assembly.Load(assemblyName);

                    // Create an instance of the gateway task.
                    IGatewayTask newTask = (IGatewayTask)taskAssembly.CreateInstance(typeName);

                    // Configure the gateway task.
                    GatewayOptions options = new GatewayOptions
                    {
                        ServerConnection = serverConnection,
                        ConfigLocation = configLocation,
                        ValidateSender = validateSender,
                        EncryptConfig = encryptConfig,
                        ResponsePhrase = responsePhrase,
                        MaxFailures = maxFailures,
                        PluginNames = pluginNames
                    };

                    // Assembly.CreateInstance returns null when the type is not found, so an
                    // unknown type name fails here with a NullReferenceException and is handled
                    // like any other load failure.
                    newTask.Configure(options);

                    // Add the gateway task to the list of tasks.
                    this.tasks.Add(newTask);
                }
                catch (Exception ex)
                {
                    // Logs the entry as written in the setting and moves on, so every entry is
                    // tried before initialization fails.
                    LogTool.Instance.Error(string.Format("Failed to load task '{0}'.", gatewayTasks[i]), ex);
                }
            }

            // Any failed entry fails the whole initialization: with three entries and one bad one,
            // this.tasks holds 2 and the message reads "Failed to load 1 task(s)."
            if (this.tasks.Count < gatewayTasks.Length)
                throw new Exception(string.Format("Failed to load {0} task(s).", gatewayTasks.Length - this.tasks.Count));

            // Runs on every initialization, including rebuilds, with the current encryptConfig and
            // only after all tasks were configured.
            ConfigTool.Encrypt(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath, encryptConfig);

            // Setup the timer and the configuration watcher.
            timer = new Timer(timerInterval);
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            // Watches *.config files under the process working directory and its subdirectories;
            // changes, creations and deletions all go to watcher_Changed.
            watcher = new FileSystemWatcher();
            watcher.Path = Directory.GetCurrentDirectory();
            watcher.NotifyFilter = NotifyFilters.LastWrite;
            watcher.IncludeSubdirectories = true;
            watcher.Filter = "*.config";
            watcher.Changed += new FileSystemEventHandler(watcher_Changed);
            watcher.Created += new FileSystemEventHandler(watcher_Changed);
            watcher.Deleted += new FileSystemEventHandler(watcher_Changed);
        }

        /// <summary>
        /// Disposes every task, then the timer and watcher; after this, StartService(false) cannot
        /// run until InitializeService has created new ones.
        /// </summary>
        private void FinalizeService()
        {
            // Release resources on tasks.
            foreach (IGatewayTask task in tasks)
                task.Dispose();

            // Dispose of gateway resources.
            timer.Dispose();
            watcher.Dispose();
        }

        private void OnTimerElapsed(DateTime signalTime)
        {
            // If the configuration changed, re-initialize the service.
            if (configChanged)
            {
                // The rebuild runs inside the tick, which has already stopped the old timer; the
                // finally block in timer_Elapsed starts the new timer that InitializeService
                // created.
                try
                {
                    FinalizeService();
                    InitializeService();
                }
                catch (Exception ex)
                {
                    LogTool.Instance.Error("Failed to restart service.", ex);
                }
                finally
                {
                    // Cleared even when the rebuild fails, so a failed rebuild is not retried on
                    // every tick and waits for the next file change.
                    configChanged = false;
                }
            }

            // Call run for all tasks.
            for (int i = 0; i < tasks.Count; i++)
            {
                try
                {
                    // A task still busy from an earlier run is skipped for this tick rather than
                    // run a second time.
                    if (tasks[i].Busy)
                    {
                        LogTool.Instance.DebugFormat("Task '{0}' is busy.", tasks[i].Name);
                    }
                    else
                    {
                        LogTool.Instance.DebugFormat("Task '{0}' started.", tasks[i].Name);
                        tasks[i].Run();
                        LogTool.Instance.DebugFormat("Task '{0}' finished.", tasks[i].Name);
                    }
                }
                catch (Exception ex)
                {
                    // Each task has its own catch, so one failing task does not keep later tasks
                    // in the list from running.
                    LogTool.Instance.Error(string.Format("Task '{0}' failed.", tasks[i].Name), ex);
                }
            }
        }

        private void OnConfigChanged(string path)
        {
            // A deleted file no longer exists, so a deletion alone does not flag a rebuild.
            if (File.Exists(path))
            {
                LogTool.Instance.InfoFormat("'{0}' file was changed.", path);
                configChanged = true;
            }
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (runLock)
            {
                // Stopping the timer first counts the next interval from the end of this run: with
                // 60000 ms and a 20 s run, the next tick comes about 80 s after this one began.
                StopService(false);

                try
                {
                    OnTimerElapsed(e.SignalTime);
                }
                catch (Exception ex)
                {
                    LogTool.Instance.Error("Timer event failed.", ex);
                }
                finally
                {
                    // Restarts in finally so the timer keeps ticking even when the tick throws.
                    StartService(false);
                }
            }
        }

        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            OnConfigChanged(e.FullPath);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">Whether disposing.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Initializes the component.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.ServiceName = "SelraNiaProcessBridge";
        }
    }
}
