/*
 * Runs the installer custom actions against SimulatedWindows and checks the effects they leave:
 * printer queues added, removed or replaced, language and config values written, OS version
 * checks, uninstall registry flags and rollback. Sessions are built either empty or with custom
 * action data in the Key=Value form a deferred action receives. The tests therefore cover both
 * explicit values and the defaults taken when none are given.
 */
using Dravonor.Teltetro.PrinterDriver.CustomAction;
using ManagementStandIn;
using Microsoft.Deployment.WindowsInstaller;
using Utils;
using Xunit;

namespace Teltetro.Tests
{
    public class CustomActionsTests
    {
        /// <summary>
        /// An uninstall entry under Installer.UninstallKey; one test marks it as this product by
        /// giving it ServerEvents.AppName as its DisplayName.
        /// </summary>
        private const string UninstallEntry = Installer.UninstallKey + @"\{6E3F1D2A-52B8-4C7E-9A0D-3B1F2C4D5E6F}";

        public CustomActionsTests()
        {
            // xUnit builds a new instance for each test, so this clears whatever printers,
            // registry values and OS version the previous test left behind.
            SimulatedWindows.Reset();
        }

        private static Session InstallSession(string logCollection = "1", string region = "2", string installMode = "1")
        {
            // With the defaults the data reads LogCollection=1;Region=2;InstallMode=1.
            return new Session(new CustomActionData($"LogCollection={logCollection};Region={region};InstallMode={installMode}"));
        }

        [Fact]
        public void AddPrinterAddsQueue()
        {
            Assert.Equal(ActionResult.Success, CustomActions.AddPrinter(new Session()));

            Assert.Equal(new[] { Installer.PrinterName }, SimulatedWindows.Printers);
        }

        [Fact]
        public void RemovePrinterRemovesQueue()
        {
            CustomActions.AddPrinter(new Session());

            Assert.Equal(ActionResult.Success, CustomActions.RemovePrinter(new Session()));

            Assert.Empty(SimulatedWindows.Printers);
        }

        [Fact]
        public void ModifyPrinterLeavesExactlyOneQueue()
        {
            CustomActions.AddPrinter(new Session());

            // Modifying an existing queue must not leave a second queue beside the old one.
            Assert.Equal(ActionResult.Success, CustomActions.ModifyPrinter(new Session()));

            Assert.Single(SimulatedWindows.Printers);
        }

        [Fact]
        public void AddLanguageSetsTenProperties()
        {
            var session = new Session();

            Assert.Equal(ActionResult.Success, CustomActions.AddLanguage(session));

            Assert.Equal("日本語", session["LANGUAGEJP"]);
            Assert.Equal("English", session["LANGUAGEEN"]);
            Assert.Equal("Italiano", session["LANGUAGEITA"]);
            foreach (string property in new[] { "LANGUAGEDE", "LANGUAGEFR", "LANGUAGEESP", "LANGUAGECNT", "LANGUAGEKO", "LANGUAGEENCN", "LANGUAGEPT" })
            {
                // An unset session property reads as an empty string, so NotEmpty proves each of
                // these seven properties was written.
                Assert.NotEmpty(session[property]);
            }
        }

        [Fact]
        public void AddConfigValuesWritesRegionSettings()
        {
            Assert.Equal(ActionResult.Success, CustomActions.AddConfigValues(InstallSession()));

            var configManager = new ConfigManager();
            Assert.True(configManager.GetRegionConfiguration());
            // Region "2" and LogCollection "1" from the custom action data come back once
            // ConfigManager reads the written settings.
            Assert.Equal("2", ConfigManager.RegionData.Region);
            Assert.True(ConfigManager.RegionData.IsLogCollection);
            Assert.NotEmpty(ConfigManager.RegionData.UserId);
            Assert.True(configManager.GetConfiguration());
            // With InstallMode "1" the app config comes out with IsProductLine set; the test
            // without data shows it false.
            Assert.True(ConfigManager.ConfigData.IsProductLine);
        }

        [Fact]
        public void AddConfigValuesWithoutCustomActionDataTakesDefaults()
        {
            var session = new Session();

            Assert.Equal(ActionResult.Success, CustomActions.AddConfigValues(session));

            var configManager = new ConfigManager();
            Assert.True(configManager.GetRegionConfiguration());
            // An empty session has no custom action data keys, so the region falls back to "0" and
            // log collection to off, and the chosen region is logged as Region:0.
            Assert.Equal("0", ConfigManager.RegionData.Region);
            Assert.False(ConfigManager.RegionData.IsLogCollection);
            Assert.Contains("Region:0", session.LogLines);
            Assert.True(configManager.GetConfiguration());
            Assert.False(ConfigManager.ConfigData.IsProductLine);
        }

        [Theory]
        [InlineData("10.0.22631", ActionResult.Success)]
        [InlineData("6.1.7601", ActionResult.Failure)]
        public void CheckInstallerCompatibility(string windowsVersion, ActionResult expected)
        {
            // The action judges the version string: a 10.0 build passes, while 6.1 is refused with
            // Failure.
            SimulatedWindows.OperatingSystemVersion = windowsVersion;

            Assert.Equal(expected, CustomActions.CheckInstallerCompatibility(new Session()));
        }

        [Fact]
        public void UpdateUninstallRegWritesEntry()
        {
            SimulatedWindows.SetRegistryValue(UninstallEntry, "DisplayName", ServerEvents.AppName);
            SimulatedWindows.SetRegistryValue(Installer.UninstallKey + @"\Other", "DisplayName", "Other program");

            // Only the entry whose DisplayName matches ServerEvents.AppName gets NoRepair = 1; the
            // unrelated entry stays without the value.
            Assert.Equal(ActionResult.Success, CustomActions.updateUninstallReg(new Session()));

            Assert.Equal(1u, SimulatedWindows.GetRegistryValue(UninstallEntry, "NoRepair"));
            Assert.Null(SimulatedWindows.GetRegistryValue(Installer.UninstallKey + @"\Other", "NoRepair"));
        }

        [Fact]
        public void RollBackPrinterUndoesAddPrinter()
        {
            CustomActions.AddPrinter(InstallSession());

            // Rollback must remove the queue both when the session carries install data and when
            // it is empty.
            Assert.Equal(ActionResult.Success, CustomActions.RollBackPrinter(InstallSession()));

            Assert.Empty(SimulatedWindows.Printers);
            CustomActions.AddPrinter(new Session());
            Assert.Equal(ActionResult.Success, CustomActions.RollBackPrinter(new Session()));
            Assert.Empty(SimulatedWindows.Printers);
        }
    }
}
