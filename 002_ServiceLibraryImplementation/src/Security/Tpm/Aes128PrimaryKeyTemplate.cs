/*
 * Primary key template with a SHA-1 name algorithm and AES-128 symmetric protection in CFB mode.
 */
using Tpm2Lib;

namespace ServiceLibrary.Implementation.Security.Tpm
{
    internal class Aes128PrimaryKeyTemplate : AesPrimaryKeyTemplate
    {
        public Aes128PrimaryKeyTemplate()
            : base(TpmAlgId.Sha1, 128, TpmAlgId.Cfb)
        {
        }
    }
}
