// Stand-in for the Welririx host's Encryption: Decrypt reads the config's pw attribute as Base64 text.
using System;
using System.Text;

namespace Welririx.Core.Security
{
    public static class Encryption
    {
        public static string Decrypt(string value)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
    }
}
