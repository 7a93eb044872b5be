// Stand-in for the plug-in's hidden-string helpers: it decodes nothing. It returns its string argument as it is,
// or, where that is empty, the number it was given, as text.
using System.Globalization;

namespace MelveVo.Plugin.Misc.SquarePOSSync
{
    public static class b
    {
        public static string a(string value, int number)
        {
            return string.IsNullOrEmpty(value) ? number.ToString(CultureInfo.InvariantCulture) : value;
        }
    }

    public static class ProtectedStrings
    {
        public static string Get(string value, int number)
        {
            return b.a(value, number);
        }
    }
}
