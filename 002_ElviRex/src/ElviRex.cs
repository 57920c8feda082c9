/*
 * Plain data holders describe a machine's Windows updates, drives, disk space, CPU, system,
 * scheduled tasks, installed apps and BIOS. Numeric fields are nullable so an unset value stays
 * distinct from zero. Three classes expose IsThereData to tell whether a key field was filled.
 * LoggingScripts formats a trace message and passes it to Constants.Logging together with the
 * shared static RunScripts logging settings.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.ServiceProcess;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElviRex
{
    public class WindowsUpdates
    {
        /// <summary>
        /// Null means no update count was set, and IsThereData reads only this field.
        /// </summary>
        public UInt16? total_count;
        public bool IsThereData {
            get {
                // Converting a UInt16? to int? keeps null as null, so only an unset count reports no
                // data; a count of zero still counts as data.
                int? count = total_count;
                if (count == null) return false;
                else return true;
            }
        }
    }

    public class DriveInfomation
    {
        public string index;
        public string status;
    }

    public class DiskSpaceInformation
    {
        public string name;
        public UInt64? free_space;
        public UInt64? size;
    }

    public class CPUInfomation
    {
        public string name;
        public UInt32? number_of_cores;
        public UInt32? max_clock_speed;
        public string processor_id;
        public string device_id;
        public string complete_code;
    }

    public class SystemInfomation
    {
        public Int16? current_time_zone;
        public string daylight_in_effect;
        public string description;
        public string domain;
        public string manufacturer;
        public string model;
        public UInt32? number_of_processors;
        public string system_type;
        public UInt64? total_physical_memory;
        public string caption;
        public string os_architecture;
        public string version;
        public string last_boot_up_time;
        public string local_date_time;
        public UInt64? size_stored_in_paging_files;
        public UInt16? firewall_enabled;
        /// <summary>
        /// Only manufacturer decides the result: with manufacturer "" and model set, this still
        /// returns false.
        /// </summary>
        public bool IsThereData {
            get {
                bool rv = true;
                if (manufacturer == null || manufacturer == "") rv = false;
                return rv;
            }

        }


    }

    public class ScheduledTasks
    {
        public string task_name;
        public string status;
        public string last_run_time;
        public string last_result;
    }

    public class AppInventory
    {
        public string display_name;
        public string display_version;
        public string install_location;
        public string publisher;
        public string install_date;
    }

    public class BIOSInformation
    {
        public string serial_number;
        /// <summary>
        /// This uses the same rule as SystemInfomation, applied to serial_number alone.
        /// </summary>
        public bool IsThereData
        {
            get
            {
                bool rv = true;
                if (serial_number == null || serial_number == "") rv = false;
                return rv;
            }

        }
    }

    // Logging
    public class LoggingScripts
    {
        public LoggingScripts()
        {
        }

        /// <summary>
        /// requestedComp must not be null, because ToUpper is called on it.
        /// </summary>
        public void tracking(string requestedComp, string dbgPos)
        {
            // For example, "pc01" and "start" give "WindowsSystemUpdates Script Logging on PC01,
            // dbgPos=start," with the trailing comma kept.
            string sMsg = string.Format("WindowsSystemUpdates Script Logging on {0}, dbgPos={1},", requestedComp.ToUpper(), dbgPos);
            // The logging flag and location are passed by ref, so Constants.Logging can reassign
            // these shared static fields for every caller.
            Constants.Logging("DEB:", null, sMsg, ref RunScripts.logging, ref RunScripts.logLocation);
        }
    }


}
