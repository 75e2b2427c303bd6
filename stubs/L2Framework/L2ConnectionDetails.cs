// Stand-in for the L2 connection file parser. A file reads
// <L2Connection><Connection URL="host" Port="7000" [Priority="INTERNAL"] /><Reconnect Timeout="10" /></L2Connection>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace L2.GeneralFunctionLibrary
{
    public class Connection
    {
        public const string PRIORITY_INTERNAL = "INTERNAL";

        public string URL { get; set; }
        public int? Port { get; set; }
        public string Priority { get; set; }
        public bool ConnectionFailed { get; set; }
    }

    public class Reconnect
    {
        /// <summary>Seconds.</summary>
        public int? Timeout { get; set; }
    }

    public class L2ConnectionDetails
    {
        public List<Connection> ConnectionList { get; set; }
        public Reconnect Reconnect { get; set; }

        public static bool ParseConfigFile(string file, ref L2ConnectionDetails details, out string error)
        {
            var parsed = new L2ConnectionDetails { ConnectionList = new List<Connection>(), Reconnect = new Reconnect() };
            try
            {
                if (!File.Exists(file))
                {
                    error = "Connection file " + file + " not found";
                    return false;
                }
                var doc = new XmlDocument();
                doc.Load(file);
                foreach (XmlElement node in doc.SelectNodes("/L2Connection/Connection"))
                {
                    int port;
                    if (string.IsNullOrEmpty(node.GetAttribute("URL")) || !int.TryParse(node.GetAttribute("Port"), out port))
                    {
                        error = "Connection file " + file + " has a Connection without a URL or an integer Port";
                        return false;
                    }
                    parsed.ConnectionList.Add(new Connection
                    {
                        URL = node.GetAttribute("URL"),
                        Port = port,
                        Priority = node.HasAttribute("Priority") ? node.GetAttribute("Priority") : null
                    });
                }
                if (parsed.ConnectionList.Count == 0)
                {
                    error = "Connection file " + file + " has no Connection";
                    return false;
                }
                var reconnect = doc.SelectSingleNode("/L2Connection/Reconnect") as XmlElement;
                int timeout;
                if (reconnect == null || !int.TryParse(reconnect.GetAttribute("Timeout"), out timeout))
                {
                    error = "Connection file " + file + " has no Reconnect Timeout";
                    return false;
                }
                parsed.Reconnect.Timeout = timeout;
            }
            catch (XmlException e)
            {
                error = "Connection file " + file + " is not valid XML: " + e.Message;
                return false;
            }
            details = parsed;
            error = null;
            return true;
        }
    }
}
