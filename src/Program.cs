using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PropEditor_RemoveApp_WinForms
{
    static class Program
    {
        /// <summary>
        /// Both flags are static and only ever set to true, so a match in either registry view
        /// stays recorded for the rest of the run.
        /// </summary>
        private static bool bIsExist = false;
        private static bool bIsUninstalled = false;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var bRet = IsProgramInstalled();
            // This prints the uninstall result returned by
            // IsProgramInstalled.
            Console.WriteLine("Uninstallation staus:" + bRet.ToString());
        }

        /// <summary>
        /// To check ithe programm is installed or not
        /// </summary>
        /// <returns>true false</returns>
        public static bool IsProgramInstalled()
        {
            // Any exception here ends the whole scan. The
            // result is whatever bIsUninstalled held at that point.
            try
            {
                //Check for both 32 bit and 64 bit
                string[] strPathFor32x64 = { @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall" };
                string[] subKeyApp;
                foreach (string strPath in strPathFor32x64)
                {
                    // The Wow6432Node view is searched first. A hive that cannot be opened is
                    // skipped rather than treated as an error.
                    RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(strPath, false);
                    if (uninstallKey == null)
                        continue;
                    subKeyApp = uninstallKey.GetSubKeyNames();
                    foreach (string appKeyName in subKeyApp)
                    {
                        // Convert.ToString turns a missing value into an empty string, so entries
                        // without a DisplayName never match.
                        Object appDisplayName = Registry.LocalMachine.OpenSubKey(strPath + @"\" + appKeyName).GetValue("DisplayName");
                        Object appDisplayVersion = Registry.LocalMachine.OpenSubKey(strPath + @"\" + appKeyName).GetValue("DisplayVersion");

                        //Check for SSMPropEditor context
                        if (Convert.ToString(appDisplayName).ToUpper().Contains("SSMPROPEDIT"))
                        {
                            //chk for appln plugins in InstallLocation
                            //InstallLocation strInstallLocation = ApplicationPlugins or ""
                            string strInstallLocation = Convert.ToString(Registry.LocalMachine.OpenSubKey(strPath + @"\" + appKeyName).GetValue("InstallLocation"));
                            // Plugin installs are skipped. An empty InstallLocation counts as a
                            // main product install.
                            if (!strInstallLocation.ToUpper().Contains("APPLICATIONPLUGINS"))
                            {
                                bIsExist = true;

                                Console.WriteLine("Installed SSMPropEditor is found- " + appDisplayName);
                                //Check for uninstall string for forcing to silent uninstall
                                string stringUninstMethod = Convert.ToString(Registry.LocalMachine.OpenSubKey(strPath + @"\" + appKeyName).GetValue("UninstallString"));
                                Console.WriteLine("Uninstall string for SSMPropEditor is found- " + stringUninstMethod);

                                //Start comparing
                                var strAppDispVersion = Convert.ToString(appDisplayVersion).Trim();
                                bool bIsOldVersion = false;
                                Version minVersion = new Version("6.1");
                                // A missing DisplayVersion gives an empty string, and the Version
                                // constructor throws on it.
                                // Such an entry is skipped.
                                if (!Version.TryParse(strAppDispVersion, out Version installedVersion))
                                    continue;
                                //result
                                var VersionDiffResult = minVersion.CompareTo(installedVersion);
                                // CompareTo returns 1 only when the installed version is below
                                // 6.1. For example, "5.2" gives 1, while "6.1" and "7.0" fall to
                                // the else branch and are left installed.
                                if (VersionDiffResult == 1)
                                {
                                    bIsOldVersion = true;
                                    try
                                    {
                                        // The prefix check is case-insensitive, so "MsiExec.exe
                                        // /X{...}" qualifies.
                                        if (!string.IsNullOrEmpty(stringUninstMethod) && stringUninstMethod.ToUpper().Trim().StartsWith("MSIEXEC.EXE") && stringUninstMethod.Contains('{'))
                                        {
                                            // Everything from the first brace onward is kept. For
                                            // example, "MsiExec.exe /X{ABC}" becomes "{ABC}".
                                            stringUninstMethod = stringUninstMethod.Trim().Substring(stringUninstMethod.Trim().IndexOf('{'));
                                            bIsUninstalled = RunUninstallMSI(stringUninstMethod, "GUID", bIsOldVersion);
                                        }
                                        else if (!string.IsNullOrEmpty(stringUninstMethod) && stringUninstMethod.Contains('"'))
                                        {
                                            // A leading quoted path is taken out of its quotes, and
                                            // what follows the closing quote is kept as the
                                            // uninstaller's arguments.
                                            string strArguments = "";
                                            if (stringUninstMethod.StartsWith("\""))
                                            {
                                                string[] strParts = stringUninstMethod.Split(new[] { '"' }, 3);
                                                stringUninstMethod = strParts[1].Trim();
                                                strArguments = strParts.Length > 2 ? strParts[2].Trim() : "";
                                            }

                                            // The path is re-quoted only when it is
                                            // an existing file, so a path with spaces stays a
                                            // single token.
                                            if (File.Exists(stringUninstMethod)) //for paths with space coming
                                            {
                                                stringUninstMethod = Convert.ToString(stringUninstMethod).Trim();
                                                stringUninstMethod = '"' + stringUninstMethod + '"';
                                            }
                                            bIsUninstalled = RunUninstallMSI(stringUninstMethod, "LOCATION", bIsOldVersion, strArguments);
                                        }
                                        else
                                        {
                                            // With no usable uninstall string, the registry key
                                            // name, an MSI install's product code, is uninstalled.
                                            stringUninstMethod = Convert.ToString(appKeyName).Trim();
                                            bIsUninstalled = RunUninstallMSI(stringUninstMethod, "GUID", false);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                else
                                {
                                    //EXSISTING version
                                    bIsOldVersion = false;
                                }
                            }
                        }
                    }
                    uninstallKey.Close();
                }
            }
            catch (Exception)
            {
            }
            return bIsUninstalled;
        }

        /// <summary>
        /// To Run unistall process
        /// </summary>
        /// <param name="strProductCodeOrPath"></param>
        /// <param name="bInteractive"></param>
        /// <param name="strArguments">the arguments for a LOCATION uninstaller</param>
        /// <returns></returns>
        public static bool RunUninstallMSI(string strProductCodeOrPath, string strType = "", bool bInteractive = false, string strArguments = "")
        {
            try
            {
                Console.WriteLine("Starting to uninstall application");
                ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
                
                // strType chooses how strProductCodeOrPath is interpreted: as a product code for msiexec, or as
                // an executable path. Any other non-empty value leaves psi with no file name, so
                // Process.Start throws.
                if (strType.ToUpper().Trim() == "GUID")
                {
                    if (bInteractive)
                        psi = new System.Diagnostics.ProcessStartInfo("cmd.exe", string.Format("/c msiexec.exe /x {0}", strProductCodeOrPath));
                    else
                        psi = new System.Diagnostics.ProcessStartInfo("cmd.exe", string.Format(@"/c start /MIN /wait msiexec.exe /x {0} /quiet", strProductCodeOrPath));
                }
                else if (strType.ToUpper().Trim() == "LOCATION")
                {
                    if (bInteractive)
                        psi = new System.Diagnostics.ProcessStartInfo(strProductCodeOrPath, strArguments);
                    else
                        psi = new System.Diagnostics.ProcessStartInfo(strProductCodeOrPath, "/SILENT");
                }
                else if (string.IsNullOrEmpty(strType))
                    psi = new System.Diagnostics.ProcessStartInfo(strProductCodeOrPath);


                psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                // Shell execution is turned off so that CreateNoWindow takes effect.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;

                var proc = Process.Start(psi);
                // This blocks until the uninstaller exits. Exit codes other than 0 and 3010 (msiexec's
                // done, restart needed) are reported as a problem.
                proc.WaitForExit();
                if (proc.ExitCode != 0 && proc.ExitCode != 3010)
                    throw new Exception("Uninstaller exit code " + proc.ExitCode);
                Console.WriteLine("Application uninstalled successfully!");
                return true;
            }
            catch (Exception)
            {
                Console.WriteLine("There was a problem uninstalling the application!");
                return false;
            }
        }

    }
}
