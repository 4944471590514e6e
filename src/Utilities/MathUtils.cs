using System;

namespace SollaVo.Utilities
{
    static class MathUtils
    {
        private const double Tolerance = 0.001;

        /// <summary>
        /// True when the two values differ by less than a small absolute tolerance.
        /// </summary>
        public static bool IsAlmostEqual(double a, double b)
        {
            return Math.Abs(a - b) < Tolerance;
        }
    }
}
