/*
 * Declares two public, writable static path strings on the partial Helper class.
 */
namespace Veldabex.BizObjects.Tas
{
    public partial class Helper
    {
        public static string PATH = @"e:\";
        public static string BINPATH = @".\binaries\";
    }
}
