/*
 * End-to-end tests of the uninstall flow against the scratch registry, user folders and
 * certificate store that Scratch points the process at. Each test seeds product entries next to
 * unrelated ones and runs Uninstall.Start. It then checks that the product entries are gone and
 * the unrelated ones stay, that log records come in the expected order, and that the collected
 * logs end up in a zip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Ionic.Zip;
using Microsoft.Win32;
using Shared;
using Xunit;

namespace FenviNix.Tests
{
    public class UninstallTests
    {
        const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string UNINSTALL = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        const string USER_DATA_PRODUCTS = @"Software\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\";
        // The product code {685F6AB3-7C61-42D1-AE5B-3864E48D1035} as Windows Installer packs it.
        const string PACKED_PRODUCT_CODE = "3BA6F58616C71D24EAB583464ED80153";

        /// <summary>
        /// OpenSubKey returns null for a missing key, so this reports existence without throwing
        /// and disposes the key at once.
        /// </summary>
        static bool Exists(RegistryKey root, string path)
        {
            using (var key = root.OpenSubKey(path))
            {
                return key != null;
            }
        }

        /// <summary>
        /// The caller must dispose the returned store, which is opened for writing so tests can add
        /// certificates.
        /// </summary>
        static X509Store OpenRootStore()
        {
            var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            return store;
        }

        [Fact]
        public void StandardUninstallRemovesSollenixAndKeepsTheRest()
        {
            var work = Scratch.NewWorkingFolder();
            var installFolder = Directory.CreateDirectory(Path.Combine(work, "Program Files", "Sollenix")).FullName;
            var settings = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            Directory.CreateDirectory(Path.Combine(settings, "Cydato_LLC"));
            Directory.CreateDirectory(Path.Combine(settings, "Other"));
            Directory.CreateDirectory("temp");
            File.WriteAllText(Path.Combine("temp", "Sollenix_setup.log"), "setup");
            Directory.CreateDirectory("Output");

            var machine = Registry.LocalMachine;
            // The quoted ImagePath is the only link from the seeded state to installFolder, which
            // the test expects to be gone afterwards.
            machine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\Sollenix Service")
                   .SetValue("ImagePath", "\"" + Path.Combine(installFolder, "SollenixSvc.exe") + "\"");
            machine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\adgnetworktdidrv");
            machine.CreateSubKey(@"Software\Sollenix");
            machine.CreateSubKey(@"Software\Other");
            // The uninstall entries differ only in their values: Bundle carries the upgrade code
            // and is expected removed, while Other has only a DisplayName and is expected kept.
            machine.CreateSubKey(UNINSTALL + "Bundle").SetValue("BundleUpgradeCode", "{8CA581B3-9BF1-2942-8D86-3B7A5DCDF5FE}");
            machine.CreateSubKey(UNINSTALL + "Other").SetValue("DisplayName", "Other");
            // The packed code matches the product directly. 1234 is tied to the product only
            // through the Installer\Products entry whose ProductName matches, and both are
            // expected removed.
            machine.CreateSubKey(USER_DATA_PRODUCTS + PACKED_PRODUCT_CODE);
            machine.CreateSubKey(USER_DATA_PRODUCTS + "1234");
            Registry.ClassesRoot.CreateSubKey(@"Installer\Products\1234").SetValue("ProductName", "Sollenix");
            Registry.ClassesRoot.CreateSubKey(@"Installer\Products\5678").SetValue("ProductName", "Other");
            Registry.CurrentUser.CreateSubKey(@"Software\Sollenix");
            using (var run = Registry.CurrentUser.CreateSubKey(RUN))
            {
                // Only the product's Run value should be removed, and the final check expects
                // Other to be the single value left.
                run.SetValue("Sollenix", "Sollenix.exe");
                run.SetValue("Other", "Other.exe");
            }
            using (var store = OpenRootStore())
            {
                store.Add(new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "sollenix_root.cer")));
                store.Add(new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "other_root.cer")));
            }
            // This is a running process named after the product, and the test expects the
            // uninstaller to end it within five seconds.
            var sollenix = Scratch.StartSleeper("Sollenix");

            // Logger is static, so its file must be set before Start, and the zip is later
            // expected to contain this log under Logs.
            Logger.SetFileName(Uninstall.LOG_FILE_NAME);
            // false selects the standard uninstall, and the advanced path is covered by a later
            // test.
            Uninstall.Start(false);

            Assert.True(sollenix.WaitForExit(5000));
            Assert.False(Directory.Exists(installFolder));
            Assert.False(Directory.Exists(Path.Combine(settings, "Cydato_LLC")));
            Assert.True(Directory.Exists(Path.Combine(settings, "Other")));
            Assert.False(Exists(machine, @"SYSTEM\CurrentControlSet\Services\adgnetworktdidrv"));
            Assert.False(Exists(machine, @"Software\Sollenix"));
            Assert.True(Exists(machine, @"Software\Other"));
            Assert.False(Exists(machine, UNINSTALL + "Bundle"));
            Assert.True(Exists(machine, UNINSTALL + "Other"));
            Assert.False(Exists(machine, USER_DATA_PRODUCTS + PACKED_PRODUCT_CODE));
            Assert.False(Exists(machine, USER_DATA_PRODUCTS + "1234"));
            Assert.False(Exists(Registry.ClassesRoot, @"Installer\Products\1234"));
            Assert.True(Exists(Registry.ClassesRoot, @"Installer\Products\5678"));
            Assert.False(Exists(Registry.CurrentUser, @"Software\Sollenix"));
            Assert.Equal(new[] { "Other" }, Registry.CurrentUser.OpenSubKey(RUN).GetValueNames());
            using (var store = OpenRootStore())
            {
                var subjects = store.Certificates.Cast<X509Certificate2>().Select(x => x.Subject).ToList();
                Assert.DoesNotContain("CN=Sollenix Root CA", subjects);
                Assert.Contains("CN=Other Root CA", subjects);
            }

            // Under Mono the zip is saved as a file named "Output\log_<time>.zip" in the working folder,
            // which MONO_IOMAP keeps from being opened by that name, so mv gives it another.
            var zipPath = Path.Combine(work, "log.zip");
            // Single fails the test if no zip, or more than one, was written, which is why the
            // working folder must be new.
            var found = Directory.GetFiles(work, "*log_*.zip", SearchOption.AllDirectories).Single();
            // The quotes keep the backslash in the file name intact, and the wait makes sure the
            // move has finished before the zip is read.
            Process.Start("mv", "'" + found + "' " + zipPath).WaitForExit();
            using (var zip = ZipFile.Read(zipPath))
            {
                var entries = zip.EntryFileNames.ToList();
                // The setup log seeded under temp is expected to be copied into the zip under
                // Installer_Logs.
                Assert.Contains("Installer_Logs/Sollenix_setup.log", entries);
                Assert.Contains("Logs/Adguard_uninstall_log.txt", entries);
            }
        }

        [Fact]
        public void StandardUninstallRemovesTheInstallerEntriesWhenTheInstallerProductsKeyIsMissing()
        {
            Scratch.NewWorkingFolder();
            // The whole Installer\Products key is deleted, with a missing key ignored, so the
            // product can only be found through the DisplayName under InstallProperties.
            Registry.ClassesRoot.DeleteSubKeyTree(@"Installer\Products", false);
            var machine = Registry.LocalMachine;
            machine.CreateSubKey(UNINSTALL + "Bundle").SetValue("BundleUpgradeCode", "{8CA581B3-9BF1-2942-8D86-3B7A5DCDF5FE}");
            machine.CreateSubKey(USER_DATA_PRODUCTS + @"1234\InstallProperties").SetValue("DisplayName", "Sollenix");

            Logger.SetFileName(Uninstall.LOG_FILE_NAME);
            Uninstall.Start(false);

            Assert.False(Exists(machine, UNINSTALL + "Bundle"));
            Assert.False(Exists(machine, USER_DATA_PRODUCTS + "1234"));
        }

        [Fact]
        public void AdvancedUninstallRestoresTemplatesAndOwnershipBeforeTheStandardSteps()
        {
            Scratch.NewWorkingFolder();
            var records = new List<string>();
            Logger.SetFileName(Uninstall.LOG_FILE_NAME);
            Logger.SetAdditionalOutput(records.Add);
            try
            {
                Uninstall.Start(true);
            }
            finally
            {
                Logger.SetAdditionalOutput(null);
            }

            // Records arrive through the extra output in call order, so comparing indexes checks
            // the order. A missing record gives -1, and any -1 makes the combined check below
            // fail.
            var secedit = records.FindIndex(x => x.StartsWith("[OK] Executing command: secedit /configure /cfg") && x.Contains(@"\inf\defltbase.inf"));
            var ownership = records.IndexOf("[OK] Trying to change registry ownership");
            var standard = records.IndexOf("[OK] Trying to kill Sollenix processes");
            // The message argument dumps every record, so a failure shows the order that actually
            // happened.
            Assert.True(secedit >= 0 && secedit < ownership && ownership < standard, string.Join(Environment.NewLine, records));
            // The finishing record must be the very last thing logged.
            Assert.Equal("[OK] Uninstall finished", records.Last());
        }

        [Fact]
        public void GetMsiAuthorPropertyIsEmptyForAFileThatIsNotAnMsiPackage()
        {
            var file = Path.Combine(Scratch.NewWorkingFolder(), "setup.msi");
            File.WriteAllText(file, "not a package");

            // A file that is not an MSI package is expected to give an empty string rather than an
            // exception.
            Assert.Equal(string.Empty, Uninstall.GetMsiAuthorProperty(file));
        }
    }
}
