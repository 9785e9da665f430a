using System.Management.Automation;
using System.Management.Automation.Runspaces;
using CoreLibraryWrapper;

namespace TMMCLIPowerShell.Helper
{
    public partial class PSObjectConverter
    {
        /// <summary>
        /// Returns null when cliData is null, so callers and WriteObject may receive null.
        /// </summary>
        public static PSObject ConvertFrom(CLIDataWrapper cliData)
        {
            PSObject psData = null;
            if (cliData != null)
            {
                psData = ConvertFrom(cliData, psData);
            }
            return psData;
        }
    }
}
