using System.Collections.Generic;

namespace AsteriskClient
{
    /// <summary>
    /// A group of extensions to monitor, seen from the local extension, on one PBX server.
    /// </summary>
    public class ExtensionGroups
    {
        public string Name { get; set; }
        public int LocalExtension { get; set; }
        public GroupServer GroupsServer { get; set; }
        public List<extension> Extensions { get; set; }

        public ExtensionGroups()
        {
            Name = "";
            GroupsServer = new GroupServer();
            Extensions = new List<extension>();
        }
    }

    /// <summary>
    /// ServerIP is the host, or host:port, of the web API; AMI is reached on the same host.
    /// </summary>
    public class GroupServer
    {
        public string ServerIP { get; set; }
        public string Token { get; set; }
        public int AMIPort { get; set; }
        public string AMIUser { get; set; }
        public string AMISecret { get; set; }
        public string Context { get; set; }

        public GroupServer()
        {
            ServerIP = "";
            Token = "";
            AMIPort = 5038;
            AMIUser = "";
            AMISecret = "";
            Context = "default";
        }
    }
}
