// Stand-in for Chilkat's Crypt component (not served by any registry): only the four members
// frmMain calls. Decrypt is real Blowfish, handed on to BouncyCastle, in this stand-in's own
// plain scheme: key = MD5 of the passphrase's UTF-8 bytes (16 bytes), CBC mode, zero IV,
// PKCS#5 padding. A file in that form is made with:
//   openssl enc -bf-cbc -provider legacy -provider default -nosalt -K <md5 hex> -iv 0000000000000000 -in plain -out enc
// UnlockComponent is a licence call: this stand-in holds no key and always answers false.
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace Chilkat
{
    public class Crypt
    {
        private byte[] key;
        private bool blowfish;

        public bool UnlockComponent(string unlockCode)
        {
            return false;
        }

        public void SetAlgorithmBlowfish()
        {
            blowfish = true;
        }

        public void SetSecretKeyViaPassPhrase(string passPhrase)
        {
            using (MD5 md5 = MD5.Create())
                key = md5.ComputeHash(Encoding.UTF8.GetBytes(passPhrase));
        }

        public byte[] Decrypt(byte[] data)
        {
            if (!blowfish || key == null) return null;
            PaddedBufferedBlockCipher cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new BlowfishEngine()), new Pkcs7Padding());
            cipher.Init(false, new ParametersWithIV(new KeyParameter(key), new byte[8]));
            return cipher.DoFinal(data);
        }
    }
}
