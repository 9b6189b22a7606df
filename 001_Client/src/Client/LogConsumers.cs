using System.Net.Sockets;
using System.Text;
using UnityEngine;

namespace Common.LogConsumers
{
    /// <summary>
    /// Writes the game's log to the Unity console, warnings and errors at their own levels; the
    /// log's own stack trace follows the message.
    /// </summary>
    public class UnityLogConsumer : Log.ILogConsumer
    {
        public void Write(Log.Severity severity, string message, string stackTrace)
        {
            string text = stackTrace == null ? message : message + "\n" + stackTrace;
            if (severity >= Log.Severity.error)
                Debug.LogError(text);
            else if (severity == Log.Severity.warning)
                Debug.LogWarning(text);
            else
                Debug.Log(text);
        }
    }

    /// <summary>
    /// Sends each log line as a syslog message (facility user) over UDP to the given host and port.
    /// </summary>
    public class SyslogConsumer : Log.ILogConsumer
    {
        private readonly UdpClient _client = new UdpClient();
        private readonly string _host;
        private readonly int _port;

        public SyslogConsumer(string host, int port)
        {
            _host = host;
            _port = port;
        }

        public void Write(Log.Severity severity, string message, string stackTrace)
        {
            // Syslog levels: 3 error, 4 warning, 6 info, 7 debug; facility user is 1.
            int level = severity >= Log.Severity.error ? 3 : severity == Log.Severity.warning ? 4 : severity == Log.Severity.info ? 6 : 7;
            byte[] data = Encoding.UTF8.GetBytes(string.Format("<{0}>{1}", 8 + level, message));
            _client.Send(data, data.Length, _host, _port);
        }
    }
}
