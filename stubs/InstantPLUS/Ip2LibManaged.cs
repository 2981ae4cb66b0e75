// Stand-in for the licence library and its licence server, which can't be had here.
// It always refuses: no key, path or setting makes it answer the code that the front ends accept.
namespace com.softwarekey.ClientLib.InstantPLUS
{
    public static class Ip2LibManaged
    {
        /// <summary>
        /// Asks the licence server about the product. The stand-in has no server, so the answer is
        /// always a refusal.
        /// </summary>
        public static int CallInstantPLUS(int flags, string key, string path)
        {
            return 0;
        }
    }
}
