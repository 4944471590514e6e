using System;

namespace SollaVo.Utilities
{
    class ConversionManager
    {
        public static ConversionManager Instance { get; } = new ConversionManager();
        public bool TestNewAlgo { get; set; }
        public bool IsConverting { get; }
        public void StopConversion() { throw new NotImplementedException(); }
        public void KillAllFFMpegProcesses() { throw new NotImplementedException(); }
    }
}
