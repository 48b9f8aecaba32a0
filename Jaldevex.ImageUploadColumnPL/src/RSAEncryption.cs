using System;
using System.Linq;
using System.Numerics;
using System.Xml.Linq;

namespace Jaldevex.ImageUploadColumnPL
{
    /// <summary>
    /// RSA with a public key only: undoes a private-key operation (m = c^e mod n) and removes
    /// the PKCS#1 v1.5 padding. .NET's RSA classes cannot decrypt with a public key.
    /// </summary>
    public class RSAEncryption
    {
        private BigInteger modulus;
        private BigInteger exponent;
        private int modulusLength;

        /// <summary>Reads Modulus and Exponent from .NET's &lt;RSAKeyValue&gt; XML.</summary>
        public void LoadPublicFromXml(string xml)
        {
            var key = XElement.Parse(xml);
            var n = Convert.FromBase64String(key.Element("Modulus").Value);
            modulusLength = n.SkipWhile(b => b == 0).Count();
            modulus = FromBigEndian(n);
            exponent = FromBigEndian(Convert.FromBase64String(key.Element("Exponent").Value));
        }

        /// <summary>
        /// Returns the data inside the padding (block 00 01 FF..FF 00 data; type 02 is taken too),
        /// or an empty array when the input is longer than the modulus or the padding does not fit.
        /// </summary>
        public byte[] PublicDecryption(byte[] data)
        {
            var c = FromBigEndian(data);
            if (data.Length > modulusLength || c >= modulus)
                return new byte[0];
            // ToByteArray is little-endian; it is turned into a big-endian block of the modulus
            // length (a trailing sign byte falls outside it).
            var m = BigInteger.ModPow(c, exponent, modulus).ToByteArray();
            var block = new byte[modulusLength];
            for (int i = 0; i < m.Length && i < modulusLength; i++)
                block[modulusLength - 1 - i] = m[i];
            if (modulusLength < 11 || block[0] != 0 || (block[1] != 1 && block[1] != 2))
                return new byte[0];
            int pos = 2;
            while (pos < modulusLength && block[pos] != 0)
            {
                if (block[1] == 1 && block[pos] != 0xFF)
                    return new byte[0];
                pos++;
            }
            // At least 8 padding bytes, then the 00 separator.
            if (pos < 10 || pos == modulusLength)
                return new byte[0];
            return block.Skip(pos + 1).ToArray();
        }

        private static BigInteger FromBigEndian(byte[] bytes)
        {
            // BigInteger wants little-endian with a trailing 0 byte to stay positive.
            var le = new byte[bytes.Length + 1];
            for (int i = 0; i < bytes.Length; i++)
                le[i] = bytes[bytes.Length - 1 - i];
            return new BigInteger(le);
        }
    }
}
