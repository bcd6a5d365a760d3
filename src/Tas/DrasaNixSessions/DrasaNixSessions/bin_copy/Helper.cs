namespace Veldabex.BizObjects.Tas
{
    public class Helper
    {
        public static string PATH = @"e:\";
        public static string BINPATH = @".\binaries\";
    }
}
