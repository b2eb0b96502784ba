/*
 * Turns each *.eml file in a drop folder into a response submitted to the server, each time Run is
 * called. Configure must be called first, because it sets the options, resolves and creates the
 * folder, and connects the shared APIManager instance that ProcessMessage and Dispose then use.
 * The failures dictionary keeps its counts across calls to Run, so a message that keeps failing is
 * retried on later runs and is moved aside once it reaches MaxFailures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;
using SelraNia.Common.Config;
using SelraNia.EmailGateway.Logic.Tools;

namespace SelraNia.EmailGateway.Logic.Tasks
{
    /// <summary>
    /// The default gateway task: hands the responses mailed into its drop folder, one *.eml file
    /// each, to the SelraNia server.
    /// </summary>
    public class GenericTask : IGatewayTask
    {
        private GatewayOptions options;
        private string dropLocation;
        /// <summary>
        /// Keyed by the full path that Directory.GetFiles returns. An entry is removed when its
        /// file succeeds or when the file is moved to Failed.
        /// </summary>
        private Dictionary<string, int> failures = new Dictionary<string, int>();
        /// <summary>
        /// Set only for the length of Run and cleared in its finally block, so Busy reads false
        /// again even when GetFiles throws.
        /// </summary>
        private bool busy;

        public string Name
        {
            get { return "GenericTask"; }
        }

        public bool Busy
        {
            get { return busy; }
        }

        public void Configure(GatewayOptions options)
        {
            this.options = options;

            // A relative DropLocation is resolved against the directory of this assembly, as the
            // service does for ConfigLocation.
            dropLocation = ConfigTool.ReadSettings<string>("DropLocation", "Drop");

            if (!Path.IsPathRooted(dropLocation))
                dropLocation = Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), dropLocation);

            // CreateDirectory does nothing when the folder already exists. Creating it here means
            // the first Run finds the folder.
            Directory.CreateDirectory(dropLocation);
            LogTool.Instance.InfoFormat("\t{0} - {1}", "DropLocation", dropLocation);

            // Connect is bound at run time on the dynamic instance, so a mismatched signature
            // fails here with a runtime binder exception rather than at compile time.
            APIManager.Instance.Connect(options.ServerConnection, options.ConfigLocation, options.PluginNames);
        }

        public void Run()
        {
            busy = true;

            try
            {
                // GetFiles takes a snapshot of the top folder only, so files dropped during a run
                // wait for the next run, and files moved into Failed are not searched again.
                foreach (string file in Directory.GetFiles(dropLocation, "*.eml"))
                {
                    try
                    {
                        ProcessMessage(file);
                        failures.Remove(file);
                    }
                    catch (Exception ex)
                    {
                        // A failed message is left for the next run, until it has failed in
                        // MaxFailures runs.
                        int count;
                        // TryGetValue leaves count at 0 for a file that is not yet in the
                        // dictionary, so its first failure stores 1.
                        failures.TryGetValue(file, out count);
                        failures[file] = ++count;

                        // With MaxFailures 2, the first failed run only warns and the second moves
                        // the file. A MaxFailures of 1 or less moves the file on its first
                        // failure.
                        if (count < options.MaxFailures)
                        {
                            LogTool.Instance.Warn(string.Format("Failed to process '{0}'.", file), ex);
                        }
                        else
                        {
                            string failedLocation = Path.Combine(dropLocation, "Failed");
                            Directory.CreateDirectory(failedLocation);
                            File.Move(file, Path.Combine(failedLocation, Path.GetFileName(file)));
                            failures.Remove(file);
                            LogTool.Instance.Error(string.Format("Failed to process '{0}' {1} time(s), moved to '{2}'.", file, count, failedLocation), ex);
                        }
                    }
                }
            }
            finally
            {
                busy = false;
            }
        }

        private void ProcessMessage(string file)
        {
            MimeMessage message = MimeMessage.Load(file);
            // First() throws when From holds no mailbox, and that failure is counted in Run like
            // any other.
            string sender = message.From.Mailboxes.First().Address;

            // An unknown sender's file still reaches the File.Delete below, so it is dropped
            // rather than retried.
            if (options.ValidateSender && !APIManager.Instance.IsUser(sender))
            {
                LogTool.Instance.WarnFormat("Unknown sender '{0}', message '{1}' deleted.", sender, file);
            }
            else
            {
                // The response is the text before the ResponsePhrase, where that is set and found.
                string response = message.TextBody ?? "";
                // Example: the body "Approved.\r\n\r\n-----Original Message-----..." with the
                // phrase "-----Original" is cut to "Approved.\r\n\r\n", and Trim then gives
                // "Approved.".
                int phrase = string.IsNullOrEmpty(options.ResponsePhrase) ? -1 : response.IndexOf(options.ResponsePhrase);

                if (phrase != -1)
                    response = response.Substring(0, phrase);

                APIManager.Instance.SubmitResponse(sender, message.Subject, response.Trim());
            }

            // Deletion comes after submission, so a submit that throws leaves the file in place to
            // be counted and retried.
            File.Delete(file);
        }

        public void Dispose()
        {
            // All tasks share the one APIManager.Instance, so this disconnects it for every user
            // of that instance.
            APIManager.Instance.Disconnect();
        }
    }
}
