// The compiler turns a range of an array (array[a..b]) into RuntimeHelpers.GetSubArray, which .NET Framework's
// RuntimeHelpers lacks. This one stands in front of it in the assemblies built for net48 (the compiler prefers
// a type of the assembly's own source, CS0436), and passes on to the framework's (mscorlib, the alias Net48.props
// gives the core library) what else the compiler asks of it.
extern alias mscorlib;

namespace System.Runtime.CompilerServices
{
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var part = new T[length];
            Array.Copy(array, offset, part, 0, length);
            return part;
        }

        public static int OffsetToStringData => mscorlib::System.Runtime.CompilerServices.RuntimeHelpers.OffsetToStringData;

        public static void InitializeArray(Array array, RuntimeFieldHandle fldHandle) =>
            mscorlib::System.Runtime.CompilerServices.RuntimeHelpers.InitializeArray(array, fldHandle);
    }
}
