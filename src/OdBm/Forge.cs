/*
 * Declares three opaque value types marked as native C++ classes, each wrapping one private
 * integer whose width matches its declared struct size.
 */
using OdBm;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace OdBm
{
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct BuiltInCategory
    {
        private int value;
    }
}

namespace OdBm
{
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct PredefinedAppearanceAsset
    {
        private int value;
    }
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct OdBmForgeTypeId
{
    /// <summary>
    /// A long fills all eight declared bytes.
    /// </summary>
    private long value;
}
