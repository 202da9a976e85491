using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace PcapJoiner
{
    public class LicenseObj
    {
        // Only the public half of the key pair; a licence file is the licensee's text followed by
        // its RSA-2048 SHA-256 signature (the last 256 bytes).
        private const string PUBLIC_KEY = "<RSAKeyValue><Modulus>vsHIuEZf3vytZ9Sdqq2arQRAmraQogUwcqapvWuuQrpmup438q8TFm0K07AVUZbilTuu9KxW1wTuptWxc17B+CWi42UlySJgOXPd0MdUXfcqCpp5YORwKcmTRxdAzUWxzmz3mnOqmR2x7w6fPodpqfvzFhe3IQtcjcc8vGOlWMD4dTXZcbtapDtcD/6aufIrlnjTAZ+4QnPKNqNHKuuBNqkVY66MAqOcIeqscq9kacg70HzyePeHN7BVxh7M8GTVduV2t94Nl0TB4GGMfv3tznaYY95dI5rQKsaWOGWXpqmsj9HGcqbm0AfgFkdOWxN9peAn2dq0hiDKcCg5FZLimw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private const int SIGNATURE_SIZE = 256;

        public bool ValidateLicenseFile(List<byte> bytes)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PUBLIC_KEY);

                byte[] text = bytes.Take(bytes.Count - SIGNATURE_SIZE).ToArray();
                byte[] signature = bytes.Skip(bytes.Count - SIGNATURE_SIZE).ToArray();

                return rsa.VerifyData(text, "SHA256", signature);
            }
        }
    }
}
