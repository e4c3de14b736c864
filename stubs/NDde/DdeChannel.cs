// Stands in for NDde's DDE transport: a loopback TCP socket whose port the server writes to a file
// named after the service and topic in the temp folder. One line a command, one line of
// acknowledgement ("OK" or "ERR <reason>"). The client's first line names the topic.
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace NDde
{
    internal static class DdeChannel
    {
        public const string Ok = "OK";

        public static string PortFile(string service, string topic)
        {
            return Path.Combine(Path.GetTempPath(), "NDde." + service + "." + topic + ".port");
        }

        public static StreamReader Reader(NetworkStream stream)
        {
            return new StreamReader(stream, new UTF8Encoding(false));
        }

        public static StreamWriter Writer(NetworkStream stream)
        {
            StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false));
            writer.NewLine = "\n";
            writer.AutoFlush = true;
            return writer;
        }
    }
}
