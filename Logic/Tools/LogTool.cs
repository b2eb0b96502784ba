using log4net;
using log4net.Config;

namespace SelraNia.EmailGateway.Logic.Tools
{
    /// <summary>
    /// Gives the shared log, configured once from the log4net section of the running program's
    /// configuration file.
    /// </summary>
    public static class LogTool
    {
        private static readonly ILog instance = CreateLog();

        public static ILog Instance
        {
            get { return instance; }
        }

        private static ILog CreateLog()
        {
            XmlConfigurator.Configure();
            return LogManager.GetLogger(typeof(LogTool));
        }
    }
}
