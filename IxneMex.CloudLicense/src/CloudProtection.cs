/*
 * Builds a repeatable hex identifier for the current machine by encrypting its name with an AES
 * key derived from that same name. CloudMachineIdentifier hands the name to Encrypt, which gets a
 * configured provider from CreateCryptoProvider and hex-encodes the ciphertext.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System;

namespace IxneMex.CloudLicense
{
    public class CloudProtection
    {
        private static readonly byte[] _salt = Encoding.Unicode.GetBytes("Example Widgets, LLC");

        private static SymmetricAlgorithm CreateCryptoProvider(string password)
        {
            SymmetricAlgorithm SC = new AesCryptoServiceProvider();
            SC.Padding = PaddingMode.PKCS7;
            SC.KeySize = 128;

            Rfc2898DeriveBytes x = new Rfc2898DeriveBytes(password, _salt, 100);

            // KeySize 128 shifted right by 3 gives 16 bytes; the IV takes the next 16 bytes of the
            // same derived stream, so both stay fixed for a given password.
            byte[] key = x.GetBytes(SC.KeySize >> 3);
            byte[] iv = x.GetBytes(SC.BlockSize >> 3);

            SC.Key = key;
            SC.IV = iv;

            return SC;
        }

        public static string BytesToHex(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "");
        }

        private static string Encrypt(string machineName)
        {
            using (SymmetricAlgorithm cryptoProvider = CreateCryptoProvider(machineName))
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream writer = new CryptoStream(ms, cryptoProvider.CreateEncryptor(cryptoProvider.Key, cryptoProvider.IV), CryptoStreamMode.Write))
                {
                    byte[] key = Encoding.ASCII.GetBytes(machineName);                    
                    writer.Write(key, 0, key.Length);
                }
                // The writer is disposed first so the final PKCS7 block is written; a 10-character
                // name gives 16 bytes, so 32 hex digits.
                return BytesToHex(ms.ToArray());                                
            }            
        }
        public static string CloudMachineIdentifier()
        {
            return Encrypt(System.Environment.MachineName);
        }
    }
}
