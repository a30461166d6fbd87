// Stand-in for the AsterNET library (not served by NuGet): a small client of the Asterisk Manager
// Interface, written for Phone Desk with only the members it calls. It speaks real AMI over TCP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AsterNET.Manager.Action;
using AsterNET.Manager.Event;
using AsterNET.Manager.Response;

namespace AsterNET.Manager
{
    public class AuthenticationFailedException : Exception
    {
        public AuthenticationFailedException(string message) : base(message) { }
    }

    /// <summary>
    /// One logged-in AMI connection: actions wait for the response with their ActionID, and events
    /// are read on a thread of their own and raised as .NET events on that thread.
    /// </summary>
    public class ManagerConnection
    {
        private readonly string hostname;
        private readonly int port;
        private readonly string username;
        private readonly string password;
        private readonly Dictionary<string, ManagerResponse> pending = new Dictionary<string, ManagerResponse>();
        private TcpClient client;
        private StreamWriter writer;
        private volatile bool connected;
        private int lastActionId;
        private const int TimeoutMilliseconds = 10000;

        public event EventHandler<NewStateEvent> NewState;
        public event EventHandler<BridgeEvent> Bridge;
        public event EventHandler<HangupEvent> Hangup;

        public ManagerConnection(string hostname, int port, string username, string password)
        {
            this.hostname = hostname;
            this.port = port;
            this.username = username;
            this.password = password;
        }

        public bool IsConnected()
        {
            return this.connected;
        }

        public void Login()
        {
            this.Close();
            this.client = new TcpClient();
            if (!this.client.ConnectAsync(this.hostname, this.port).Wait(TimeoutMilliseconds))
            {
                throw new TimeoutException(string.Format("No answer from {0}:{1}", this.hostname, this.port));
            }
            NetworkStream stream = this.client.GetStream();
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            // The greeting line is read and discarded without any check here. AsterNET waits for
            // it and keeps it as the protocol identifier.
            reader.ReadLine();
            this.writer = new StreamWriter(stream, Encoding.ASCII);
            this.writer.NewLine = "\r\n";
            this.connected = true;
            new Thread(() => this.ReadMessages(reader)) { IsBackground = true, Name = "AMI reader" }.Start();

            ManagerResponse response = this.SendAction(new LoginAction { Username = this.username, Secret = this.password });
            if (!response.IsSuccess())
            {
                this.Close();
                throw new AuthenticationFailedException(response.Message ?? "Login refused");
            }
        }

        public void Logoff()
        {
            if (this.connected)
            {
                this.SendAction(new LogoffAction());
            }
            this.Close();
        }

        public ManagerResponse SendAction(ManagerAction action)
        {
            if (!this.connected)
            {
                throw new InvalidOperationException("Not connected to the manager interface");
            }
            string actionId = Interlocked.Increment(ref this.lastActionId).ToString();
            ManagerResponse response = action.CreateResponse();
            lock (this.pending)
            {
                this.pending[actionId] = response;
            }
            lock (this.writer)
            {
                this.writer.Write(action.ToMessage(actionId));
                this.writer.Flush();
            }
            // In this stub every action waits a fixed 10 seconds. AsterNET takes the wait from a
            // settable default response timeout.
            bool answered = response.Done.Wait(TimeoutMilliseconds);
            lock (this.pending)
            {
                this.pending.Remove(actionId);
            }
            if (!answered)
            {
                throw new TimeoutException(action.Action + " got no response");
            }
            return response;
        }

        private void ReadMessages(StreamReader reader)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                    {
                        fields[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                    else if (line.Length == 0 && fields.Count > 0)
                    {
                        this.Dispatch(fields);
                        fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            this.connected = false;
            lock (this.pending)
            {
                foreach (ManagerResponse waiting in this.pending.Values)
                {
                    waiting.Attributes["Response"] = "Error";
                    waiting.Attributes["Message"] = "Connection closed";
                    waiting.Done.Set();
                }
            }
        }

        private void Dispatch(Dictionary<string, string> fields)
        {
            string value;
            if (fields.TryGetValue("Response", out value))
            {
                ManagerResponse response = null;
                lock (this.pending)
                {
                    if (fields.TryGetValue("ActionID", out value))
                    {
                        this.pending.TryGetValue(value, out response);
                    }
                }
                if (response != null)
                {
                    response.Attributes = fields;
                    response.Done.Set();
                }
            }
            else if (fields.TryGetValue("Event", out value))
            {
                // Only NewState, Bridge and Hangup are raised here, and every other event is
                // dropped. AsterNET builds and raises a much larger set of event types.
                switch (value.ToLowerInvariant())
                {
                    case "newstate":
                        this.Raise(this.NewState, new NewStateEvent(fields));
                        break;
                    case "bridge":
                        this.Raise(this.Bridge, new BridgeEvent(fields));
                        break;
                    case "hangup":
                        this.Raise(this.Hangup, new HangupEvent(fields));
                        break;
                }
            }
        }

        private void Raise<T>(EventHandler<T> handler, T managerEvent)
        {
            if (handler != null)
            {
                handler(this, managerEvent);
            }
        }

        private void Close()
        {
            this.connected = false;
            if (this.client != null)
            {
                this.client.Close();
                this.client = null;
            }
        }
    }
}
