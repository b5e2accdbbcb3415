/*
 * Reads the system family and baseboard product from the root\wmi MS_SystemInformation class and
 * narrows the family to one of four accepted product-line codes. On success both values are stored
 * in the properties. On any exception the method logs the error and returns false, leaving the
 * properties unset.
 */
using System;
using System.Management;

namespace ACLMInstaller
{
    class SystemSettings
    {
        internal string ProductLine { get; set; }
        internal string SysId { get; set; }

        internal bool GetWMIProperties()
        {
            LogUtil.LogMsg("Retreiving Product Line/SysId from WMI");

            // Default product line, kept when WMI returns no rows; sysId then stays empty.
            string productLine = "103C_5335KV";
            string sysId = string.Empty;

            try
            {
                string sQuery = "Select SystemFamily,BaseBoardProduct from MS_SystemInformation";
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\wmi", sQuery))
                {
                    // If several objects are returned, the last one wins. A null SystemFamily
                    // makes the Length check below throw, so the method returns false.
                    foreach (ManagementObject oReturn in searcher.Get())
                    {
                        productLine = (String)oReturn["SystemFamily"];
                        sysId = (String)oReturn["BaseBoardProduct"];
                    }

                    //productLine could one of the following: 
                    //103C_53307F
                    //103C_53316J
                    //103C_5336AN
                    //103C_5335KV_BU
                    //103C_5335KV_CF
                    //103C_5335KV_IO
                    //103C_5335KV_CI
                    //103C_5335KV_CO
                    //103C_5335KV_DE
                    //103C_5335KV_BL
                    //103C_5335KV_CU
                    //103C_5335KV_DS
                    //103C_5335KV_CP
                    //103C_5335KV_FD
                    //103C_5335KV_DT
                    //103C_5335KV_BS
                    //103C_5335KV_SC
                    //103C_5335KV_BT
                    //103C_5335KV_GO
                    //103C_5335KV_EU
                    //103C_5335KV_MU

                    if (productLine.Length > 11)
                    {
                        // Drops everything after the eleventh character, so 103C_5335KV_BU becomes
                        // 103C_5335KV.
                        productLine = productLine.Substring(0, 11);
                    }
                }

                // Any non-empty value outside the four accepted codes, compared without regard to
                // case, falls back to the default: a family of ABC becomes 103C_5335KV. An empty
                // family passes through and is stored as an empty string.
                if (!string.IsNullOrEmpty(productLine) &&
                    string.Compare(productLine, "103C_53307F", true) != 0 &&
                    string.Compare(productLine, "103C_53316J", true) != 0 &&
                    string.Compare(productLine, "103C_5336AN", true) != 0 &&
                    string.Compare(productLine, "103C_5335KV", true) != 0)
                {
                    productLine = "103C_5335KV";
                }
            }
            catch (Exception Ex)
            {
                LogUtil.LogErr("Error retreiving Product Line/SysId from WMI: " + Ex.Message);
                return false;
            }

            LogUtil.LogMsg("Sucessfully retreived Product Line/SysId from WMI: " + productLine.ToUpper() + " and " + sysId);
            // Stored upper-cased, so a family read as 103c_53307f is kept as 103C_53307F.
            this.ProductLine = productLine.ToUpper();
            this.SysId = sysId;
            return true;
        }
    }
}
