// Stand-in for the program's table of hidden strings: it decodes nothing and
// returns the number it is given, as text.
namespace Lzard_TBX_NET40
{
    internal static class StringTable
    {
        internal static string BKI4HGejX(int id)
        {
            return id.ToString();
        }
    }
}
