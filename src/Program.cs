/*
 * Entry point that always runs the email gateway under the service control manager; the console
 * branch instead starts the service in-process with a cold start and blocks the main thread
 * forever.
 */
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;

namespace SelraNia.EmailGateway.Service
{
    static class Program
    {
        static void Main()
        {
            RunService();
        }

        private static bool VsHost
        {
            [DebuggerNonUserCode]
            get { return Process.GetCurrentProcess().ProcessName.EndsWith("vshost"); }
        }

        private static void RunService()
        {
            RunService(true);
        }

        private static void RunService(bool scm)
        {
            #region Service

            if (scm)
            {
                ServiceBase[] servicesToRun = new[] { new EmailGatewayService() };

                ServiceBase.Run(servicesToRun);
            }

            #endregion

            #region Console

            else
            {
                EmailGatewayService service = new EmailGatewayService();
                service.StartService(true);

                // Timer callbacks run on background thread-pool threads, so the main thread must
                // stay alive for ticks to continue.
                Thread.Sleep(Timeout.Infinite);
            }

            #endregion
        }
    }
}
