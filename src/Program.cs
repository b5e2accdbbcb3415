/*
 * Runs the installer from the command line: "/i" performs the install steps in order and "/u" the
 * uninstall steps, while any other first argument, or none, does nothing. Main returns no exit
 * code, so results appear only in the log.
 */
using System;

namespace ACLMInstaller
{
    class Program
    {
        static void Main(string[] args)
        {
            InstallUtils insUtil = new InstallUtils();
            string param = string.Empty;
            if (args.Length > 0) param = args[0]; 


            if (param == "/i")
            {
                bool ret = true;

                LogUtil.LogMsg("Installation starting.");

                // The loop body runs once. A failed step skips the steps after it, but the extracted
                // files are still deleted.
                while (true == ret)
                {
                   // Each later step relies on the one before it: the copies need the extracted
                   // files, the registry stamp needs the copied HPAsset.exe, and SetRegistryValues
                   // needs the imported key.
                   ret = insUtil.ExtractAllCab();
                   ret = ret && insUtil.CopyFilesProgramFiles();
                   ret = ret && insUtil.CopyFilesGac();
                   ret = ret && insUtil.ExtractRegistry();
                   ret = ret && insUtil.SetRegistryValues();                   
                   ret = insUtil.DeleteExtractedFiles();

                   //only once
                   ret = false;
                }

                // Runs whatever the outcome of the steps above. FriendlyName is the executable's
                // file name, which is looked up in its own folder.
                insUtil.MoveInstallerToModuleFolder(AppDomain.CurrentDomain.FriendlyName);

                LogUtil.LogMsg("Installation finished.");
                return;
            }


            if (param == "/u")
            {
                LogUtil.LogMsg("Uninstallation starting.");

                // Each uninstall step runs regardless of the results of the others.
                insUtil.DeleteFilesGac();
                insUtil.DeleteProgramFiles();
                insUtil.DeleteRegistry();

                LogUtil.LogMsg("Uninstallation finished.");
                return;
            }
        }
    }
}
