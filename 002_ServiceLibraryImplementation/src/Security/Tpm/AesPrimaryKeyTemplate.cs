/*
 * Builds a TPM public template for a restricted decryption RSA-2048 storage key whose symmetric
 * scheme is AES, using the caller's name algorithm, key size and mode.
 */
using Tpm2Lib;

namespace ServiceLibrary.Implementation.Security.Tpm
{
    internal class AesPrimaryKeyTemplate : ITpm2PrimaryKeyTemplate
    {
        public AesPrimaryKeyTemplate(TpmAlgId algId, ushort keyBits, TpmAlgId mode)
        {
            // FixedTPM and FixedParent bind the key to this TPM and its parent. The unique field
            // is left empty, and the TPM fills it when the key is created.
            Template = new TpmPublic(
            algId,
            ObjectAttr.Restricted | ObjectAttr.Decrypt | ObjectAttr.FixedTPM | ObjectAttr.FixedParent | ObjectAttr.SensitiveDataOrigin | ObjectAttr.UserWithAuth,
                    null,
                    new RsaParms(
                        new SymDefObject(TpmAlgId.Aes, keyBits, mode),
                        new NullAsymScheme(),
                        2048,
                        0x10001
                    ),
                    new Tpm2bPublicKeyRsa()
            );
        }
        public TpmPublic Template { get; }

        /// <summary>
        /// Lets an instance be passed directly where a TpmPublic is expected, such as in
        /// Tpm2Session.CreatePrimaryKey.
        /// </summary>
        public static implicit operator TpmPublic(AesPrimaryKeyTemplate t)
        {
            return t.Template;
        }
    }
}
