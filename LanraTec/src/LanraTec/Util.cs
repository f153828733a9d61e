/*
 * Static helpers for taking string suffixes, reading per-user registry options and preparing the
 * local installation. CheckFeStatus drives the installation check. It rewrites the .exe.config of
 * six executables under the install directory recorded in the registry, giving each one assembly
 * binding redirects. It then reads the .NET Framework 4 release number from the 32-bit registry
 * view and opens a download page when that number is too low. Registry and file exceptions are
 * caught and turned into a default value, false, or no action.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using ImportFatturePassiveGUI;


namespace LanraTec
{
    public static class Util
    {
        /// <summary>
        /// Returns the last length characters, treating null as empty. Right("12345", 2) gives
        /// "45", and Right("ab", 5) gives "ab" whole. A negative length makes Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string Right(string str, int length)
        {
            str = (str ?? string.Empty);
            return (str.Length >= length) ? str.Substring(str.Length - length, length) : str;
        }

        /// <summary>
        /// A missing key, a missing value or any exception yields defaultValue; a found value is
        /// returned through ToString, so a DWORD comes back as decimal text.
        /// </summary>
        public static string GetKeyValue(string valueName, string defaultValue = "")
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\SELVARIO\DUE\Options"))
                {
                    // The null-conditional call covers an absent subkey, leaving objRegistryValue
                    // null so the default is returned.
                    object objRegistryValue = key?.GetValue(valueName);
                    if (objRegistryValue != null)
                        return objRegistryValue.ToString();
                }
            }
            catch (Exception)
            {
                return defaultValue;
            }
            return defaultValue;
        }

        /// <summary>
        /// All config files are rewritten first and regardless of outcome; the returned flag
        /// reflects only the framework check.
        /// </summary>
        public static bool CheckFeStatus()
        {
            CheckConfig2bitMainExe("selvario.Main");
            CheckConfig2bitMainExe("Due");
            CheckConfig2bitMainExe("Easypos");
            CheckConfig2bitMainExe("Speedy");
            CheckConfig2bitMainExe("avvioAutomaticoEasyPOS");
            // Only this executable is looked for in a subfolder; the trailing backslash is needed
            // because the path is built by plain concatenation.
            CheckConfig2bitMainExe("SchedulerFatturaElettronica", @"Lib\");


            return CheckFor461OrGreaterDotVersion();
        }

        /// <summary>
        /// A missing Release value converts to 0 and opens the download page; a missing NDP key
        /// makes ndpKey null, and the resulting exception returns false without opening anything.
        /// </summary>
        private static bool CheckFor461OrGreaterDotVersion()
        {
            try
            {
                using (var ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                    .OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
                {
                    bool blnIsPresent = IsFramework461OrGreaterInstalled(Convert.ToInt32(ndpKey.GetValue("Release")));
                    if (!blnIsPresent)
                        Process.Start("https://www.microsoft.com/it-it/download/confirmation.aspx?id=49982");
                    return blnIsPresent;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The result depends on the 394254 threshold alone: every comparison above it returns true
        /// and every one below returns false. So 394802 gives true, and 393295 or 0 gives false.
        /// </summary>
        private static bool IsFramework461OrGreaterInstalled(int releaseKey)
        {
            if (releaseKey >= 461808)
                return true;
            if (releaseKey >= 461308)
                return true;
            if (releaseKey >= 460798)
                return true;
            if (releaseKey >= 394802)
                return true;
            if (releaseKey >= 394254)
                return true;
            if (releaseKey >= 393295)
                return false;
            if (releaseKey >= 393273)
                return false;
            if (releaseKey >= 379893)
                return false;
            return (releaseKey >= 378675) ? false : false;
        }

        /// <summary>
        /// Builds the path as install directory + "\" + subFolder + exeName + ".exe.config". For
        /// example, C:\App with "Lib\" and "X" gives C:\App\Lib\X.exe.config. Any existing file is
        /// replaced whole, so other settings it held are lost. A missing registry key or value
        /// throws and is swallowed, and nothing is written.
        /// </summary>
        public static void CheckConfig2bitMainExe(string exeName, string subFolder = "")
        {
            try
            {
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32)
                    .OpenSubKey(@"Software\SELVARIO\DUE\NSIS"))
                {
                    string strInstallDirectory = key.GetValue("Install_Directory").ToString();
                    if (string.IsNullOrEmpty(subFolder))
                        subFolder = "";
                    string strConfigPath = strInstallDirectory + "\\" + subFolder + exeName + ".exe.config";
                    if (File.Exists(strConfigPath))
                        File.Delete(strConfigPath);

                    // line => chr(13) & chr(10)
                    string strNewLine = System.Environment.NewLine;
                    string strNewConfigFile = "";
                    strNewConfigFile = strNewConfigFile + @"<?xml version=""1.0"" encoding=""utf-8""?>" + strNewLine;
                    strNewConfigFile = strNewConfigFile + @"<configuration>" + strNewLine;
                    strNewConfigFile = strNewConfigFile + @"  <runtime>" + strNewLine;
                    strNewConfigFile = strNewConfigFile + @"    <assemblyBinding xmlns=""urn:schemas-microsoft-com:asm.v1"">" + strNewLine;
                    strNewConfigFile = strNewConfigFile + @"		<dependentAssembly>" + strNewLine;
                    strNewConfigFile = strNewConfigFile + @"		  <assemblyIdentity name=""FluentValidation""" + strNewLine;
                    strNewConfigFile = strNewConfigFile + @"			publicKeyToken=""7de548da2fbae0f0""" + strNewLine;
                    strNewConfigFile = strNewConfigFile + @"			culture=""neutral"" />" + strNewLine;
                    strNewConfigFile = strNewConfigFile + @"		  <bindingRedirect oldVersion=""8.0.0.0"" newVersion=""9.0.0.0"" />" + strNewLine;
                    strNewConfigFile = strNewConfigFile + @"		</dependentAssembly>" + strNewLine;
                    strNewConfigFile = strNewConfigFile + @"		<dependentAssembly>" + strNewLine;
                    strNewConfigFile = strNewConfigFile + @"		  <assemblyIdentity name=""System.ValueTuple""" + strNewLine;
                    strNewConfigFile = strNewConfigFile + @"			publicKeyToken=""cc7b13ffcd2ddd51""" + strNewLine;
                    strNewConfigFile = strNewConfigFile + @"			culture=""neutral"" />" + strNewLine;
                    strNewConfigFile = strNewConfigFile + @"		  <bindingRedirect oldVersion=""0.0.0.0"" newVersion=""4.0.3.0"" />" + strNewLine;
                    strNewConfigFile = strNewConfigFile + @"		</dependentAssembly>" + strNewLine;
                    strNewConfigFile = strNewConfigFile + @"    </assemblyBinding>" + strNewLine;
                    strNewConfigFile = strNewConfigFile + @"  </runtime>" + strNewLine;
                    strNewConfigFile = strNewConfigFile + @"</configuration>" + strNewLine;


                    // WriteAllText without an encoding writes UTF-8 without a byte order mark,
                    // consistent with the declared encoding.
                    File.WriteAllText(strConfigPath, strNewConfigFile);
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
