using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using FENSAVEX.Core;
using Microsoft.Win32;
using Xunit;

namespace FENSAVEX.Tests
{
    /// <summary>
    /// Trial date, serial check and registry flags, on the program's own registry key. The key's
    /// values are put back as they were after each test.
    /// </summary>
    public class TrialRegistrationTests : IDisposable
    {
        // Register and Integrate spell the key differently; Windows reads both as one key, Mono
        // keeps a cache for each spelling.
        private const string RegisterKey = "Software\\norroro\\DSF5";
        private const string IntegrateKey = "SOFTWARE\\norroro\\DSF5";
        private readonly Dictionary<string, object> saved = new Dictionary<string, object>();

        public TrialRegistrationTests()
        {
            // Existing values are copied before the key is deleted, so a real installation's trial
            // and serial data survive a test run.
            RegistryKey key = Registry.CurrentUser.OpenSubKey(RegisterKey);
            if (key != null)
            {
                foreach (string name in key.GetValueNames())
                    saved[name] = key.GetValue(name);
                key.Close();
            }
            // Integrate's static language field opens (and so creates) the key when the class is
            // first initialised; that has to happen before the key is removed for the test.
            RuntimeHelpers.RunClassConstructor(typeof(Integrate).TypeHandle);
            DeleteKey();
        }

        public void Dispose()
        {
            DeleteKey();
            if (saved.Count > 0)
            {
                // The key is created again only if it held values before, so a key that was absent
                // stays absent.
                RegistryKey key = Registry.CurrentUser.CreateSubKey(RegisterKey);
                foreach (KeyValuePair<string, object> value in saved)
                    key.SetValue(value.Key, value.Value);
                key.Close();
            }
        }

        private static void DeleteKey()
        {
            // With false, a key that is already missing is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(RegisterKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(IntegrateKey, false);
        }

        private static object ReadFlag(string name)
        {
            // This reads through Integrate's spelling, so under Mono it sees the cache Integrate
            // writes to. It throws if the key is missing.
            return Registry.CurrentUser.OpenSubKey(IntegrateKey).GetValue(name);
        }

        [Fact]
        public void FirstRunDateIsSavedAndCountsFromToday()
        {
            Register register = new Register();
            Assert.False(register.IsDateExist());
            // With no stored date, the run period counts as zero days.
            Assert.Equal(0, register.GetRunPeriod());

            register.SaveDate();

            Assert.True(register.IsDateExist());
            Assert.Equal(0, register.GetRunPeriod());
        }

        [Fact]
        public void RunPeriodCountsTheDaysSinceTheStoredDate()
        {
            Register register = new Register();
            // The extra minute keeps the stored date a full ten days back. It is stored encrypted
            // under "version", as the test expects Register to read it.
            string tenDaysAgo = DateTime.Now.AddDays(-10).AddMinutes(-1).Ticks.ToString();
            RegistryKey key = Registry.CurrentUser.CreateSubKey(RegisterKey);
            key.SetValue("version", register.Encrypt(tenDaysAgo, "date key"));
            key.Close();

            Assert.Equal(10, register.GetRunPeriod());
        }

        [Fact]
        public void WrongSerialIsRefusedUnderBothRules()
        {
            // The culture is restored in finally, so later code on this thread keeps its own
            // culture.
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                Assert.False(new Register().ValidateSerial("user@example.com", "0123456789ABCDE"));

                // Each 5-character segment must start with its hex number modulo 9.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("ja-JP");
                Assert.False(new Register().ValidateSerial("user@example.com", "123451234512345"));
                // A serial shorter than one 5-character segment is refused rather than throwing.
                Assert.False(new Register().ValidateSerial("user@example.com", "1234"));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }

        [Fact]
        public void InitRegistryCreatesTheFlagsOnceAndKeepsAnExistingKey()
        {
            Integrate.InitRegistry();
            Assert.Equal(0, ReadFlag("HaveTry"));
            Assert.Equal(0, ReadFlag("IsPro"));
            Assert.Equal(0, ReadFlag("expire"));

            Integrate.SetHaveTry(1);
            // A second InitRegistry keeps the existing flag, so HaveTry stays 1.
            Integrate.InitRegistry();

            Assert.Equal(1, Integrate.GetHaveTry());
        }

        [Fact]
        public void SetVersionMarksTheTrialUsed()
        {
            Integrate.InitRegistry();

            // SetVersion also sets HaveTry, so a registered copy counts as having used the trial.
            Integrate.SetVersion(1);

            Assert.Equal(1, ReadFlag("IsPro"));
            Assert.Equal(1, Integrate.GetHaveTry());
        }

        [Fact]
        public void ExpireFlagIsReadBack()
        {
            // Before InitRegistry the flag is missing, and that reads as not expired.
            Assert.False(Integrate.IsExpire());
            Integrate.InitRegistry();
            Assert.False(Integrate.IsExpire());

            Integrate.SaveExpireFlag();

            Assert.True(Integrate.IsExpire());
        }
    }
}
