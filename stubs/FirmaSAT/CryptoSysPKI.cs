// Stand-in for the commercial CryptoSysPKI library (not served by any registry): the one call CalveLin makes.
using System;
using System.Text;

namespace CryptoSysPKI
{
    public static class Cnv
    {
        public static string ToBase64(string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        }
    }
}
