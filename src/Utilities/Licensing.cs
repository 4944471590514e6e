using System;

namespace SollaVo.Utilities
{
    static class Licensing
    {
        public static string GetTrialMessage() { throw new NotImplementedException(); }
    }
}
