using System.Reflection;

namespace SelraNia.EmailGateway.Logic.Tools
{
    /// <summary>
    /// Gives the SelraNia server's API manager, which runs in-process in plugin mode. It is loaded
    /// from AssemblyName and FullTypeName and called late-bound, so this library does not
    /// reference the server.
    /// </summary>
    public static class APIManager
    {
        private static readonly object syncRoot = new object();
        private static dynamic instance;

        public static string AssemblyName { get; set; }

        public static string FullTypeName { get; set; }

        public static dynamic Instance
        {
            get
            {
                lock (syncRoot)
                {
                    // Created once, on first use.
                    if (instance == null)
                        instance = Assembly.Load(AssemblyName).CreateInstance(FullTypeName);

                    return instance;
                }
            }
        }
    }
}
