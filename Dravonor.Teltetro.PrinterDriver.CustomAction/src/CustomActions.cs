/*
 * Windows Installer custom actions that each log a start message, build a fresh Installer, hand
 * the work to one of its methods and turn the outcome into an ActionResult. No state is kept
 * between actions, since every call creates its own Installer. Any exception is caught, its
 * message is logged and Failure is returned, so a thrown error and a false result end the same
 * way. Two actions read CustomActionData, and one writes session properties for the language
 * choices.
 */
namespace Dravonor.Teltetro.PrinterDriver.CustomAction
{
    using Microsoft.Deployment.WindowsInstaller;
    using System;

    public class CustomActions
    {
        /// <summary>
        /// Returns Success only when InstallPrinter returns true; a false result skips the success
        /// log and falls through to the Failure at the end.
        /// </summary>
        [CustomAction]
        public static ActionResult AddPrinter(Session session)
        {
            session.Log("Begin InstallPrinter");
            try
            {
                if (new Installer().InstallPrinter())
                {
                    session.Log("CustomAction InstallPrinter Success: ");
                    return ActionResult.Success;
                }
            }
            catch (Exception exception)
            {
                session.Log("CustomAction InstallPrinter failed: " + exception.Message);
                return ActionResult.Failure;
            }
            return ActionResult.Failure;
        }

        /// <summary>
        /// There is no result to check here: any UpdateReg call that does not throw counts as
        /// Success, and no success message is logged.
        /// </summary>
        [CustomAction]
        public static ActionResult updateUninstallReg(Session session)
        {
            session.Log("Begin updateUninstallReg");
            try
            {
                new Installer().UpdateReg();
                return ActionResult.Success;
            }
            catch (Exception exception)
            {
                session.Log("CustomAction updateUninstallReg failed: " + exception.Message);
                return ActionResult.Failure;
            }
        }

        [CustomAction]
        public static ActionResult ModifyPrinter(Session session)
        {
            session.Log("Begin ModifyPrinter");
            try
            {
                // RepairPrinter runs before InstallPrinter on the same instance. Only
                // InstallPrinter's return value decides the result; RepairPrinter can change it
                // only by throwing.
                Installer installer = new Installer();
                installer.RepairPrinter();
                if (installer.InstallPrinter())
                {
                    session.Log("CustomAction ModifyPrinter Success: ");
                    return ActionResult.Success;
                }
            }
            catch (Exception exception)
            {
                session.Log("CustomAction ModifyPrinter failed: " + exception.Message);
                return ActionResult.Failure;
            }
            return ActionResult.Failure;
        }

        /// <summary>
        /// Follows AddPrinter but calls UninstallPrinter; a false result returns Failure with no
        /// failure message in the log.
        /// </summary>
        [CustomAction]
        public static ActionResult RemovePrinter(Session session)
        {
            session.Log("Begin Uninstall Printer");
            try
            {
                if (new Installer().UninstallPrinter())
                {
                    session.Log("CustomAction UninstallPrinter Success: ");
                    return ActionResult.Success;
                }
            }
            catch (Exception exception)
            {
                session.Log("CustomAction UninstallPrinter failed: " + exception.Message);
                return ActionResult.Failure;
            }
            return ActionResult.Failure;
        }

        [CustomAction]
        public static ActionResult AddLanguage(Session session)
        {
            session.Log("Begin AddLanguage");
            try
            {
                Installer installer = new Installer();
                // The array is read by fixed position, so it must hold at least ten names in this
                // order. A shorter array throws IndexOutOfRangeException and the catch returns
                // Failure, but properties set before that stay set; with five names, LANGUAGEJP
                // through LANGUAGEESP are filled.
                string[] languageNames = installer.AddLanguageToComboBox();
                session["LANGUAGEJP"] = languageNames[0];
                session["LANGUAGEEN"] = languageNames[1];
                session["LANGUAGEDE"] = languageNames[2];
                session["LANGUAGEFR"] = languageNames[3];
                session["LANGUAGEESP"] = languageNames[4];
                session["LANGUAGECNT"] = languageNames[5];
                session["LANGUAGEKO"] = languageNames[6];
                session["LANGUAGEENCN"] = languageNames[7];
                session["LANGUAGEPT"] = languageNames[8];
                session["LANGUAGEITA"] = languageNames[9];
                session.Log("CustomAction AddLanguage Success: ");
                return ActionResult.Success;
            }
            catch (Exception exception)
            {
                session.Log("CustomAction AddLanguage failed: " + exception.Message);
                return ActionResult.Failure;
            }
        }

        [CustomAction]
        public static ActionResult CheckInstallerCompatibility(Session session)
        {
            session.Log("Begin CheckInstallerCompatibility");
            try
            {
                // A false result returns Failure without a log entry, and success is not logged
                // either, so only exceptions leave a trace beyond the Begin line.
                if (new Installer().CheckCompatibility())
                {
                    return ActionResult.Success;
                }
            }
            catch (Exception exception)
            {
                session.Log("CustomAction CheckInstallerCompatibility failed: " + exception.Message);
                return ActionResult.Failure;
            }
            return ActionResult.Failure;
        }

        [CustomAction]
        public static ActionResult AddConfigValues(Session session)
        {
            session.Log("Begin AddConfigValues");
            try
            {
                // With no CustomActionData or no LogCollection key, the defaults stand: log
                // collection off, region "0" and an empty install mode.
                CustomActionData customActionData = session.CustomActionData;
                string logCollection = "0";
                string region = "0";
                string installMode = "";
                if (customActionData != null && customActionData.ContainsKey("LogCollection"))
                {
                    logCollection = customActionData["LogCollection"];
                    // Region and InstallMode are read only when LogCollection is present; data
                    // holding only Region=2 still passes region "0".
                    if (customActionData.ContainsKey("Region"))
                    {
                        region = customActionData["Region"];
                    }
                    if (customActionData.ContainsKey("InstallMode"))
                    {
                        installMode = customActionData["InstallMode"];
                    }
                }
                // Only the exact string "1" turns log collection on; "true" or " 1" count as off.
                bool isLogCollection = logCollection == "1";
                session.Log("Region:" + region);
                if (new Installer().AddAllConfig(region, isLogCollection, installMode))
                {
                    session.Log("CustomAction AddConfigValues Success: ");
                    return ActionResult.Success;
                }
            }
            catch (Exception exception)
            {
                session.Log("CustomAction AddConfigValues failed: " + exception.Message);
                return ActionResult.Failure;
            }
            return ActionResult.Failure;
        }

        [CustomAction]
        public static ActionResult RollBackPrinter(Session session)
        {
            session.Log("Begin RollBackPrinter Printer");
            try
            {
                Installer installer = new Installer();
                // Parsed like AddConfigValues but without InstallMode, and LogCollection is passed
                // on as the raw string rather than a bool.
                CustomActionData customActionData = session.CustomActionData;
                string logCollection = "0";
                string region = "0";
                if (customActionData != null && customActionData.ContainsKey("LogCollection"))
                {
                    logCollection = customActionData["LogCollection"];
                    if (customActionData.ContainsKey("Region"))
                    {
                        region = customActionData["Region"];
                    }
                }
                // No return value is checked, so the action reports Success whenever
                // PerformRollbackActionItem does not throw.
                installer.PerformRollbackActionItem(logCollection, region);
                session.Log("CustomAction RollBackPrinter Success: ");
            }
            catch (Exception exception)
            {
                session.Log("CustomAction RollBackPrinter failed: " + exception.Message);
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }
    }
}
