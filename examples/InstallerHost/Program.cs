// What the Windows Installer does with the printer driver's custom actions: it hands each action
// a session with the install's properties and custom action data, in the order of an install, a
// modify and an uninstall. Windows is the simulated one of the WMI stand-in (stubs/SystemManagement).
//
// Usage: InstallerHost [LogCollection (0 or 1)] [Region (0 to 3)] [InstallMode]
using System;
using Dravonor.Teltetro.PrinterDriver.CustomAction;
using ManagementStandIn;
using Microsoft.Deployment.WindowsInstaller;

namespace InstallerHost
{
    public static class Program
    {
        private const string ProductCode = "{6E3F1D2A-52B8-4C7E-9A0D-3B1F2C4D5E6F}";

        public static int Main(string[] args)
        {
            string data = $"LogCollection={Argument(args, 0, "1")};Region={Argument(args, 1, "0")};InstallMode={Argument(args, 2, "1")}";
            bool allSucceeded = true;

            Console.WriteLine("== Install");
            allSucceeded &= Run("CheckInstallerCompatibility", CustomActions.CheckInstallerCompatibility, null);
            allSucceeded &= Run("AddLanguage", CustomActions.AddLanguage, null);
            allSucceeded &= Run("AddPrinter", CustomActions.AddPrinter, data);
            allSucceeded &= Run("AddConfigValues", CustomActions.AddConfigValues, data);
            // The Windows Installer registers the product's uninstall entry before the last actions run.
            SimulatedWindows.SetRegistryValue(Installer.UninstallKey + "\\" + ProductCode, "DisplayName", Utils.ServerEvents.AppName);
            allSucceeded &= Run("updateUninstallReg", CustomActions.updateUninstallReg, null);
            Console.WriteLine($"Uninstall entry NoRepair: {SimulatedWindows.GetRegistryValue(Installer.UninstallKey + "\\" + ProductCode, "NoRepair")}");
            Console.WriteLine($"Printers: {string.Join(", ", SimulatedWindows.Printers)}");

            Console.WriteLine("== Modify");
            allSucceeded &= Run("ModifyPrinter", CustomActions.ModifyPrinter, data);
            Console.WriteLine($"Printers: {string.Join(", ", SimulatedWindows.Printers)}");

            Console.WriteLine("== Uninstall");
            allSucceeded &= Run("RemovePrinter", CustomActions.RemovePrinter, null);
            Console.WriteLine($"Printers: {(SimulatedWindows.Printers.Count == 0 ? "none" : string.Join(", ", SimulatedWindows.Printers))}");

            return allSucceeded ? 0 : 1;
        }

        private static string Argument(string[] args, int index, string defaultValue)
        {
            return args.Length > index ? args[index] : defaultValue;
        }

        private static bool Run(string name, Func<Session, ActionResult> action, string customActionData)
        {
            var session = new Session(customActionData == null ? null : new CustomActionData(customActionData));
            ActionResult result = action(session);
            Console.WriteLine($"{name}: {result}");
            foreach (string line in session.LogLines)
            {
                Console.WriteLine($"  log: {line}");
            }
            if (name == "AddLanguage")
            {
                Console.WriteLine($"  languages: {session["LANGUAGEJP"]}, {session["LANGUAGEEN"]}, {session["LANGUAGEDE"]}, {session["LANGUAGEFR"]}, {session["LANGUAGEESP"]}, " +
                    $"{session["LANGUAGECNT"]}, {session["LANGUAGEKO"]}, {session["LANGUAGEENCN"]}, {session["LANGUAGEPT"]}, {session["LANGUAGEITA"]}");
            }
            return result == ActionResult.Success;
        }
    }
}
