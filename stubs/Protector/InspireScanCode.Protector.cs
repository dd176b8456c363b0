// Stand-in for the code protector's hidden string table that Form1 reads. The strings stay hidden:
// each call returns "#" and the number it was given. Compiled into InspireScanCode.
namespace n1C67ScPmalPuZyoVp
{
    internal static class kj7qpN1TDhLHAFkRhc
    {
        internal static object DqGWhaJvq(int index)
        {
            return "#" + index;
        }
    }
}
