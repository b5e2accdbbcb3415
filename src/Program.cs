using System;

namespace ACLMInstaller
{
    class Program
    {
        /// <summary>
        /// Only /i and /u are recognised. Any other argument, or none, exits silently.
        /// </summary>
        static void Main(string[] args)
        {
            InstallUtils insUtil = new InstallUtils();
            string param = string.Empty;
            if (args.Length > 0) param = args[0]; 


            if (param == "/i")
            {
                bool ret = true;

                LogUtil.LogMsg("Installation starting.");

                // The loop body runs once. Each ret assignment overwrites the previous one, so a
                // failed step does not stop the later steps.
                while (true == ret)
                {
                   ret = insUtil.ExtractAllCab();
                   ret = insUtil.CopyFilesProgramFiles();
                   ret = insUtil.CopyFilesGac();
                   ret = insUtil.ExtractRegistry();
                   ret = insUtil.SetRegistryValues();                   
                   ret = insUtil.DeleteExtractedFiles();

                   //only once
                   ret = false;
                }

                // FriendlyName is normally the executable's file name, which is resolved against
                // the base directory.
                insUtil.MoveInstallerToModuleFolder(AppDomain.CurrentDomain.FriendlyName);

                LogUtil.LogMsg("Installation finished.");
                return;
            }


            if (param == "/u")
            {
                LogUtil.LogMsg("Uninstallation starting.");

                insUtil.DeleteFilesGac();
                insUtil.DeleteProgramFiles();
                insUtil.DeleteRegistry();

                LogUtil.LogMsg("Uninstallation finished.");
                return;
            }
        }
    }
}
