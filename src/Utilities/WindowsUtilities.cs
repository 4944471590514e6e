using System;
using System.Management;

namespace SollaVo.Utilities
{
    static class WindowsUtilities
    {
        /// <summary>
        /// Reads the processors from WMI's Win32_Processor. Logical processors and cores are summed
        /// over all processors; the clock is the highest maximum clock among them, in MHz.
        /// </summary>
        public static void GetPCHardware(out uint logicalProcessors, out uint cores, out uint cpuSpeed)
        {
            logicalProcessors = 0;
            cores = 0;
            cpuSpeed = 0;
            using (var searcher = new ManagementObjectSearcher("SELECT NumberOfLogicalProcessors, NumberOfCores, MaxClockSpeed FROM Win32_Processor"))
            using (var processors = searcher.Get())
            {
                foreach (ManagementBaseObject processor in processors)
                {
                    using (processor)
                    {
                        logicalProcessors += Convert.ToUInt32(processor["NumberOfLogicalProcessors"]);
                        cores += Convert.ToUInt32(processor["NumberOfCores"]);
                        cpuSpeed = Math.Max(cpuSpeed, Convert.ToUInt32(processor["MaxClockSpeed"]));
                    }
                }
            }
        }
    }
}
