// Stand-in for the L2 messaging client. It talks to the stub server's messaging port over TCP,
// one UTF-8 line per frame. Client: "LOGON <user> <kek>", "SEND <group> <server> <message>".
// Server: "OK" or "REFUSED <reason>" to LOGON, "MSG <group> <subject> <messageId> <server> <message>",
// "ERR <code>".
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using L2.GeneralFunctionLibrary.Logger;

namespace L2.Messaging
{
    public enum InterestGroupName { Management }

    public delegate void MessageHandler(string theMessage, string theGroup, int messageId, string theServer);

    /// <summary>Stand-in for the transport of the older messaging library; only its type is named.</summary>
    public class L2Connection
    {
        public enum TransportCode { }
    }

    public class SecomConnection
    {
        /// <summary>Raised when a link drops without an ERR frame.</summary>
        public const int LinkDropped = 30043;

        public static readonly SecomConnection Instance = new SecomConnection();

        public event Action ConnectionAttemptSucceeded;
        public event Action ConnectionAttemptFailed;
        public event Action ReconnectionAttemptSucceeded;
        public event Action<int> ErrorMessage;

        private readonly object _sync = new object();
        private readonly Dictionary<string, List<MessageHandler>> _interests = new Dictionary<string, List<MessageHandler>>();
        private Link _link;
        private string _user, _kek, _url;
        private int _port, _timeoutSeconds;

        private class Link
        {
            public TcpClient Client;
            public StreamWriter Writer;
            public StreamReader Reader;
            public bool Closed;
        }

        public void Connect(string user, string kek, string url, int port, int timeoutSeconds)
        {
            _user = user;
            _kek = kek;
            _url = url;
            _port = port;
            _timeoutSeconds = timeoutSeconds;
            StartConnect(false);
        }

        public void ReConnect()
        {
            StartConnect(true);
        }

        private void StartConnect(bool reconnect)
        {
            new Thread(() => ConnectLink(reconnect)) { IsBackground = true, Name = "SecomConnect" }.Start();
        }

        private void ConnectLink(bool reconnect)
        {
            var link = new Link { Client = new TcpClient() };
            try
            {
                Logger.LogInfo(string.Format("Secom: connecting to {0}:{1} as {2}", _url, _port, _user));
                if (!link.Client.ConnectAsync(_url, _port).Wait(TimeSpan.FromSeconds(_timeoutSeconds)))
                    throw new TimeoutException("No connection within " + _timeoutSeconds + " s");
                var stream = link.Client.GetStream();
                stream.ReadTimeout = _timeoutSeconds * 1000;
                link.Reader = new StreamReader(stream, new UTF8Encoding(false));
                link.Writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                link.Writer.WriteLine("LOGON " + _user + " " + _kek);
                var answer = link.Reader.ReadLine();
                if (answer != "OK")
                    throw new IOException("Logon answered " + (answer ?? "nothing"));
                stream.ReadTimeout = Timeout.Infinite;
            }
            catch (Exception e)
            {
                Logger.LogError("Secom: connection attempt failed", e);
                link.Client.Close();
                Raise(ConnectionAttemptFailed);
                return;
            }
            lock (_sync)
            {
                Drop(_link);
                _link = link;
            }
            new Thread(() => ReadLink(link)) { IsBackground = true, Name = "SecomReader" }.Start();
            Raise(reconnect ? ReconnectionAttemptSucceeded : ConnectionAttemptSucceeded);
        }

        private void ReadLink(Link link)
        {
            try
            {
                string line;
                while ((line = link.Reader.ReadLine()) != null)
                {
                    if (line.StartsWith("MSG "))
                        Deliver(line.Split(new[] { ' ' }, 6));
                    else if (line.StartsWith("ERR "))
                    {
                        Drop(link);
                        int code;
                        if (int.TryParse(line.Substring(4), out code))
                            Raise(ErrorMessage, code);
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                if (!link.Closed)
                    Logger.LogError("Secom: link read failed", e);
            }
            if (!link.Closed)
            {
                Drop(link);
                Raise(ErrorMessage, LinkDropped);
            }
        }

        private void Deliver(string[] frame)
        {
            int messageId;
            if (frame.Length < 6 || !int.TryParse(frame[3], out messageId))
                return;
            List<MessageHandler> handlers;
            lock (_sync)
            {
                if (!_interests.TryGetValue(frame[1] + "/" + frame[2], out handlers))
                    return;
                handlers = new List<MessageHandler>(handlers);
            }
            foreach (var handler in handlers)
            {
                try
                {
                    handler(frame[5], frame[1], messageId, frame[4]);
                }
                catch (Exception e)
                {
                    Logger.LogError("Secom: message handler failed", e);
                }
            }
        }

        public void AddInterest(InterestGroupName group, string subject, MessageHandler handler)
        {
            lock (_sync)
            {
                List<MessageHandler> handlers;
                if (!_interests.TryGetValue(group + "/" + subject, out handlers))
                    _interests[group + "/" + subject] = handlers = new List<MessageHandler>();
                handlers.Add(handler);
            }
        }

        public void RemoveInterest(InterestGroupName group, MessageHandler handler)
        {
            lock (_sync)
            {
                foreach (var interest in _interests)
                    if (interest.Key.StartsWith(group + "/"))
                        interest.Value.Remove(handler);
            }
        }

        public void SendMessage(string message, InterestGroupName group, string server)
        {
            lock (_sync)
            {
                if (_link == null)
                {
                    Logger.LogError("Secom: no link to send on");
                    return;
                }
                try
                {
                    _link.Writer.WriteLine("SEND " + group + " " + server + " " + message);
                }
                catch (Exception e)
                {
                    Logger.LogError("Secom: send failed", e);
                }
            }
        }

        /// <summary>Closes the link without raising anything.</summary>
        public void Disconnect()
        {
            lock (_sync)
            {
                Drop(_link);
            }
        }

        private void Drop(Link link)
        {
            if (link == null)
                return;
            lock (_sync)
            {
                link.Closed = true;
                link.Client.Close();
                if (_link == link)
                    _link = null;
            }
        }

        /// <summary>Calls each subscriber on its own, so one that throws does not stop the others.</summary>
        private static void Raise(Delegate handlers, params object[] args)
        {
            if (handlers == null)
                return;
            foreach (var handler in handlers.GetInvocationList())
            {
                try
                {
                    handler.DynamicInvoke(args);
                }
                catch (Exception e)
                {
                    Logger.LogError("Secom: event handler failed", e);
                }
            }
        }
    }
}
