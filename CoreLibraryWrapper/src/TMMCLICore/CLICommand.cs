using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TMMCLICore
{
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct CLIArgument
    {
        public char* key;
        public char* value;
        /// <summary>
        /// 1 for a setting that the core reads itself, 0 for an argument of the command.
        /// </summary>
        public int isInternal;
    }


    /// <summary>
    /// A command's name and its arguments in the order pushed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct CLICommand
    {
        public char* name;
        public CLIArgument** arguments;
        public int count;
        public int capacity;


        public CLICommand* NameConstructor(string commandName)
        {
            this = default;
            name = NativeHeap.CopyString(commandName);
            return (CLICommand*)Unsafe.AsPointer(ref this);
        }


        public string getName()
        {
            return new string(name);
        }


        public void push_back(string key, string value, bool isInternal)
        {
            CLIArgument* argument = CLIData.New<CLIArgument>();
            argument->key = NativeHeap.CopyString(key);
            argument->value = NativeHeap.CopyString(value);
            argument->isInternal = isInternal ? 1 : 0;
            arguments = NativeHeap.Grow(arguments, count, ref capacity);
            arguments[count++] = argument;
        }


        /// <summary>
        /// The value of the first argument with this key and kind, or null when there is none.
        /// </summary>
        public string find(string key, bool isInternal)
        {
            for (int i = 0; i < count; i++)
            {
                if (arguments[i]->isInternal == (isInternal ? 1 : 0) && new string(arguments[i]->key) == key)
                {
                    return new string(arguments[i]->value);
                }
            }
            return null;
        }


        public void Destructor()
        {
            for (int i = 0; i < count; i++)
            {
                NativeHeap.Free(arguments[i]->key);
                NativeHeap.Free(arguments[i]->value);
                NativeHeap.Free(arguments[i]);
            }
            NativeHeap.Free(arguments);
            NativeHeap.Free(name);
            this = default;
        }
    }
}
