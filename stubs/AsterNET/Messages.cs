// Stand-in for the AsterNET library (not served by NuGet): the AMI actions, responses and events
// that Phone Desk uses, each holding only the members it reads or sets.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;

namespace AsterNET.Manager.Action
{
    /// <summary>
    /// An action is sent as "Action: name" followed by one "Key: value" line for each property that
    /// is set; a dictionary property becomes one "Variable: key=value" line per entry.
    /// </summary>
    public abstract class ManagerAction
    {
        public string Action
        {
            get { return this.GetType().Name.Replace("Action", ""); }
        }

        internal virtual Response.ManagerResponse CreateResponse()
        {
            return new Response.ManagerResponse();
        }

        internal string ToMessage(string actionId)
        {
            StringBuilder message = new StringBuilder();
            message.AppendFormat("Action: {0}\r\nActionID: {1}\r\n", this.Action, actionId);
            foreach (PropertyInfo property in this.GetType().GetProperties())
            {
                object value = property.GetValue(this);
                IDictionary<string, string> variables = value as IDictionary<string, string>;
                if (variables != null)
                {
                    foreach (KeyValuePair<string, string> variable in variables)
                    {
                        message.AppendFormat("Variable: {0}={1}\r\n", variable.Key, variable.Value);
                    }
                }
                else if (value != null && property.Name != "Action")
                {
                    message.AppendFormat("{0}: {1}\r\n", property.Name, value);
                }
            }
            return message.Append("\r\n").ToString();
        }
    }

    internal class LoginAction : ManagerAction
    {
        public string Username { get; set; }
        public string Secret { get; set; }
    }

    internal class LogoffAction : ManagerAction
    {
    }

    public class OriginateAction : ManagerAction
    {
        public string Channel { get; set; }
        public string Context { get; set; }
        public string Exten { get; set; }
        public string Priority { get; set; }
        /// <summary>
        /// Async is a string in this stub, whereas AsterNET's OriginateAction takes a bool.
        /// </summary>
        public string Async { get; set; }
        public Dictionary<string, string> Variable { get; set; }
    }

    public class RedirectAction : ManagerAction
    {
        public string Channel { get; set; }
        public string Context { get; set; }
        public string Exten { get; set; }
        public string Priority { get; set; }
    }

    public class HangupAction : ManagerAction
    {
        public string Channel { get; set; }
    }

    public class MailboxCountAction : ManagerAction
    {
        public string Mailbox { get; set; }

        internal override Response.ManagerResponse CreateResponse()
        {
            return new Response.MailboxCountResponse();
        }
    }
}

namespace AsterNET.Manager.Response
{
    public class ManagerResponse
    {
        internal readonly ManualResetEventSlim Done = new ManualResetEventSlim();

        public ManagerResponse()
        {
            this.Attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public Dictionary<string, string> Attributes { get; internal set; }

        public string Response
        {
            get { return this.GetAttribute("Response"); }
        }

        public string Message
        {
            get { return this.GetAttribute("Message"); }
        }

        public bool IsSuccess()
        {
            return this.Response == "Success";
        }

        public string GetAttribute(string key)
        {
            string value;
            return this.Attributes.TryGetValue(key, out value) ? value : null;
        }
    }

    public class MailboxCountResponse : ManagerResponse
    {
        public int NewMessages
        {
            get { return int.Parse(this.GetAttribute("NewMessages") ?? "0"); }
        }

        public int OldMessages
        {
            get { return int.Parse(this.GetAttribute("OldMessages") ?? "0"); }
        }
    }
}

namespace AsterNET.Manager.Event
{
    public abstract class ManagerEvent : EventArgs
    {
        protected ManagerEvent(Dictionary<string, string> attributes)
        {
            this.Attributes = attributes;
        }

        public Dictionary<string, string> Attributes { get; private set; }

        public string Channel
        {
            get { return this.Get("Channel"); }
        }

        protected string Get(string key)
        {
            string value;
            // In this stub a field missing from the event reads as an empty string. In AsterNET
            // such a property is left null.
            return this.Attributes.TryGetValue(key, out value) ? value : "";
        }
    }

    public class NewStateEvent : ManagerEvent
    {
        public NewStateEvent(Dictionary<string, string> attributes) : base(attributes) { }

        public string ChannelState { get { return this.Get("ChannelState"); } }
        public string ChannelStateDesc { get { return this.Get("ChannelStateDesc"); } }
        public string CallerIdNum { get { return this.Get("CallerIDNum"); } }
        public string CallerIdName { get { return this.Get("CallerIDName"); } }
    }

    public class BridgeEvent : ManagerEvent
    {
        public BridgeEvent(Dictionary<string, string> attributes) : base(attributes) { }

        public string Channel1 { get { return this.Get("Channel1"); } }
        public string Channel2 { get { return this.Get("Channel2"); } }
        public string CallerId1 { get { return this.Get("CallerID1"); } }
        public string CallerId2 { get { return this.Get("CallerID2"); } }
    }

    public class HangupEvent : ManagerEvent
    {
        public HangupEvent(Dictionary<string, string> attributes) : base(attributes) { }
    }
}
