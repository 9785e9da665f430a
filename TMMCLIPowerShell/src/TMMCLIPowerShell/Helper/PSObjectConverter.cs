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


        /// <summary>
        /// An integer, boolean, string or date becomes its .NET value, a vector an array of its
        /// converted items, and an array psData (a new PSObject when null) with one note property
        /// per named item, in order. A value of no type gives null.
        /// </summary>
        public static PSObject ConvertFrom(CLIDataWrapper cliData, PSObject psData)
        {
            switch (cliData)
            {
                case CLIDataIntegerWrapper integer:
                    return PSObject.AsPSObject(integer.getValue());
                case CLIDataBooleanWrapper boolean:
                    return PSObject.AsPSObject(boolean.getValue());
                case CLIDataStringWrapper text:
                    return PSObject.AsPSObject(text.getValue());
                case CLIDataDateTimeWrapper date:
                    return PSObject.AsPSObject(date.getValue());
                case CLIDataVectorWrapper vector:
                    var items = new object[vector.size()];
                    for (int i = 0; i < items.Length; i++)
                    {
                        items[i] = ConvertFrom(vector.at(i), null);
                    }
                    return new PSObject(items);
                case CLIDataArrayWrapper array:
                    psData = psData ?? new PSObject();
                    for (int i = 0; i < array.size(); i++)
                    {
                        psData.Properties.Add(new PSNoteProperty(array.getName(i), ConvertFrom(array.at(i), null)));
                    }
                    return psData;
                default:
                    return null;
            }
        }
    }
}
