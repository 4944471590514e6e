/*
 * Checks the licensing and about view models against the shared Settings. A typed username and
 * product key are saved at once even though the key is refused, and the trial message counts down
 * from FirstStartDate. The settings the test changes are restored and saved in finally.
 */
using SollaVo.Properties;
using SollaVo.ViewModels;
using System;
using Xunit;

namespace SollaVo.Tests
{
    public class LicensingTests
    {
        [Fact]
        public void TypedKeyIsRefusedSavedAndTheTrialCountsDown()
        {
            var settings = Settings.Default;
            var (user, key, first) = (settings.username, settings.productkey, settings.FirstStartDate);
            try
            {
                // Ten days in gives "20 days left", so the trial lasts 30 days.
                settings.FirstStartDate = DateTime.Now.AddDays(-10);
                var licensing = new LicensingViewModel();
                licensing.Username = "Tester";
                licensing.ProductKey = "ABCD-1234";
                Assert.False(licensing.IsValidKey);
                // A fresh Settings instance sees the typed values, so they were persisted as they
                // were set.
                var saved = new Settings();
                Assert.Equal(("Tester", "ABCD-1234"), (saved.username, saved.productkey));
                Assert.Equal(settings.FirstStartDate.Value.Date, saved.FirstStartDate.Value.Date);
                Assert.Contains("20 days left", licensing.TrialMessage);
                Assert.NotEmpty(licensing.HardwareId);
                // The hardware id is the same from one instance to the next.
                Assert.Equal(licensing.HardwareId, new LicensingViewModel().HardwareId);

                var about = new AboutViewModel();
                Assert.Equal(licensing.TrialMessage, about.Licensing);
                Assert.Equal("1.0.0", about.Version);

                // 31 days ago, a missing date and a date in the future all count as an ended
                // trial.
                settings.FirstStartDate = DateTime.Now.AddDays(-31);
                Assert.Contains("ended", new AboutViewModel().Licensing);
                Assert.Contains("ended", new LicensingViewModel().TrialMessage);
                settings.FirstStartDate = null;
                Assert.Contains("ended", new LicensingViewModel().TrialMessage);
                settings.FirstStartDate = DateTime.Now.AddDays(1);
                Assert.Contains("ended", new LicensingViewModel().TrialMessage);
            }
            finally
            {
                (settings.username, settings.productkey, settings.FirstStartDate) = (user, key, first);
                settings.Save();
            }
        }
    }
}
