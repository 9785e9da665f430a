using System;
using TMMCLICore;

namespace CoreLibraryWrapper
{
    public partial class CLIDataWrapper
    {
        /// <summary>
        /// Wraps a native value in the wrapper subclass of its type; null gives null.
        /// </summary>
        unsafe public static CLIDataWrapper adopt(CLIData* data)
        {
            if (data == null)
            {
                return null;
            }
            switch (data->type)
            {
                case CLIDataType.Integer:
                    return new CLIDataIntegerWrapper((CLIDataInteger*)data);
                case CLIDataType.Boolean:
                    return new CLIDataBooleanWrapper((CLIDataBoolean*)data);
                case CLIDataType.String:
                    return new CLIDataStringWrapper((CLIDataString*)data);
                case CLIDataType.DateTime:
                    return new CLIDataDateTimeWrapper((CLIDataDateTime*)data);
                case CLIDataType.Vector:
                    return new CLIDataVectorWrapper((CLIDataVector*)data);
                case CLIDataType.Array:
                    return new CLIDataArrayWrapper((CLIDataArray*)data);
                default:
                    return new CLIDataWrapper(data);
            }
        }


        /// <summary>
        /// Destroys the native value with what it owns, frees its block and clears the pointer, so
        /// a second call does nothing.
        /// </summary>
        unsafe protected void DisposeNative()
        {
            CLIData.Delete(cliData);
            cliData = null;
        }
    }


    public partial class CLIDataIntegerWrapper
    {
        unsafe public int getValue()
        {
            return ((CLIDataInteger*)cliData)->value;
        }
    }


    public partial class CLIDataBooleanWrapper
    {
        unsafe public bool getValue()
        {
            return ((CLIDataBoolean*)cliData)->value != 0;
        }
    }


    public partial class CLIDataStringWrapper
    {
        unsafe public string getValue()
        {
            return ((CLIDataString*)cliData)->getValue();
        }
    }


    public partial class CLIDataDateTimeWrapper
    {
        unsafe public DateTime getValue()
        {
            return ((CLIDataDateTime*)cliData)->getValue();
        }
    }


    /// <summary>
    /// The wrappers that at returns adopt items that this vector still owns: they are not to be
    /// disposed.
    /// </summary>
    public partial class CLIDataVectorWrapper
    {
        unsafe public int size()
        {
            return ((CLIDataVector*)cliData)->count;
        }


        unsafe public CLIDataWrapper at(int index)
        {
            return adopt(((CLIDataVector*)cliData)->items[index]);
        }
    }


    /// <summary>
    /// The wrappers that at returns adopt items that this array still owns: they are not to be
    /// disposed.
    /// </summary>
    public partial class CLIDataArrayWrapper
    {
        unsafe public int size()
        {
            return ((CLIDataArray*)cliData)->count;
        }


        unsafe public string getName(int index)
        {
            return new string(((CLIDataArray*)cliData)->names[index]);
        }


        unsafe public CLIDataWrapper at(int index)
        {
            return adopt(((CLIDataArray*)cliData)->items[index]);
        }
    }
}
