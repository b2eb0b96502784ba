using System.Collections.Generic;

namespace SelraNia.EmailGateway.Logic.Tasks
{
    /// <summary>
    /// The options the gateway service shares across all of its tasks.
    /// </summary>
    public class GatewayOptions
    {
        public string ServerConnection { get; set; }

        public string ConfigLocation { get; set; }

        public bool ValidateSender { get; set; }

        public bool EncryptConfig { get; set; }

        public string ResponsePhrase { get; set; }

        public int MaxFailures { get; set; }

        public IList<string> PluginNames { get; set; }
    }
}
