/*
 * Returns true when WebClient can open a read stream to aUrl and false on any exception, so it
 * tests only that one address.
 */
using System.Net;

namespace Gartetix.GartetixX.Tools
{
    public class InternetTools
    {
        public static bool CheckForInternetConnection(string aUrl)
        {
            try
            {
                using (var client = new WebClient())
                {
                    using (var stream = client.OpenRead(aUrl))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
