// Stand-in for the SelraNia server, which the gateway runs in-process in plugin mode and which
// can't be had here. It keeps only the four members the gateway calls: users are read from
// Users.txt and responses appended to Responses.txt, both in the config location.
using System;
using System.Collections.Generic;
using System.IO;

namespace SelraNia.Server.Logic
{
    public class APIManager
    {
        private string configLocation;

        public void Connect(string serverConnection, string configLocation, IList<string> pluginNames)
        {
            this.configLocation = configLocation;
        }

        public bool IsUser(string address)
        {
            string users = Path.Combine(configLocation, "Users.txt");

            if (!File.Exists(users))
                return false;

            foreach (string user in File.ReadAllLines(users))
            {
                if (string.Equals(user.Trim(), address, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        public void SubmitResponse(string sender, string subject, string response)
        {
            Directory.CreateDirectory(configLocation);
            File.AppendAllText(Path.Combine(configLocation, "Responses.txt"), string.Format("{0}\t{1}\t{2}{3}", sender, subject, response, Environment.NewLine));
        }

        public void Disconnect()
        {
            configLocation = null;
        }
    }
}
