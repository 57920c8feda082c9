/*
 * Wraps a vSphere web-service connection to one server and caches host, datastore, health and
 * virtual machine data read through the property collector. Callers construct it with a server
 * name, call Connect to fetch the service content and product details, and then call Login. Each
 * query method first runs QueryCheck, which requires an authenticated session and may log in again
 * when the session has gone stale. Queries build a PropertyFilterSpec that walks from the root
 * folder through a recursive traversal spec and send it through RetrieveProperties. The returned
 * ObjectContent goes to Populate methods that copy matching property paths into nullable fields,
 * and the public properties only read those fields, so values change only when a query runs.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Vim25Api;

namespace VMWareClient
{
    /// <summary>
    /// Holds one client, one session and one cached snapshot of host data. The Populate methods
    /// write the cached fields and the properties below read them, with no locking between the two.
    /// </summary>
    public class VMWareHost
    {
        // note that we are caching data this way until it is queried the next time. If you read, for example, cpu usage immediately 
        // after a query, you will always get the same value.

        private const string _powerUnknown = "Unknown";

        /// <summary>
        /// Property paths requested by QueryVariableHostInformation.
        /// PopulateVariableHostInformation matches only the quickStats, bootTime and powerState
        /// entries of the answer, and PopulateDatastoreInformation reads the datastore entry. The
        /// summary and healthSystemRuntime entries come back but no case in the variable path
        /// handles them.
        /// </summary>
        private static readonly string[] VariableHostProperties = new[]
        {
            "summary",
            "summary.quickStats.overallCpuUsage",
            "summary.quickStats.overallMemoryUsage",
            "summary.quickStats.uptime",
            "summary.runtime.bootTime",
            "summary.runtime.powerState",
            "summary.runtime.healthSystemRuntime",
            "datastore",

        };

        /// <summary>
        /// Starts 30 days in the past, so SecondsSinceLastStaticHostQuery reports about 2,592,000
        /// seconds before the first static query. Any age threshold a caller applies therefore
        /// treats the data as due from the start.
        /// </summary>
        private DateTime lastStaticHostQueryTime = DateTime.Now - new TimeSpan(30, 0, 0, 0);

        // cached data - static
        private int? _cpuMhz;
        /// <summary>
        /// Static fields are filled by PopulateStaticHostInformation and stay null until the server
        /// returns the matching path.
        /// </summary>
        private string _cpuModel;
        private int? _memoryInstalledMB;
        private short? _cpuCoreCount;
        private short? _cpuPackageCount;
        private short? _cpuThreadCount;
        private int? _nicCount;
        private string _biosVersion;
        private DateTime? _biosRreleaseDate;
        private DateTime? _bootTimeUTC;
        private string _systemModel;
        private string _systemVendor;
        private string _name;

        /// <summary>
        /// Health lists filled by GetHardwareStatus and GetSystemStatus during a static query. Each
        /// stays null until the server reports its matching array, and it keeps its previous
        /// contents when a later answer lacks that array.
        /// </summary>
        public List<object> _listCPUStatusInfo;
        public List<object> _listMemoryStatusInfo;
        public List<object> _listStorageStatusInfo;
        public List<object> _listNumericSensorStatus;

        /// <summary>
        /// Same 30-day offset as the static timestamp, read by SecondsSinceLastVariableHostQuery.
        /// </summary>
        private DateTime lastVariableHostQueryTime = DateTime.Now - new TimeSpan(30, 0, 0, 0);

        // cached data - variable
        private int? _cpuUsage;
        private int? _memoryUsageMB;
        private int? _upTime;
        /// <summary>
        /// Derived in PopulateVariableHostInformation from current usage and static capacity. The
        /// old value is left in place when any input is null.
        /// </summary>
        private int? _cpuUsagePercentage;
        private int? _memoryUsagePercentage;
        /// <summary>
        /// Empty until the first variable query. Afterwards it holds the server's power state text
        /// or the unknown marker.
        /// </summary>
        private string _powerState = "";

        /// <summary>
        /// Cleared and refilled on each variable query, so readers see only the datastores from the
        /// most recent one.
        /// </summary>
        public List<VMwareDatastore> _listDatastores = new List<VMwareDatastore>();

        /// <summary>
        /// builds a query for the summary of a single datastore
        /// </summary>
        /// <param name="dsMor"></param>
        /// <returns></returns>
        private PropertyFilterSpec GetDatastoreQuery(ManagedObjectReference dsMor)
        {
            // Requests only the summary path of the Datastore type. The first property of each
            // returned object is later read as a DatastoreSummary.
            PropertySpec propertySpec = new PropertySpec {all = true, pathSet = new[] {"summary"}, type = "Datastore"};
            PropertySpec[] propertySpecs = new PropertySpec[] {propertySpec};

            ObjectSpec objectSpec = new ObjectSpec
                {
                    obj = dsMor,
                    skip = true
                };
            ObjectSpec[] objectSpecs = new ObjectSpec[] {objectSpec};
            PropertyFilterSpec propertyFilterSpec = new PropertyFilterSpec {propSet = propertySpecs, objectSet = objectSpecs};
            return propertyFilterSpec;
        }

        /// <summary>
        /// given a query for a datastore, return a list of VMwareDatastore objects
        /// </summary>
        /// <param name="dynamicProperty"></param>
        /// <param name="hostName"></param>
        /// <param name="log"></param>
        /// <returns></returns>
        private List<VMwareDatastore> GetDatastoreInformation(DynamicProperty dynamicProperty, string hostName, ref string log)
        {
            // The host's datastore property holds an array of datastore references. Each reference
            // gets its own RetrieveProperties round trip in the loop below.
            ManagedObjectReference[] mors = dynamicProperty.val as ManagedObjectReference[];
            VMwareDatastore[] arrays = new VMwareDatastore[mors.Length];
            List<VMwareDatastore> list = new List<VMwareDatastore>();

            // loop through each datastore and query information for each one
            foreach (ManagedObjectReference item in mors)
            {
                // A fresh reference carrying only type and Value is placed in the query.
                ManagedObjectReference mor = new ManagedObjectReference();
                mor.type = item.type;
                mor.Value = item.Value;

                PropertyFilterSpec pfSpec = GetDatastoreQuery(mor);

                ObjectContent[] retrievedObjects = null;

                try
                {
                    retrievedObjects = RetrieveProperties(new PropertyFilterSpec[] {pfSpec});
                    if (null == retrievedObjects)
                        log += "\r\nGetDatastoreInformation got null properties";
                    else
                    {
                        log += string.Format("\r\nGetDatastoreInformation got {0} stores", retrievedObjects.Length);

                        // Each returned object adds one entry, so an answer of two objects adds
                        // two VMwareDatastore entries for this reference.
                        for (int i = 0; i < retrievedObjects.Length; i++)
                        {
                            // Reads the first property of the object as the summary. The entry is
                            // tagged with the hostName passed in, which is the _name set by the
                            // static query.
                            DatastoreSummary summary = retrievedObjects[i].propSet[0].val as DatastoreSummary;
                            list.Add(new VMwareDatastore
                                {
                                    m_capacity = summary.capacity,
                                    m_name = summary.name,
                                    m_freeSpace = summary.freeSpace,
                                    m_host = hostName
                                });
                        }
                    }
                }
                catch (Exception e)
                {
                    // Every failure is logged and the loop moves on to the next reference, so one
                    // failing store drops only its own entries. A timeout, recognized by its
                    // message text, is raised as TimeoutException instead, which ends the whole
                    // datastore refresh.
                    log += string.Format("\r\nGetDatastoreInformation exception: {0} {1}", e.Message, e.StackTrace);
                    if (e.Message == "The operation has timed out")
                        throw new TimeoutException();
                }
            }

            return list;
        }


        /// <summary>
        /// Builds the host query. It starts at the service root folder without collecting that
        /// folder's own properties, follows the traversal from GetHostSystemTraversalSpec to each
        /// reachable HostSystem, and collects the given paths from each one. If building throws,
        /// null is returned instead.
        /// </summary>
        private PropertyFilterSpec GetHostQuery(string[] propertyArray)
        {
            try
            {
                TraversalSpec computeResourceToHostSystemTraversalSpec = GetHostSystemTraversalSpec();
                PropertySpec propertySpec = new PropertySpec {all = true, pathSet = propertyArray, type = "HostSystem"};
                PropertySpec[] propertySpecs = new PropertySpec[] {propertySpec};

                ObjectSpec objectSpec = new ObjectSpec
                    {
                        obj = _sic.rootFolder,
                        skip = true,
                        selectSet = new SelectionSpec[] {computeResourceToHostSystemTraversalSpec}
                    };
                ObjectSpec[] objectSpecs = new ObjectSpec[] {objectSpec};
                PropertyFilterSpec propertyFilterSpec = new PropertyFilterSpec {propSet = propertySpecs, objectSet = objectSpecs};
                return propertyFilterSpec;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Builds a recursive traversal rooted at the spec named VisitFolders, which follows a
        /// Folder's childEntity. From each child the collector may recurse into folders again, step
        /// from a Datacenter into its hostFolder, or step from a ComputeResource to its host list.
        /// The plain SelectionSpec named VisitFolders refers back to the returned spec by name,
        /// which lets the walk descend through nested folders to any depth.
        /// </summary>
        private static TraversalSpec GetHostSystemTraversalSpec()
        {
            TraversalSpec computeResourceToHostSystemTraversalSpec = new TraversalSpec
                {
                    name = "computeResourceToHostSystem",
                    type = "ComputeResource",
                    path = "host",
                    skip = false
                };

            SelectionSpec visitFolders = new SelectionSpec {name = "VisitFolders"};
            SelectionSpec[] visitFoldersSelection = new SelectionSpec[] {visitFolders};
            // A ComputeResource also offers the VisitFolders step. Because skip is false, the
            // objects reached through host are checked against the property spec and collected.
            computeResourceToHostSystemTraversalSpec.selectSet = visitFoldersSelection;

            TraversalSpec dataCenterToHostFolderTraversalSpec = new TraversalSpec
                {
                    name = "DataCenterToHostFolder",
                    type = "Datacenter",
                    path = "hostFolder",
                    skip = false,
                    selectSet = visitFoldersSelection
                };

            TraversalSpec visitFolderTraversalSpec = new TraversalSpec
                {
                    name = "VisitFolders",
                    type = "Folder",
                    path = "childEntity",
                    skip = false
                };
            // Reassigns the local array so the folder spec lists itself by name plus both typed
            // steps. The two typed specs keep the earlier one-element array, which holds only the
            // VisitFolders name.
            visitFoldersSelection = new SelectionSpec[] {visitFolders, dataCenterToHostFolderTraversalSpec, computeResourceToHostSystemTraversalSpec};
            visitFolderTraversalSpec.selectSet = visitFoldersSelection;
            return visitFolderTraversalSpec;
        }

        /// <summary>
        /// Refreshes usage, power and datastore data for the first host returned. The static query
        /// runs first while CpuMhz is null, because the percentages divide by core count, clock
        /// speed and installed memory.
        /// </summary>
        public void QueryVariableHostInformation(ref string log)
        {
            if (!_cpuMhz.HasValue)
            {
                // we need static information first
                QueryStaticHostInformation(ref log);
            }
            
            // Throws unless the session is authenticated. A stale session is logged in again only
            // when AutomaticallyRefreshStaleConnection is set.
            QueryCheck(ref log);

            PropertyFilterSpec propertyFilterSpec = GetHostQuery(VariableHostProperties);
            ObjectContent[] hostSystemContent = null;
            try
            {
                hostSystemContent = RetrieveProperties(new PropertyFilterSpec[] {propertyFilterSpec});
                // A null answer becomes InvalidOperationException. That type is not a
                // WebException, so it passes the catch below without being logged.
                if (null == hostSystemContent)
                    throw new InvalidOperationException("QueryVariableHostInformation got null properties");
            }
            catch (WebException e)
            {
                log += string.Format("\r\nQueryVariableHostInformation exception: {0} - {1}", e.Message, e.StackTrace);
                // Timeouts are matched on their message text and rethrown as TimeoutException. Any
                // other WebException is logged and rethrown unchanged.
                if (e.Message == "The operation has timed out")
                    throw new TimeoutException();
                throw;
            }

            // Only the first returned HostSystem is read. The timestamp moves only after
            // population finishes without throwing.
            PopulateVariableHostInformation(hostSystemContent[0], ref log);
            lastVariableHostQueryTime = DateTime.Now;
        }

        /// <summary>
        /// Elapsed seconds since the last successful variable query, roughly 2,592,000 before the
        /// first one.
        /// </summary>
        public double SecondsSinceLastVariableHostQuery()
        {
            return (DateTime.Now - lastVariableHostQueryTime).TotalSeconds;
        }

        public double SecondsSinceLastStaticHostQuery()
        {
            return (DateTime.Now - lastStaticHostQueryTime).TotalSeconds;
        }

        /// <summary>
        /// Refreshes hardware, BIOS, name and health data. It sets _name, which later datastore
        /// entries carry as their host.
        /// </summary>
        public void QueryStaticHostInformation(ref string log)
        {
            QueryCheck(ref log);

            PropertyFilterSpec propertyFilterSpec = GetHostQuery(StaticHostProperties);
            ObjectContent[] hostSystemContent = null;
            try
            {
                // Same null and timeout handling as the variable query.
                hostSystemContent = RetrieveProperties(new[] {propertyFilterSpec});
                if (null == hostSystemContent)
                    throw new InvalidOperationException("QueryStaticHostInformation got null properties");
            }
            catch (WebException e)
            {
                log += string.Format("\r\nQueryStaticHostInformation exception: {0} {1}", e.Message, e.StackTrace);
                if (e.Message == "The operation has timed out")
                    throw new TimeoutException();
                throw;
            }

            // As with the variable query, only the first host is read, and the timestamp moves
            // only on success.
            PopulateStaticHostInformation(hostSystemContent[0], ref log);
            lastStaticHostQueryTime = DateTime.Now;
        }

        /// <summary>
        /// Copies each matched path into its field. Fields whose path is missing from the answer
        /// keep their previous values.
        /// </summary>
        private void PopulateVariableHostInformation(ObjectContent hostSystemConent, ref string log)
        {
            foreach (DynamicProperty dynamicProperty in hostSystemConent.propSet)
            {
                switch (dynamicProperty.name)
                {
                    case "summary.quickStats.overallCpuUsage":
                        _cpuUsage = (int) dynamicProperty.val;
                        break;
                    case "summary.quickStats.overallMemoryUsage":
                        _memoryUsageMB = (int) dynamicProperty.val;
                        break;
                    case "summary.runtime.bootTime":
                        _bootTimeUTC = (DateTime) dynamicProperty.val;
                        break;
                    case "summary.runtime.powerState":
                        // A null or empty value becomes the unknown marker, so PowerState is never
                        // empty once a variable query has run.
                        _powerState = dynamicProperty.val != null && dynamicProperty.val.ToString() != ""
                                          ? dynamicProperty.val.ToString()
                                          : _powerUnknown;
                        break;
                    case "summary.quickStats.uptime":
                        _upTime = (int) dynamicProperty.val;
                        break;
                }
            }

            // Extract DataStore information
            _listDatastores.Clear();
            // The list is cleared first. A TimeoutException from the datastore lookup therefore
            // leaves it empty and skips the percentage updates below.
            _listDatastores.AddRange(PopulateDatastoreInformation(hostSystemConent, _name, ref log));

            // CPU usage in MHz divided by total capacity, which is cores times per-core MHz. For
            // example, 4000 MHz used on 8 cores at 2500 MHz gives 4000 / 20000 * 100 = 20. Thread
            // and package counts are not part of the divisor.
            if (CpuUsage != null && CpuMhz != null && NumberOfCpuCores != null)
                _cpuUsagePercentage = (int) Math.Round((double) CpuUsage.Value/(NumberOfCpuCores.Value*CpuMhz.Value)*100);

            // Memory usage divided by installed memory, both in MB. For example, 16384 used of
            // 65536 gives 25.
            if (MemoryUsageMB != null && MemoryInstalledMB != null)
                _memoryUsagePercentage = (int) Math.Round((double) MemoryUsageMB.Value/MemoryInstalledMB.Value*100);
        }

        /// <summary>
        /// Static values survive later variable queries, except boot time, which both queries
        /// write.
        /// </summary>
        private void PopulateStaticHostInformation(ObjectContent hostSystemContent, ref string log)
        {
            foreach (DynamicProperty dynamicProperty in hostSystemContent.propSet)
            {
                switch (dynamicProperty.name)
                {
                    case "name":
                        _name = dynamicProperty.val as String;
                        break;
                    case "hardware.biosInfo.biosVersion":
                        _biosVersion = dynamicProperty.val.ToString();
                        break;
                    case "hardware.biosInfo.releaseDate":
                        _biosRreleaseDate = (DateTime) dynamicProperty.val;
                        break;
                    case "hardware.systemInfo":
                        // Vendor and model are both taken from the HostSystemInfo object in one
                        // case.
                        HostSystemInfo systemInfo = dynamicProperty.val as HostSystemInfo;
                        _systemVendor = systemInfo.vendor;
                        _systemModel = systemInfo.model;
                        break;
                    case "summary.runtime.bootTime":
                        _bootTimeUTC = (DateTime) dynamicProperty.val;
                        break;
                    // The whole summary and summary.hardware objects also arrive but are ignored;
                    // only their individual sub-paths are used.
                    case "summary":
                        break;
                    case "summary.hardware":
                        break;
                    case "summary.hardware.memorySize":
                        // memorySize arrives in bytes as a long, and two divisions by 1024 give
                        // MB. For example, 68719476736 bytes becomes 65536.
                        _memoryInstalledMB = (int) ((long) dynamicProperty.val/1024/1024);
                        break;
                    case "summary.hardware.cpuModel":
                        _cpuModel = dynamicProperty.val as String;
                        break;
                    case "summary.hardware.cpuMhz":
                        _cpuMhz = (int) dynamicProperty.val;
                        break;
                    case "summary.hardware.numCpuCores":
                        _cpuCoreCount = (short) dynamicProperty.val;
                        break;
                    case "summary.hardware.numCpuPkgs":
                        _cpuPackageCount = (short) dynamicProperty.val;
                        break;
                    case "summary.runtime.healthSystemRuntime":
                        // Health data is parsed only during static queries, so the health lists
                        // are only as recent as the last static query.
                        GetHostHealthStatus(dynamicProperty);
                        break;
                    case "summary.hardware.numCpuThreads":
                        _cpuThreadCount = (short) dynamicProperty.val;
                        break;
                    case "summary.hardware.numNics":
                        _nicCount = (int) dynamicProperty.val;
                        break;
                    case "hardware":
                        break;
                }
            }
        }

        /// <summary>
        /// Finds the datastore property in the host answer and expands it into one VMwareDatastore
        /// per returned store. An empty list comes back when the property is absent.
        /// </summary>
        private List<VMwareDatastore> PopulateDatastoreInformation(ObjectContent hostSystemContent, string hostName, ref string log)
        {
            List<VMwareDatastore> list = new List<VMwareDatastore>();

            foreach (DynamicProperty dynamicProperty in hostSystemContent.propSet)
            {
                switch (dynamicProperty.name)
                {
                    case "datastore":
                    {
                        list.AddRange(GetDatastoreInformation(dynamicProperty, hostName, ref log));
                        break;
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Counts all virtual machines, and the running ones, that are reachable from the root
        /// folder. The count is not limited to the single host the other queries read.
        /// </summary>
        public void QueryVirtualMachineInformation(ref string log)
        {
            QueryCheck(ref log);

            PropertyFilterSpec propertyFilterSpec = GetVMQuery();
            ObjectContent[] virtualMachineContent = null;
            try
            {
                virtualMachineContent = RetrieveProperties(new PropertyFilterSpec[] {propertyFilterSpec});
                // A null answer is only logged here. The population step below then treats it as
                // zero machines.
                if (null == virtualMachineContent)
                    log += "\r\nQueryVirtualMachineInformation got null properties";
            }
            catch (WebException e)
            {
                log += string.Format("\r\nQueryVirtualMachineInformation exception: {0} {1}", e.Message, e.StackTrace);
                if (e.Message == "The operation has timed out")
                    throw new TimeoutException();
                throw;
            }

            // a host with no virtual machines answers with null
            PopulateVirtualMachineInformation(virtualMachineContent ?? new ObjectContent[0], ref log);
        }

        /// <summary>
        /// Resets both counters and counts again. For example, three machines with two powered on
        /// and one suspended give 3 and 2. A power state outside the three known values throws
        /// ArgumentOutOfRangeException and leaves the counters where they were when it threw.
        /// </summary>
        private void PopulateVirtualMachineInformation(IEnumerable<ObjectContent> virtualMachineContent, ref string log)
        {
            _runningVirtualMachineCount = 0;
            _virtualMachineCount = 0;
            foreach (ObjectContent objectContent in virtualMachineContent)
            {
                ++_virtualMachineCount;
                foreach (DynamicProperty dynamicProperty in objectContent.propSet)
                {
                    if (dynamicProperty.name == "runtime.powerState")
                    {
                        switch ((VirtualMachinePowerState) dynamicProperty.val)
                        {
                            case VirtualMachinePowerState.poweredOff:
                                break;
                            case VirtualMachinePowerState.poweredOn:
                                ++_runningVirtualMachineCount;
                                break;
                            case VirtualMachinePowerState.suspended:
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same recursive pattern as the host traversal. Here a Datacenter is followed
        /// into its vmFolder, and folder children then lead down to VirtualMachine objects.
        /// </summary>
        private static TraversalSpec GetVMTraversalSpec()
        {
            TraversalSpec dataCenterToVMFolderTraversalSpec = new TraversalSpec
                {
                    name = "DataCenterToVMFolder",
                    type = "Datacenter",
                    path = "vmFolder",
                    skip = false
                };

            SelectionSpec visitFolders = new SelectionSpec {name = "VisitFolders"};
            SelectionSpec[] visitFoldersSelection = new SelectionSpec[] {visitFolders};
            dataCenterToVMFolderTraversalSpec.selectSet = visitFoldersSelection;

            TraversalSpec visitFolderTraversalSpec = new TraversalSpec
                {
                    name = "VisitFolders",
                    type = "Folder",
                    path = "childEntity",
                    skip = false
                };
            visitFoldersSelection = new SelectionSpec[] {visitFolders, dataCenterToVMFolderTraversalSpec};
            visitFolderTraversalSpec.selectSet = visitFoldersSelection;
            return visitFolderTraversalSpec;
        }

        /// <summary>
        /// Requests name and power state from each VirtualMachine reached by GetVMTraversalSpec. If
        /// building the spec throws, null is returned.
        /// </summary>
        private PropertyFilterSpec GetVMQuery()
        {
            try
            {
                TraversalSpec vmTraversalSpec = GetVMTraversalSpec();
                PropertySpec propertySpec = new PropertySpec {all = true, pathSet = new[] {"name", "runtime.powerState"}, type = "VirtualMachine"};
                PropertySpec[] propertySpecs = new PropertySpec[] {propertySpec};

                ObjectSpec objectSpec = new ObjectSpec
                    {
                        obj = _sic.rootFolder,
                        skip = true,
                        selectSet = new SelectionSpec[] {vmTraversalSpec}
                    };
                ObjectSpec[] objectSpecs = new ObjectSpec[] {objectSpec};
                PropertyFilterSpec propertyFilterSpec = new PropertyFilterSpec {propSet = propertySpecs, objectSet = objectSpecs};
                return propertyFilterSpec;
            }
            catch (Exception)
            {
            }
            return null;
        }

        ////////////////////

        public string CpuModel
        {
            get { return _cpuModel; }
        }

        public int? CpuMhz
        {
            get { return _cpuMhz; }
        }

        public int? MemoryInstalledMB
        {
            get { return _memoryInstalledMB; }
        }

        public short? NumberOfCpuCores
        {
            get { return _cpuCoreCount; }
        }

        public short? NumberOfCpuPackages
        {
            get { return _cpuPackageCount; }
        }

        public short? CpuThreadCount
        {
            get { return _cpuThreadCount; }
        }

        public int? NicCount
        {
            get { return _nicCount; }
        }

        public string BiosVersion
        {
            get { return _biosVersion; }
        }

        public DateTime? BiosRreleaseDate
        {
            get { return _biosRreleaseDate; }
        }

        /// <summary>
        /// this is in utc format, need to parse to local time for our purposes
        /// </summary>
        public DateTime? BootTimeUTC
        {
            get { return _bootTimeUTC; }
        }

        public string PowerState
        {
            get { return _powerState; }
        }

        public int? CpuUsage
        {
            get { return _cpuUsage; }
        }

        public int? MemoryUsageMB
        {
            get { return _memoryUsageMB; }
        }

        public int? UpTime
        {
            get { return _upTime; }
        }

        public int? CpuUsagePercentage
        {
            get { return _cpuUsagePercentage; }
        }

        public int? MemoryUsagePercentage
        {
            get { return _memoryUsagePercentage; }
        }

        public string SystemVendor
        {
            get { return _systemVendor; }
        }

        public string SystemModel
        {
            get { return _systemModel; }
        }

        public string HostName
        {
            get { return _name; }
        }

        /// <summary>
        /// Filled by Connect from the service's about data, and -1 when the build text is not an
        /// integer.
        /// </summary>
        public int? VMWareBuild
        {
            get { return _vmWareBuild; }
        }

        public string VMWareProductName
        {
            get { return _vmWareProductName; }
        }

        public string VMWareVersion
        {
            get { return _vmWareVersion; }
        }

        /// <summary>
        /// Both virtual machine counts stay null until the first virtual machine query.
        /// </summary>
        public int? RunningVirtualMachineCount
        {
            get { return _runningVirtualMachineCount; }
        }

        public int? VirtualMachineCount
        {
            get { return _virtualMachineCount; }
        }


        /////////////

        private static readonly string[] StaticHostProperties = new[]
        {
            "hardware.biosInfo.biosVersion",
            "hardware.biosInfo.releaseDate",
            "hardware.systemInfo",
            "name",
            "summary",
            "summary.hardware",
            "summary.hardware.cpuMhz",
            "summary.hardware.cpuModel",
            "summary.hardware.memorySize",
            "summary.hardware.numCpuCores",
            "summary.hardware.numCpuPkgs",
            "summary.hardware.numCpuThreads",
            "summary.hardware.numNics",
            "summary.runtime.bootTime",
            "summary.runtime.healthSystemRuntime",
            "vm",
        };

        /// <summary>
        /// Connection objects set by Connect and Login and cleared by Disconnect and Logout.
        /// _svcRef and _session decide ConnectionState.
        /// </summary>
        private VimService _service;
        private UserSession _session;
        private ServiceContent _sic;
        private ManagedObjectReference _svcRef;
        private int? _virtualMachineCount;
        private int? _vmWareBuild;
        private string _vmWareProductName;
        private string _vmWareVersion;
        private int? _runningVirtualMachineCount;

        /// <summary>
        /// Kept after a successful Login so QueryCheck can log in again when the session goes
        /// stale.
        /// </summary>
        private string _password;
        private string _username;

        /// <summary>
        /// Updated by Login and by every RetrieveProperties call. ConnectionState reports Stale
        /// once 30 minutes pass after it.
        /// </summary>
        private DateTime _lastOperationTimeStamp;

        public VMWareHost(string server)
        {
            Server = server;
        }

        /// <summary>
        /// Worked out on each read. No service reference gives Disconnected, and a reference
        /// without a session gives Connected. A session reads as Authenticated until more than 30
        /// minutes pass with no operation; for example, a last call at 10:00 reads Stale just after
        /// 10:30.
        /// </summary>
        public ConnectionState ConnectionState
        {
            get
            {
                if (_svcRef != null)
                {
                    if (_session != null)
                    {
                        if (_lastOperationTimeStamp.AddMinutes(30) < DateTime.Now)
                            return ConnectionState.Stale;
                        return ConnectionState.Authenticated;
                    }
                    return ConnectionState.Connected;
                }
                return ConnectionState.Disconnected;
            }
        }

        public string Server { get; private set; }
        public bool IgnoreCertificateErrors { get; set; }
        public bool AutomaticallyRefreshStaleConnection { get; set; }

        /// <summary>
        /// Copies product name and version from the about data. int.TryParse turns a build string
        /// of 123 into 123 and anything non-numeric into -1.
        /// </summary>
        private void PopulateStaticHostData()
        {
            _vmWareProductName = _sic.about.name;
            _vmWareVersion = _sic.about.version;
            int build;
            _vmWareBuild = int.TryParse(_sic.about.build, out build) ? build : -1;
        }

        /// <summary>
        /// Fills the three hardware lists first, then the sensor list, all from the same health
        /// property.
        /// </summary>
        private void GetHostHealthStatus(DynamicProperty healthSystemInfo)
        {
            GetHardwareStatus(healthSystemInfo);
            GetSystemStatus(healthSystemInfo);
        }

        /// <summary>
        /// Need to pull head off of system hardware sensors for                                    
        /// Voltage; Temperature, Fan errors, Power supply errors and Power redundancy
        /// </summary>
        /// <param name="healthSystemInfo"></param>
        private void GetSystemStatus(DynamicProperty healthSystemInfo)
        {
            //gets the system health runtime
            if (null != healthSystemInfo)
            {
                // The value is cast directly to HealthSystemRuntime. The sensor list is rebuilt
                // from scratch only when the server sends numeric sensor data.
                HealthSystemRuntime HealthRuntime = (HealthSystemRuntime) healthSystemInfo.val;

                if (HealthRuntime.systemHealthInfo.numericSensorInfo != null)
                {
                    _listNumericSensorStatus = new List<object>();

                    //gets the individual system sensor status for the hardware from the system
                    foreach (HostNumericSensorInfo hostNumericSensorInfo in HealthRuntime.systemHealthInfo.numericSensorInfo)
                    {
                        NumericSensorStatus tshs = new NumericSensorStatus();

                        // Each sensor keeps its raw reading, units and unit modifier along with
                        // the health state key. No scaling is applied here.
                        tshs.m_base_units = hostNumericSensorInfo.baseUnits;
                        tshs.m_curr_reading = hostNumericSensorInfo.currentReading;
                        tshs.m_status_key = hostNumericSensorInfo.healthState.key;
                        tshs.m_name = hostNumericSensorInfo.name;
                        tshs.m_rate_units = hostNumericSensorInfo.rateUnits;
                        tshs.m_sensor_type = hostNumericSensorInfo.sensorType;
                        tshs.m_unit_modifier = hostNumericSensorInfo.unitModifier;

                        _listNumericSensorStatus.Add(tshs);
                    }
                }
            }
        }

        /// <summary>
        /// Need to pull head off of the hardware sensors for CPU, Memory and Storage (SAN card)
        /// </summary>
        /// <param name="healthSystemInfo"></param>
        private void GetHardwareStatus(DynamicProperty healthSystemInfo)
        {
            //gets the system health runtime
            if (null != healthSystemInfo)
            {
                // The CPU, memory and storage lists are each replaced independently, and only when
                // their own array is present.
                HealthSystemRuntime HealthRuntime = (HealthSystemRuntime) healthSystemInfo.val;

                if (HealthRuntime.hardwareStatusInfo.cpuStatusInfo != null)
                {
                    _listCPUStatusInfo = new List<object>();

                    //gets the individual cpu status for the hardware from the host
                    foreach (HostHardwareElementInfo hostCpuStatus in HealthRuntime.hardwareStatusInfo.cpuStatusInfo)
                    {
                        CPUHealthStatus tchs = new CPUHealthStatus();

                        tchs.m_name = hostCpuStatus.name;
                        tchs.m_status_key = hostCpuStatus.status.key;
                        tchs.m_status_summary = hostCpuStatus.status.summary;

                        _listCPUStatusInfo.Add(tchs);
                    }
                }

                if (HealthRuntime.hardwareStatusInfo.memoryStatusInfo != null)
                {
                    _listMemoryStatusInfo = new List<object>();

                    //gets the memory status for the hardware from the host
                    foreach (HostHardwareElementInfo hostMemoryStatus in HealthRuntime.hardwareStatusInfo.memoryStatusInfo)
                    {
                        MemoryHealthStatus tmhs = new MemoryHealthStatus();

                        tmhs.m_name = hostMemoryStatus.name;
                        tmhs.m_status_key = hostMemoryStatus.status.key;
                        tmhs.m_status_summary = hostMemoryStatus.status.summary;

                        _listMemoryStatusInfo.Add(tmhs);
                    }
                }

                if (HealthRuntime.hardwareStatusInfo.storageStatusInfo != null)
                {
                    _listStorageStatusInfo = new List<object>();

                    //gets the storage status (SAN card) for the hardware from the host
                    foreach (HostStorageElementInfo hostStorageStatus in HealthRuntime.hardwareStatusInfo.storageStatusInfo)
                    {
                        StorageHealthStatus tshs = new StorageHealthStatus();

                        tshs.m_name = hostStorageStatus.name;
                        tshs.m_status_key = hostStorageStatus.status.key;
                        tshs.m_status_summary = hostStorageStatus.status.summary;

                        _listStorageStatusInfo.Add(tshs);
                    }
                }
            }
        }

        /// <summary>
        /// Drops any previous connection, then creates a client for the server's /sdk path over
        /// HTTPS, with a cookie container to hold the session and a 30-second timeout. Login must
        /// follow before any query is allowed.
        /// </summary>
        public void Connect()
        {
            if (_service != null)
            {
                Disconnect();
            }

            _service = new VimService {Url = "https://" + Server + "/sdk", CookieContainer = new CookieContainer(), Timeout = 30000};

            // The callback is set on the process-wide ServicePointManager, so it runs for every
            // HTTPS request the process makes. CertificateValidation limits relaxed checks to this
            // host's endpoint.
            ServicePointManager.ServerCertificateValidationCallback = CertificateValidation;
            _svcRef = new ManagedObjectReference {type = "ServiceInstance", Value = "ServiceInstance"};
            try
            {
                // Fetches the service content; its session manager, property collector and root
                // folder are used by all later calls.
                _sic = _service.RetrieveServiceContent(_svcRef);
            }
            catch (AuthenticationException)
            {
                throw;
            }
            // Product data is filled right after the service content arrives, so it is readable
            // before Login.
            PopulateStaticHostData();
        }

        /// <summary>
        /// Clears the old session first, so a failed login leaves ConnectionState at Connected.
        /// </summary>
        public void Login(string username, string password, ref string log)
        {
            _session = null;

            try
            {
                _session = _service.Login(_sic.sessionManager, username, password, null);

                _username = username;
                _password = password;
                _lastOperationTimeStamp = DateTime.Now;
            }
            catch (System.Web.Services.Protocols.SoapException e)
            {
                log += string.Format("\r\nLogin exception: {0} {1}", e.Message, e.StackTrace);
                // An InvalidLoginFault in the SOAP detail becomes AuthenticationException. Other
                // SOAP faults are logged and rethrown.
                if (e.Detail.FirstChild.Name == "InvalidLoginFault")
                    throw new AuthenticationException("Username or password incorrect.");
                throw;
            }
        }

        /// <summary>
        /// precondition of all query methods is that we are logged in
        /// </summary>
        /// <param name="log"></param>
        private void QueryCheck(ref string log)
        {
            // Authenticated passes. Stale either logs in again with the stored credentials or
            // throws. Connected and Disconnected fall to the default case and throw.
            switch (ConnectionState)
            {
                case ConnectionState.Authenticated:
                    // this is good
                    break;
                case ConnectionState.Stale:
                    // dude, you're getting stale
                    if (AutomaticallyRefreshStaleConnection)
                    {
                        log += "\r\nStale connection - logging in again";
                        Login(_username, _password, ref log);
                    }
                    else
                        throw new InvalidOperationException("Information can only be queried when ConnectionState is authenticated");
                    break;
                default:
                    throw new InvalidOperationException("Information can only be queried when ConnectionState is authenticated");
            }
        }

        /// <summary>
        /// Errors from the server logout are swallowed and the session is cleared regardless, so
        /// ConnectionState drops to Connected.
        /// </summary>
        public void Logout()
        {
            if (_session != null)
            {
                try
                {
                    _service.Logout(_sic.sessionManager);
                }
                catch
                {
                }
                finally
                {
                    _session = null;
                }
            }
        }

        /// <summary>
        /// Logs out, disposes the client and clears the references, which returns ConnectionState
        /// to Disconnected. Cached host data is left as it was.
        /// </summary>
        public void Disconnect()
        {
            if (_service != null)
            {
                Logout();
                _service.Dispose();
                _service = null;
                _sic = null;
                _svcRef = null;
            }
        }

        /// <summary>
        /// callback invoked for every ssl validation on any endpoint; certificate errors are only
        /// ignored for requests to this host's sdk endpoint
        /// </summary>
        private bool CertificateValidation(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            // A certificate with no policy errors is accepted for any endpoint.
            if (errors == SslPolicyErrors.None)
                return true;
            if (!IgnoreCertificateErrors)
                return false;
            // With errors, acceptance also requires IgnoreCertificateErrors and a sender that is
            // an HttpWebRequest aimed at this service.
            return IsRequestToService(sender as HttpWebRequest);
        }

        /// <summary>
        /// Compares the scheme, host and port of the request with the service URL, ignoring case. A
        /// request to another path on the same host and port matches, while a different host or
        /// port does not. _service is read once into a local, so the null check and the Url read
        /// use the same object.
        /// </summary>
        private bool IsRequestToService(HttpWebRequest request)
        {
            VimService service = _service;
            if (request == null || service == null)
                return false;
            Uri serviceUri;
            if (!Uri.TryCreate(service.Url, UriKind.Absolute, out serviceUri))
                return false;
            return Uri.Compare(request.RequestUri, serviceUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Every query goes through here, so each successful round trip refreshes the staleness
        /// timestamp.
        /// </summary>
        private ObjectContent[] RetrieveProperties(PropertyFilterSpec[] propertyFilterSpecs)
        {
            ObjectContent[] retrievedObjects = _service.RetrieveProperties(_sic.propertyCollector, propertyFilterSpecs);
            _lastOperationTimeStamp = DateTime.Now;
            return retrievedObjects;
        }

        /// <summary>
        /// Creates a server-side filter on the property collector for the given paths and type,
        /// with all set to false so only the listed paths are returned. Any exception yields null.
        /// </summary>
        private ManagedObjectReference CreatePropertyFilter(string[] propertyArray, string objectType, TraversalSpec traversalSpec)
        {
            ManagedObjectReference propertyFilter = null;
            try
            {
                // Path Array for the properties to retrieve in the virtual machine object contents
                PropertySpec propertySpec = new PropertySpec {all = false, pathSet = propertyArray, type = objectType};
                PropertySpec[] propertySpecs = new PropertySpec[] {propertySpec};

                // Object spec that starts the traversal
                ObjectSpec objectSpec = new ObjectSpec
                    {
                        obj = _sic.rootFolder,
                        skip = true,
                        selectSet = new SelectionSpec[] {traversalSpec}
                    };
                ObjectSpec[] objectSpecs = new ObjectSpec[] {objectSpec};

                // Filter spec that defines the search
                PropertyFilterSpec propertyFilterSpec = new PropertyFilterSpec {propSet = propertySpecs, objectSet = objectSpecs};
                PropertyFilterSpec[] propertyFilterSpecs = new PropertyFilterSpec[] {propertyFilterSpec};

                // Create a filter and return its ref
                propertyFilter = _service.CreateFilter(_sic.propertyCollector, propertyFilterSpec, false);
            }
            catch (Exception)
            {
            }
            return propertyFilter;
        }

        /// <summary>
        /// Returns the destination grown by the source's length with the source appended; for
        /// example, {a, b} and {c} give {a, b, c}. Array.Resize allocates a new array, so callers
        /// must use the return value. With an empty source the original array comes back.
        /// </summary>
        private string[] MergeArray(string[] DestinationArray, string[] SourceArray)
        {
            int i;

            int destlen = DestinationArray.Length;
            if (SourceArray.Length > 0)
                Array.Resize(ref DestinationArray, DestinationArray.Length + SourceArray.Length);

            int srclast = SourceArray.Length - 1;
            for (i = 0; i <= srclast; i++)
            {
                DestinationArray[destlen + i] = SourceArray[i];
            }

            return DestinationArray;
        }
    }
}
