using System;

namespace SollaVo.Utilities
{
    static class WindowsUtilities
    {
        public static void GetPCHardware(out uint logicalProcessors, out uint cores, out uint cpuSpeed) { throw new NotImplementedException(); }
    }
}
