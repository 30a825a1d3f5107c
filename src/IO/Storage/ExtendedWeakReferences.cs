/*
 * Declares one static Flush method whose body the runtime itself supplies.
 */
using System.Runtime.CompilerServices;

namespace RENVABEX.IO.Storage
{
    public static class ExtendedWeakReferences
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern void Flush();
    }
}
