// Stand-in for VMware's vSphere SDK proxy (Vim25Api) and the ESX host behind it:
// the data objects of the SDK, with only the fields VMWareClient uses.
using System;

namespace Vim25Api
{
    public class ManagedObjectReference
    {
        public string type;
        public string Value;
    }

    public class AboutInfo
    {
        public string name;
        public string version;
        public string build;
    }

    public class ServiceContent
    {
        public AboutInfo about;
        public ManagedObjectReference rootFolder;
        public ManagedObjectReference propertyCollector;
        public ManagedObjectReference sessionManager;
    }

    public class UserSession
    {
    }

    // all and skip: the proxy sends them only with their ...Specified twins, which VMWareClient
    // never sets, so the host sees them unset (pathSet is read, objects are not skipped)
    public class PropertySpec
    {
        public string type;
        public bool all;
        public string[] pathSet;
    }

    public class SelectionSpec
    {
        public string name;
    }

    public class TraversalSpec : SelectionSpec
    {
        public string type;
        public string path;
        public bool skip;
        public SelectionSpec[] selectSet;
    }

    public class ObjectSpec
    {
        public ManagedObjectReference obj;
        public bool skip;
        public SelectionSpec[] selectSet;
    }

    public class PropertyFilterSpec
    {
        public PropertySpec[] propSet;
        public ObjectSpec[] objectSet;
    }

    public class DynamicProperty
    {
        public string name;
        public object val;
    }

    public class ObjectContent
    {
        public DynamicProperty[] propSet;
    }

    public class DatastoreSummary
    {
        public string name;
        public long capacity;
        public long freeSpace;
    }

    public class HostSystemInfo
    {
        public string vendor;
        public string model;
    }

    public enum VirtualMachinePowerState
    {
        poweredOff,
        poweredOn,
        suspended
    }

    public class ElementDescription
    {
        public string key;
        public string summary;
    }

    public class HostNumericSensorInfo
    {
        public string name;
        public ElementDescription healthState;
        public long currentReading;
        public int unitModifier;
        public string baseUnits;
        public string rateUnits;
        public string sensorType;
    }

    public class HostHardwareElementInfo
    {
        public string name;
        public ElementDescription status;
    }

    public class HostStorageElementInfo : HostHardwareElementInfo
    {
    }

    public class HostSystemHealthInfo
    {
        public HostNumericSensorInfo[] numericSensorInfo;
    }

    public class HostHardwareStatusInfo
    {
        public HostHardwareElementInfo[] memoryStatusInfo;
        public HostHardwareElementInfo[] cpuStatusInfo;
        public HostStorageElementInfo[] storageStatusInfo;
    }

    public class HealthSystemRuntime
    {
        public HostSystemHealthInfo systemHealthInfo;
        public HostHardwareStatusInfo hardwareStatusInfo;
    }
}
