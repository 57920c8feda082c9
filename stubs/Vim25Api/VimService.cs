// Stand-in for VMware's vSphere SDK proxy (Vim25Api) and the ESX host behind it: VimService answers
// from the inventory JSON file named by VIM_INVENTORY, for the host named in its Url.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Services.Protocols;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace Vim25Api
{
    public class VimService : IDisposable
    {
        // types of the property values, by object type and path; other values are strings
        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>
        {
            {"HostSystem.hardware.biosInfo.releaseDate", typeof(DateTime)},
            {"HostSystem.hardware.systemInfo", typeof(HostSystemInfo)},
            {"HostSystem.summary.hardware.cpuMhz", typeof(int)},
            {"HostSystem.summary.hardware.memorySize", typeof(long)},
            {"HostSystem.summary.hardware.numCpuCores", typeof(short)},
            {"HostSystem.summary.hardware.numCpuPkgs", typeof(short)},
            {"HostSystem.summary.hardware.numCpuThreads", typeof(short)},
            {"HostSystem.summary.hardware.numNics", typeof(int)},
            {"HostSystem.summary.quickStats.overallCpuUsage", typeof(int)},
            {"HostSystem.summary.quickStats.overallMemoryUsage", typeof(int)},
            {"HostSystem.summary.quickStats.uptime", typeof(int)},
            {"HostSystem.summary.runtime.bootTime", typeof(DateTime)},
            {"HostSystem.summary.runtime.healthSystemRuntime", typeof(HealthSystemRuntime)},
            {"Datastore.summary", typeof(DatastoreSummary)},
            {"VirtualMachine.runtime.powerState", typeof(VirtualMachinePowerState)},
        };

        private string _user;
        private int _filters;

        public string Url { get; set; }
        public CookieContainer CookieContainer { get; set; }
        public int Timeout { get; set; }

        public ServiceContent RetrieveServiceContent(ManagedObjectReference _this)
        {
            return new ServiceContent
            {
                about = Host()["about"].ToObject<AboutInfo>(),
                rootFolder = Ref("Folder", "ha-folder-root"),
                propertyCollector = Ref("PropertyCollector", "ha-property-collector"),
                sessionManager = Ref("SessionManager", "ha-sessionmgr")
            };
        }

        public UserSession Login(ManagedObjectReference _this, string userName, string password, string locale)
        {
            if ((string)Host()["users"][userName] != password || password == null)
                throw Fault("Cannot complete login due to an incorrect user name or password.", "InvalidLoginFault");
            _user = userName;
            return new UserSession();
        }

        public void Logout(ManagedObjectReference _this)
        {
            Session();
            _user = null;
        }

        public ObjectContent[] RetrieveProperties(ManagedObjectReference _this, PropertyFilterSpec[] specSet)
        {
            JObject host = Session();
            List<ObjectContent> found = new List<ObjectContent>();
            foreach (PropertyFilterSpec spec in specSet)
                foreach (ObjectSpec objectSpec in spec.objectSet)
                {
                    List<ManagedObjectReference> objects = new List<ManagedObjectReference>();
                    Walk(host, objectSpec.obj, objectSpec.selectSet, Named(objectSpec.selectSet, new Dictionary<string, TraversalSpec>()), objects);
                    foreach (ManagedObjectReference obj in objects)
                        foreach (PropertySpec propertySpec in spec.propSet.Where(p => p.type == obj.type))
                            found.Add(new ObjectContent
                            {
                                propSet = propertySpec.pathSet.Select(p => new DynamicProperty {name = p, val = Property(host, obj, p)})
                                    .Where(p => p.val != null).ToArray()
                            });
                }
            // an empty answer reaches the proxy's caller as null
            return found.Count == 0 ? null : found.ToArray();
        }

        public ManagedObjectReference CreateFilter(ManagedObjectReference _this, PropertyFilterSpec spec, bool partialUpdates)
        {
            Session();
            return Ref("PropertyFilter", "filter-" + ++_filters);
        }

        public void Dispose()
        {
        }

        private JObject Host()
        {
            string path = Environment.GetEnvironmentVariable("VIM_INVENTORY");
            if (string.IsNullOrEmpty(path))
                throw new InvalidOperationException("VIM_INVENTORY names no inventory file");
            JObject host = JObject.Parse(File.ReadAllText(path)).GetValue(new Uri(Url).Host, StringComparison.OrdinalIgnoreCase) as JObject;
            if (host == null)
                throw new WebException("Unable to connect to the remote server", WebExceptionStatus.ConnectFailure);
            return host;
        }

        private JObject Session()
        {
            JObject host = Host();
            if (_user == null)
                throw Fault("The session is not authenticated.", "NotAuthenticatedFault");
            return host;
        }

        private static SoapException Fault(string message, string fault)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode detail = doc.CreateNode(XmlNodeType.Element, SoapException.DetailElementName.Name, SoapException.DetailElementName.Namespace);
            detail.AppendChild(doc.CreateElement(fault, "urn:vim25"));
            return new SoapException(message, SoapException.ServerFaultCode, "", detail);
        }

        // the objects a filter reaches from obj; skip flags are never sent, so each one visited counts
        private static void Walk(JObject host, ManagedObjectReference obj, SelectionSpec[] selectSet, Dictionary<string, TraversalSpec> named, List<ManagedObjectReference> objects)
        {
            objects.Add(obj);
            foreach (SelectionSpec selection in selectSet ?? new SelectionSpec[0])
            {
                TraversalSpec traversal = selection as TraversalSpec ?? named[selection.name];
                if (traversal.type == obj.type)
                    foreach (ManagedObjectReference child in Refs(Property(host, obj, traversal.path)))
                        Walk(host, child, traversal.selectSet, named, objects);
            }
        }

        private static Dictionary<string, TraversalSpec> Named(SelectionSpec[] selectSet, Dictionary<string, TraversalSpec> named)
        {
            foreach (TraversalSpec traversal in (selectSet ?? new SelectionSpec[0]).OfType<TraversalSpec>())
                if (!named.ContainsKey(traversal.name))
                {
                    named[traversal.name] = traversal;
                    Named(traversal.selectSet, named);
                }
            return named;
        }

        // a standalone host's inventory: root folder, datacenter, host and vm folders, compute resource
        private static object Property(JObject host, ManagedObjectReference obj, string path)
        {
            switch (obj.type + "." + path)
            {
                case "Folder.childEntity":
                    if (obj.Value == "ha-folder-root")
                        return new[] {Ref("Datacenter", "ha-datacenter")};
                    if (obj.Value == "ha-folder-host")
                        return new[] {Ref("ComputeResource", "ha-compute-res")};
                    return Refs(host, "vms", "VirtualMachine");
                case "Datacenter.hostFolder":
                    return Ref("Folder", "ha-folder-host");
                case "Datacenter.vmFolder":
                    return Ref("Folder", "ha-folder-vm");
                case "ComputeResource.host":
                    return new[] {Ref("HostSystem", "ha-host")};
                case "HostSystem.datastore":
                    return Refs(host, "datastores", "Datastore");
                case "HostSystem.vm":
                    return Refs(host, "vms", "VirtualMachine");
            }
            JToken data = obj.type == "HostSystem" ? host["host"]
                : obj.type == "Datastore" ? host["datastores"][int.Parse(obj.Value)]
                : obj.type == "VirtualMachine" ? host["vms"][int.Parse(obj.Value)] : null;
            JToken value = data == null ? null : data.SelectToken(path);
            Type type;
            if (value == null || !Types.TryGetValue(obj.type + "." + path, out type) && value.Type == JTokenType.Object)
                return null;
            return value.ToObject(type ?? typeof(string));
        }

        private static ManagedObjectReference Ref(string type, string value)
        {
            return new ManagedObjectReference {type = type, Value = value};
        }

        private static ManagedObjectReference[] Refs(JObject host, string list, string type)
        {
            return host[list].Select((item, i) => Ref(type, i.ToString())).ToArray();
        }

        private static ManagedObjectReference[] Refs(object value)
        {
            return value as ManagedObjectReference[] ?? (value is ManagedObjectReference ? new[] {(ManagedObjectReference)value} : new ManagedObjectReference[0]);
        }
    }
}
