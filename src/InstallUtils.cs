/*
 * Carries out each install and uninstall step as a separate method that logs through LogUtil and
 * returns false instead of throwing. Static fields fix three locations: the folder of the running
 * executable, which holds the bundled 1.cab; an extraction folder beneath it; and the module
 * folder under Program Files. The bitness check decides both the Program Files path and the
 * Wow6432Node registry prefix. Install steps depend on their order: the cab is extracted, its
 * files are copied to the module folder and the assembly cache, the embedded .reg file is stamped
 * with the copied HPAsset.exe version and imported, and SysID is written into the imported key.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;
using System.Security.Principal;

namespace ACLMInstaller
{
    class InstallUtils
    {
        /// <summary>
        /// Directory of the running executable; the cab file is looked for here. BaseDirectory ends
        /// in a path separator, which is why extractedFilesDir appends its folder name without one.
        /// </summary>
        internal static string tempDir = AppDomain.CurrentDomain.BaseDirectory;
        internal static string extractedFilesDir = tempDir + @"ACLMExtractedFiles\";
        /// <summary>
        /// Evaluated once at type initialisation through the programFilesPath property, so the
        /// bitness check runs at that moment. DeleteProgramFiles removes this whole folder, while
        /// MoveInstallerToModuleFolder targets its parent Modules folder.
        /// </summary>
        internal static string programsFileDir = programFilesPath + @"\MellaDor\IXVEVO Support Solutions\Modules\ActiveCheck\";

        private static string m_progFilesPath = null;
        internal static string programFilesPath
        {
            get
            {
                if (m_progFilesPath == null)
                {
                    // Computed on first read and then cached. When is64Bit is true, " (x86)" is
                    // appended to the folder the system returns, so "Program Files" becomes
                    // "Program Files (x86)"; otherwise the returned folder is used unchanged.
                    m_progFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + (InstallUtils.is64Bit ? " (x86)" : "");
                }
                return m_progFilesPath;
            }
        }

        /// <summary>
        /// the reg prefix for the different OS platforms, to be used in OpenSubKey method
        /// </summary>
        private static string m_str64RegPath = null;
        internal static string str64RegPath
        {
            get
            {
                if (m_str64RegPath == null)
                {
                    // Cached on first read. The prefix ends in a backslash on 64-bit and is empty
                    // otherwise, so callers can splice it straight after SOFTWARE\. That gives
                    // SOFTWARE\Wow6432Node\MellaDor\CPSS8 or SOFTWARE\MellaDor\CPSS8.
                    m_str64RegPath = InstallUtils.is64Bit ? @"Wow6432Node\" : "";
                }
                return m_str64RegPath;
            }
        }

        /// <summary>
        /// Installs the two extracted service assemblies into the assembly cache through DeployGAC.
        /// The two return codes are added, and only a sum below 1 counts as success: 0 and 0 gives
        /// 0 and succeeds, while 0 and 1 gives 1 and fails. Both installs are attempted even when
        /// the first returns a nonzero code, and an exception from either becomes false.
        /// </summary>
        internal bool CopyFilesGac()
        {
            try
            {
                //install the files to GAC
                LogUtil.LogMsg("Copying files to GAC");
                DeployGAC DGTest = new DeployGAC();

                if ((DGTest.InstallFileToGac(extractedFilesDir + "IXVEVO.ActiveCheckLocalMode.ServiceFacade.dll") +
                            DGTest.InstallFileToGac(extractedFilesDir + "IXVEVO.ActiveCheckLocalMode.SessionManager.dll")) < 1)
                {
                    LogUtil.LogMsg("Succesfully copied files to GAC");
                    return true;
                }
                else
                {
                    LogUtil.LogErr("Error copying files to GAC");
                    return false;
                }
            }
            catch (Exception Ex)
            {
                LogUtil.LogErr("Error copying files to GAC -- " + Ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Mirrors CopyFilesGac. It removes the same two assemblies by simple name, without the
        /// .dll extension, and applies the same sum-below-1 rule to the two return codes.
        /// </summary>
        internal bool DeleteFilesGac()
        {
            try
            {
                LogUtil.LogMsg("Deleting files in GAC");

                DeployGAC DGTest = new DeployGAC();

                if ((DGTest.UninstallFileFromGac("IXVEVO.ActiveCheckLocalMode.ServiceFacade") +
                        DGTest.UninstallFileFromGac("IXVEVO.ActiveCheckLocalMode.SessionManager")) < 1)
                {
                    LogUtil.LogMsg("Succesfully deleted files in GAC");
                    return true;
                }
                else
                {
                    LogUtil.LogErr("Error deleting files in GAC");
                    return false;
                }
            }
            catch (Exception Ex)
            {
                LogUtil.LogErr("Error deleting files in GAC -- " + Ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies a fixed list of files from the extraction folder into the module folder, creating
        /// the folder when it is absent and overwriting existing copies.
        /// </summary>
        internal bool CopyFilesProgramFiles()
        {
            try
            {
                //create the program file dir
                if (!Directory.Exists(programsFileDir))
                {
                    Directory.CreateDirectory(programsFileDir);
                }

                //copy the files to program file dir
                LogUtil.LogMsg("Copying files to: " + programsFileDir);

                // Every name must be present in the extracted cab. The first missing or locked
                // file makes File.Copy throw, which ends the loop and returns false, and the files
                // copied before it stay in place.
                string[] fileNames = {"HPAsset.exe", "HPDObject.exe", "IXVEVO.ActiveCheckLocalMode.Ccl.dll"
                                         ,"IXVEVO.ActiveCheckLocalMode.SharedObjects.dll", "IXVEVO.ActiveCheckLocalMode.UpdateEngine.dll"
                                         ,"IXVEVO.ActiveCheckLocalMode.DetectEngine.dll", "ICSharpCode.SharpZipLib.dll"
                                         ,"zlibvc.dll", "DScan32.dll", "ActiveCheck.config", "XMLConfig_round2light.ini", "XMLConfig_SYSID.ini" };

                for (int i = 0; i < fileNames.Length; i++)
                {
                    // This check only logs; the copy below is attempted whether or not the file is
                    // there.
                    if (File.Exists(extractedFilesDir + fileNames[i]))
                    {
                        LogUtil.LogMsg("File exists: " + extractedFilesDir + fileNames[i]);
                    }

                    LogUtil.LogMsg(string.Format("copy file from {0} to {1}", extractedFilesDir + fileNames[i], programsFileDir + fileNames[i]));
                    File.Copy(extractedFilesDir + fileNames[i], programsFileDir + fileNames[i], true);
                    LogUtil.LogMsg("copy file finished.");
                }

                LogUtil.LogMsg("Succesfully copied files to: " + programsFileDir);
            }
            catch (Exception Ex)
            {
                LogUtil.LogErr("Error copying files to: " + programsFileDir + " -- " + Ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes the module folder recursively, including anything else placed inside it. A
        /// folder that is already absent counts as success.
        /// </summary>
        internal bool DeleteProgramFiles()
        {
            try
            {
                LogUtil.LogMsg("Deleting files in: " + programsFileDir);
                if (Directory.Exists(programsFileDir))
                {
                    Directory.Delete(programsFileDir, true);
                }
                LogUtil.LogMsg("Succesfully deleted files in: " + programsFileDir);
            }
            catch (Exception Ex)
            {
                LogUtil.LogErr("Error deleting files in: " + programsFileDir + " -- " + Ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Imports registry settings from an .reg file embedded in the executable. It must run
        /// after CopyFilesProgramFiles, because the version stamped into the file is read from the
        /// copied HPAsset.exe; if that file is missing, the call throws and the method returns
        /// false.
        /// </summary>
        internal bool ExtractRegistry()
        {
            try
            {
                LogUtil.LogMsg("Creating registry keys");

                string regFile = "";

                if (is64Bit)
                {
                    LogUtil.LogMsg("current system is 64-bit system, using the 64-bit reg file");
                    regFile = "ACLMInstaller.ACLMRegistry64.reg";
                }
                else
                {
                    LogUtil.LogMsg("current system is 32-bit system, using the 32-bit reg file");
                    regFile = "ACLMInstaller.ACLMRegistry32.reg";
                }

                // A resource name not present in the assembly yields a null stream, so the
                // StreamReader constructor throws and control reaches the catch below.
                using (Stream stmReg = Assembly.GetExecutingAssembly().GetManifestResourceStream(regFile))
                {
                    using (StreamReader rdrReg = new StreamReader(stmReg, System.Text.Encoding.UTF8))
                    {
                        //tweak the reg file with the current install file version
                        string hpasset_fileName = programsFileDir + "HPAsset.exe";
                        FileVersionInfo hpassetVersion = FileVersionInfo.GetVersionInfo(hpasset_fileName);
                        string version = hpassetVersion.FileVersion;
                        string content = rdrReg.ReadToEnd();
                        content = content.Replace("\"Version\"=\"0.0.0.0\"", "\"Version\"=\"" + version + "\"");
                        File.WriteAllText(extractedFilesDir + "ACLMRegistry.reg", content);
                    }
                }

                // The /s switch makes regedit import without prompting, and the call blocks until
                // regedit exits. Its exit code is not read, so only a failure to start regedit
                // makes this method return false.
                ProcessStartInfo psi = new ProcessStartInfo(@"regedit.exe");
                psi.Arguments = @"/s " + "\"" + extractedFilesDir + @"ACLMRegistry.reg" + "\"";
                Process proceLoadRegistry = Process.Start(psi);
                proceLoadRegistry.WaitForExit();
                proceLoadRegistry.Close();

                LogUtil.LogMsg("Successfully created registry keys");
            }
            catch (Exception Ex)
            {
                LogUtil.LogErr("Error creating registry keys -- " + Ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the board identifier from WMI into the ActiveCheck key that ExtractRegistry
        /// imported, so it must run after that import. If GetWMIProperties fails, the method
        /// returns false without touching the registry. Only SysID is written; sys.ProductLine is
        /// not stored.
        /// </summary>
        internal bool SetRegistryValues()
        {
            try
            {
                SystemSettings sys = new SystemSettings();
                if (sys.GetWMIProperties())
                {
                    LogUtil.LogMsg("Setting registry key values for ProductLine and SysId");
                    // Opened writable because SetValue needs write access. If the key is absent,
                    // OpenSubKey returns null and the SetValue call below throws, which the catch
                    // turns into false.
                    RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + str64RegPath + "MellaDor\\CPSS8\\ActiveCheck", true);
                    key.SetValue("SysID", sys.SysId);
                    key.Close();
                    LogUtil.LogMsg("Successfully set registry key values for ProductLine and SysId");
                    return true;
                }
                else return false;
            }
            catch (Exception Ex)
            {
                LogUtil.LogErr("Error setting registry key values for ProductLine and SysId -- " + Ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes the vendor CPSS8 key with all its subkeys, ActiveCheck included.
        /// DeleteSubKeyTree throws when the key does not exist, so uninstalling on a machine
        /// without it logs an error and returns false.
        /// </summary>
        internal bool DeleteRegistry()
        {
            //remove the all the registeries
            try
            {
                LogUtil.LogMsg("Deleting registry keys");
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\" + str64RegPath + "MellaDor\\CPSS8");
                LogUtil.LogMsg("Successfully deleted registry keys");
            }
            catch (Exception Ex)
            {
                LogUtil.LogErr("Error deleting registry keys -- " + Ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// First install step: unpacks 1.cab from the executable's folder into extractedFilesDir,
        /// which every later step reads from. A missing cab returns false before any folder is
        /// created.
        /// </summary>
        internal bool ExtractAllCab()
        {
            try
            {
                LogUtil.LogMsg("Extracting cab file to: " + extractedFilesDir);

                if (!File.Exists(tempDir + @"\1.cab"))
                {
                    LogUtil.LogErr("Cab file does not exist: " + tempDir + @"\1.cab");
                    return false;
                }

                //create cab extraction folder if one doesn't exist.
                if (!Directory.Exists(extractedFilesDir))
                {
                    LogUtil.LogMsg("Creating extraction folder : " + extractedFilesDir);
                    Directory.CreateDirectory(extractedFilesDir);
                }
                CabHelper.Extract(tempDir + @"\1.cab", extractedFilesDir);

                LogUtil.LogMsg("Success extracting cab file to: " + extractedFilesDir);
            }
            catch (Exception Ex)
            {
                LogUtil.LogErr("Error extracting cab file to: " + extractedFilesDir + " -- " + Ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes the extraction folder with everything in it, including the stamped
        /// ACLMRegistry.reg. Main calls this even after a failed install step.
        /// </summary>
        internal bool DeleteExtractedFiles()
        {
            try
            {
                LogUtil.LogMsg("Deleting extracted files from 1.cab in: " + extractedFilesDir);
                if (Directory.Exists(extractedFilesDir))
                {
                    Directory.Delete(extractedFilesDir, true);
                }
                LogUtil.LogMsg("Succesfully deleted files in: " + extractedFilesDir);
            }
            catch (Exception Ex)
            {
                LogUtil.LogErr("Error deleting files in: " + extractedFilesDir + " -- " + Ex.Message);
                return false;
            }
            return true;
        }

        //clean up the installer copy in temp dir, and save the latest one to ACLM folder
        internal bool MoveInstallerToModuleFolder(string fileName)
        {
            // Ret stays false unless the copy actually runs. A missing source file, a missing
            // Modules folder, or a target path equal to the source all return false without
            // logging an error.
            bool Ret = false;
            try
            {
                string strInstallerPath = System.IO.Path.Combine(InstallUtils.tempDir, fileName);
                LogUtil.LogMsg("MoveInstallerToModuleFolder:: source file: " + strInstallerPath);
                if (File.Exists(strInstallerPath))
                {
                    string targetModuleDir = programFilesPath + "\\MellaDor\\IXVEVO Support Solutions\\Modules\\";
                    // Only the parent Modules folder is checked, not the ActiveCheck subfolder,
                    // and this method never creates the folder.
                    if (Directory.Exists(targetModuleDir))
                    {
                        LogUtil.LogMsg("MoveInstallerToModuleFolder:: target folder exists: " + targetModuleDir);
                        // The two paths are compared as plain strings, so the same file reached
                        // through a differently cased path is not treated as identical.
                        string targetInstallerPath = System.IO.Path.Combine(targetModuleDir, fileName);
                        //do NOT copy the installer if it's already in the module folder
                        if (targetInstallerPath != strInstallerPath)
                        {
                            if (File.Exists(targetInstallerPath))
                            {
                                LogUtil.LogMsg("MoveInstallerToModuleFolder:: the file exists in the target folder, so delete it first.");
                                // The existing copy is deleted first because File.Copy without the
                                // overwrite argument throws when the target exists.
                                File.Delete(targetInstallerPath);
                            }

                            LogUtil.LogMsg("MoveInstallerToModuleFolder:: start to copy file");
                            File.Copy(strInstallerPath, targetInstallerPath);
                            LogUtil.LogMsg("MoveInstallerToModuleFolder:: finished copy file");
                            Ret = true;
                        }
                    }
                }
            }
            catch (System.Exception Ex)
            {
                // Logged with LogMsg, so unlike the other methods no stack trace is added.
                LogUtil.LogMsg("Error in MoveInstallerToModuleFolder: " + Ex.Message);
                Ret = false;
            }

            return Ret;
        }

        //uninstall/remove target product
        internal void remProduct(string strProductCode)
        {
            try
            {
                // Runs msiexec /x with the product code and /qn, which removes the product without
                // any user interface, and waits for it to finish. The exit code is not read and
                // exceptions are only logged, so callers cannot tell whether the product was
                // present or was removed.
                Process proc = new Process();
                ProcessStartInfo info = new ProcessStartInfo();
                string strWindir = Environment.GetEnvironmentVariable("windir");
                info.FileName = strWindir + @"\system32\msiexec.exe";
                info.Arguments = "/x " + strProductCode + " /qn";
                info.WindowStyle = ProcessWindowStyle.Hidden;
                info.CreateNoWindow = true;
                proc.StartInfo = info;
                proc.Start();
                proc.WaitForExit();
                proc.Close();
            }
            catch (Exception e)
            {
                LogUtil.LogErr(string.Format("Exception occurred when trying to remove product {0}, the exception message is {1}", strProductCode, e.Message));
            }
        }

        internal bool RemoveOldAclmVersions()
        {
            try
            {
                // Removes four product codes one after another, each blocking until its msiexec
                // exits, then the vendor CPSS8 registry tree, then one leftover entry under
                // HKEY_CLASSES_ROOT\Installer\Products. Failures in the first two parts are
                // absorbed, so false comes back only from an exception in the final registry scan.
                LogUtil.LogMsg("Removing possible old version aclm");

                remProduct("{669D4A35-146B-4314-89F1-1AC3D7B88367}");

                remProduct("{254C37AA-6B72-4300-84F6-98A82419187E}");

                remProduct("{228C6B46-64E2-404E-898A-EF0830603EF4}");

                remProduct("{6F340107-F9AA-47C6-B54C-C3A19F11553F}");

                //there may be some ACLM registry entry/files left from minor upgrade, this will cause minor upgrade to fail, so remove
                //all the registry entry/files related to ACLM
                removeRemainingACLMFilesAndRegEntries();

                //sometimes after the program is removed, there will be a registry key left under userdata\production\products
                RegistryKey wiUserDataProducts = Registry.ClassesRoot.OpenSubKey(@"Installer\Products", true);
                // OpenSubKey returns null when Installer\Products does not exist, and the scan is
                // then skipped.
                if (wiUserDataProducts != null)
                {
                    string[] userDataProudctKeys = wiUserDataProducts.GetSubKeyNames();
                    if (userDataProudctKeys != null && userDataProudctKeys.Length > 0)
                    {
                        // Each subkey name is compared exactly and case-sensitively against one
                        // fixed name. A failed deletion of that key is logged and the scan carries
                        // on.
                        foreach (string aProductKey in userDataProudctKeys)
                        {
                            //check if it is used by ACLM
                            if (string.Compare("701043F6AA9F6C745BC43C1AF91155F3", aProductKey) == 0)
                            {
                                try 
                                {
                                    LogUtil.LogMsg("removing the left ACLM registry key 701043F6AA9F6C745BC43C1AF91155F3");
                                    wiUserDataProducts.DeleteSubKeyTree(aProductKey);
                                }
                                catch (Exception e)
                                {
                                    LogUtil.LogErr("exception when trying to remove the ACLM left registry key: " + e.Message);
                                    //just log the error, do NOT fail the method because of this exception
                                }
                            }
                        }
                    }
                    wiUserDataProducts.Close();
                }
            }
            catch (Exception e)
            {
                LogUtil.LogErr("exception in RemoveOldAclmVersions: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Treats the system as 64-bit when notepad.exe exists in the SysWOW64 folder. This check
        /// reads the file system on every access and is not cached itself; programFilesPath and
        /// str64RegPath cache what they derive from it.
        /// </summary>
        internal static bool is64Bit
        {
            get
            {
                // Looks in the Windows folder that windir names, whichever drive or folder it is on.
                if (File.Exists(Environment.GetEnvironmentVariable("windir") + "\\syswow64\\notepad.exe"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Deletes the vendor CPSS8 tree only if it can be opened, so an absent key is not an error
        /// here, unlike in DeleteRegistry. The read-only handle is closed before DeleteSubKeyTree
        /// runs, and any exception is logged but not passed to the caller.
        /// </summary>
        internal void removeRemainingACLMFilesAndRegEntries()
        {
            try
            {
                RegistryKey cpss8Key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + str64RegPath + "MellaDor\\CPSS8");
                if (cpss8Key != null)
                {
                    cpss8Key.Close();
                    Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\" + str64RegPath + "MellaDor\\CPSS8");
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogErr(string.Format("exception in method removeRemainingACLMFilesAndRegEntries: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Recursive delete that never throws. Each directory entry is recursed into first and then
        /// deleted; an entry that cannot be deleted has its attributes reset to Normal, which
        /// clears a read-only flag, and is tried once more. Failures at the entry, loop or outer
        /// level are all swallowed, and the directory itself is finally deleted recursively.
        /// </summary>
        internal static void deleteFilesRecursively(string strPath)
        {
            //delete the directory/files recursively
            try
            {
                //create the directory object info
                DirectoryInfo dirInfo = new DirectoryInfo(strPath);
                //create an object info along with that directory to access the sub directories and files if any in the given directory 
                FileSystemInfo[] fileSysInfo = dirInfo.GetFileSystemInfos();
                try
                {
                    //Loop through each object and check if it is directory, if yes then recursively the function will call itself or if file then delete 
                    for (int i = 0; i < fileSysInfo.Length; i++)
                    {
                        // Subdirectories are emptied before Delete is called on them, because
                        // DirectoryInfo.Delete without true throws on a non-empty directory.
                        if ((fileSysInfo[i].Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                        {
                            deleteFilesRecursively(fileSysInfo[i].FullName);
                        }
                        try
                        {
                            fileSysInfo[i].Delete();
                        }
                        catch
                        {
                            try
                            {
                                File.SetAttributes(fileSysInfo[i].FullName, FileAttributes.Normal);
                                fileSysInfo[i].Delete();
                            }
                            catch
                            {
                                //just ignore the exception because we only try our best to remove all the dirs/files
                            }
                        }
                    }
                }
                catch
                {
                    //just ignore the exception because we only try our best to remove all the dirs/files
                }

                //after removing all the files under that dir, remove the directory itself
                dirInfo.Delete(true);
            }
            catch
            {
                //just ignore the exception because we only try our best to remove all the dirs/files
            }
        }

        internal bool HPSAOldVersionInstalled()
        {
            bool m_bHPSAInstalled = false;

            try
            {
                string subKey_str = @"Software\" + str64RegPath + "MellaDor\\HPActiveSupport";
                RegistryKey subKey = Registry.LocalMachine.OpenSubKey(subKey_str);
                if (subKey != null)
                {
                    // GetValue supplies an empty string when the value is missing. The cast throws
                    // for a non-string value such as a DWORD, and that also lands in the catch.
                    string version = (string)(subKey.GetValue("Version", "") ?? "");
                    subKey.Close();
                    if (!string.IsNullOrEmpty(version))
                    {
                        Version hpsaVersion = new Version(version);

                        //major version lower than 8 is treated as old hpsa installed
                        if (hpsaVersion.Major < 8)
                        {
                            LogUtil.LogMsg("old HPSA installed, the version is: " + hpsaVersion);
                            m_bHPSAInstalled = true;
                        }
                    }
                }

                return m_bHPSAInstalled;
            }
            catch (Exception ex)
            {
                LogUtil.LogErr("exception in HPSAOldVersionInstalled: " + ex.Message);
                return false;
            }
        }
    }
}
