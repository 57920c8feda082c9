/*
 * Declares plain data holders for datastore space and for CPU, memory, storage and numeric sensor
 * status. Each has only public fields and an empty constructor, so every field starts at its
 * default: null strings, zero sizes and null nullable numbers.
 */
using System;

namespace VMWareClient
{
    public class VMwareDatastore
    {
        public string m_host;
        public string m_name;
        public Int64 m_freeSpace;
        public Int64 m_capacity;

        public VMwareDatastore()
        {
        }  
    }

    public class CPUHealthStatus
    {
        public string m_name;
        public string m_status_key;
        public string m_status_summary;
        public CPUHealthStatus()
        {
        }  
    }

    public class MemoryHealthStatus
    {
        public string m_name;
        public string m_status_key;
        public string m_status_summary;
        public MemoryHealthStatus()
        {
        }
    }

    public class StorageHealthStatus
    {
        public string m_name;
        public string m_status_key;
        public string m_status_summary;
        public StorageHealthStatus()
        {
        }
    }

    public class NumericSensorStatus
    {
        public string m_base_units;
        /// <summary>
        /// Nullable, so a missing reading stays null rather than showing as zero.
        /// </summary>
        public Int64? m_curr_reading;
        public string m_status_key;
        public string m_name;
        public string m_rate_units;
        public string m_sensor_type;
        /// <summary>
        /// Also nullable, so an absent modifier differs from zero.
        /// </summary>
        public Int32? m_unit_modifier;

        public NumericSensorStatus()
        {
        }
    }
}
