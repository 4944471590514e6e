using SollaVo.Properties;
using System;

namespace SollaVo.Utilities
{
    static class Licensing
    {
        private const int TrialDays = 30;

        /// <summary>
        /// The days left of the 30-day trial, counted in calendar days from the first start that
        /// the App records in Settings.FirstStartDate. The trial ends on the 30th day after that
        /// start. A missing date counts as an ended trial: only the App's first-start record opens
        /// the trial, so nothing here starts or restarts it. A first start later than today (the
        /// clock set back) counts as an ended trial too.
        /// </summary>
        public static string GetTrialMessage()
        {
            DateTime? firstStart = Settings.Default.FirstStartDate;
            int daysLeft = 0;
            if (firstStart.HasValue)
            {
                int daysUsed = (DateTime.Now.Date - firstStart.Value.Date).Days;
                if (daysUsed >= 0)
                    daysLeft = TrialDays - daysUsed;
            }

            if (daysLeft <= 0)
            {
                return "The trial period has ended. Please buy a license to keep using the program.";
            }
            return "Trial version: " + daysLeft + (daysLeft == 1 ? " day" : " days") + " left.";
        }
    }
}
