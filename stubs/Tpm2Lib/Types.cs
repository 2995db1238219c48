// Stand-in for the TPM library Tpm2Lib (Microsoft.TSS): the types and members 002's Security/Tpm and
// Modules/VscAuth call, written from those callers. Commands run against a software TPM (Tpm2.cs) whose
// persistent state is a file (Devices.cs). This file holds the TPM's data types and their marshaling.
using System.Buffers.Binary;

namespace Tpm2Lib
{
    public enum TpmAlgId : ushort { Rsa = 0x0001, Sha1 = 0x0004, Aes = 0x0006, Keyedhash = 0x0008, Sha256 = 0x000B, Null = 0x0010, Cfb = 0x0043 }

    [Flags]
    public enum ObjectAttr : uint
    {
        FixedTPM = 0x2, FixedParent = 0x10, SensitiveDataOrigin = 0x20, UserWithAuth = 0x40,
        Restricted = 0x10000, Decrypt = 0x20000,
    }

    public enum TpmSe : byte { Policy = 1 }

    public enum Su : ushort { Clear = 0 }

    public enum TpmRh : uint { Owner = 0x40000001, Lockout = 0x4000000A }

    /// <summary>Base response codes (format-1 codes without their handle, session or parameter number).</summary>
    public enum TpmRc : uint
    {
        Success = 0, Value = 0x084, Handle = 0x08B, AuthFail = 0x08E, Type = 0x08A, PolicyFail = 0x09D, Integrity = 0x09F,
        Initialize = 0x100, NvDefined = 0x14C, ObjectMemory = 0x902, Lockout = 0x921,
    }

    public class TpmException : Exception
    {
        public TpmException(uint responseCode) : base($"TPM error 0x{responseCode:X3}") => ResponseCode = responseCode;

        public uint ResponseCode { get; }

        /// <summary>The code without the number of the handle, session or parameter it names.</summary>
        public TpmRc BaseCode => (TpmRc)((ResponseCode & 0x80) != 0 ? ResponseCode & 0xBF : ResponseCode);
    }

    public class TpmHandle
    {
        public uint handle;

        public TpmHandle(uint handle) => this.handle = handle;

        internal byte[] Auth { get; private set; } = [];

        public static TpmHandle RhOwner => new((uint)TpmRh.Owner);
        public static TpmHandle RhLockout => new((uint)TpmRh.Lockout);

        public static TpmHandle Persistent(uint index) => new(0x81000000 + index);

        public TpmHandle SetAuth(AuthValue auth)
        {
            Auth = auth;
            return this;
        }

        public static implicit operator TpmHandle(TpmRh rh) => new((uint)rh);
    }

    public class AuthValue(byte[]? value)
    {
        readonly byte[] _value = value ?? [];

        public static implicit operator byte[](AuthValue auth) => auth._value;
    }

    public class TpmHash(TpmAlgId hashAlg, byte[] digest)
    {
        readonly byte[] _digest = digest;

        public TpmAlgId HashAlg { get; } = hashAlg;

        public static implicit operator byte[](TpmHash hash) => hash._digest;
    }

    public class SensitiveCreate(byte[]? userAuth, byte[]? data)
    {
        internal byte[] UserAuth { get; } = userAuth ?? [];
        internal byte[] Data { get; } = data ?? [];
    }

    public class TpmPrivate(byte[] buffer)
    {
        public byte[] buffer = buffer;
    }

    /// <summary>
    /// Empty here; in Tpm2Lib these are the TPM's PCR selection, creation data and creation ticket
    /// structures with their fields.
    /// </summary>
    public class PcrSelection;
    public class CreationData;
    public class TkCreation;

    public abstract class PublicParms;
    public abstract class PublicUnique
    {
        public byte[] buffer = [];
    }

    public class SymDefObject(TpmAlgId algorithm, ushort keyBits, TpmAlgId mode)
    {
        public TpmAlgId Algorithm { get; } = algorithm;
        public ushort KeyBits { get; } = keyBits;
        public TpmAlgId Mode { get; } = mode;
    }

    public class NullAsymScheme;
    public class NullSchemeKeyedhash;

    public class RsaParms(SymDefObject symmetric, NullAsymScheme scheme, ushort keyBits = 2048, uint exponent = 0x10001) : PublicParms
    {
        public SymDefObject Symmetric { get; } = symmetric;
        public ushort KeyBits { get; } = keyBits;
        public uint Exponent { get; } = exponent;
    }

    public class KeyedhashParms(NullSchemeKeyedhash scheme) : PublicParms;

    public class Tpm2bPublicKeyRsa : PublicUnique
    {
        public Tpm2bPublicKeyRsa() { }
        public Tpm2bPublicKeyRsa(byte[] buffer) => this.buffer = buffer;
    }

    public class Tpm2bDigestKeyedhash : PublicUnique
    {
        public Tpm2bDigestKeyedhash() { }
        public Tpm2bDigestKeyedhash(byte[] buffer) => this.buffer = buffer;
    }

    /// <summary>An object's public area; marshaled as TPMT_PUBLIC (big-endian) for its name.</summary>
    public class TpmPublic(TpmAlgId nameAlg, ObjectAttr objectAttributes, byte[]? authPolicy, PublicParms parameters, PublicUnique unique)
    {
        public TpmAlgId nameAlg = nameAlg;
        public ObjectAttr objectAttributes = objectAttributes;
        public byte[] authPolicy = authPolicy ?? [];
        public PublicParms parameters = parameters;
        public PublicUnique unique = unique;

        internal bool IsStorage => objectAttributes.HasFlag(ObjectAttr.Restricted | ObjectAttr.Decrypt);

        internal byte[] Marshal()
        {
            var w = new List<byte>();
            void U16(uint v) { w.Add((byte)(v >> 8)); w.Add((byte)v); }
            void U32(uint v) { U16(v >> 16); U16(v & 0xFFFF); }
            void B2(byte[] b) { U16((uint)b.Length); w.AddRange(b); }

            U16((uint)(parameters is RsaParms ? TpmAlgId.Rsa : TpmAlgId.Keyedhash));
            U16((uint)nameAlg);
            U32((uint)objectAttributes);
            B2(authPolicy);
            if (parameters is RsaParms rsa)
            {
                U16((uint)rsa.Symmetric.Algorithm);
                if (rsa.Symmetric.Algorithm != TpmAlgId.Null)
                {
                    U16(rsa.Symmetric.KeyBits);
                    U16((uint)rsa.Symmetric.Mode);
                }
                U16((uint)TpmAlgId.Null);
                U16(rsa.KeyBits);
                U32(rsa.Exponent);
            }
            else
            {
                U16((uint)TpmAlgId.Null);
            }
            B2(unique.buffer);
            return [.. w];
        }

        internal static TpmPublic Unmarshal(byte[] b)
        {
            int at = 0;
            ushort U16() { at += 2; return BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at - 2)); }
            uint U32() { at += 4; return BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at - 4)); }
            byte[] B2() { int n = U16(); at += n; return b[(at - n)..at]; }

            var type = (TpmAlgId)U16();
            var nameAlg = (TpmAlgId)U16();
            var attributes = (ObjectAttr)U32();
            byte[] policy = B2();
            if (type == TpmAlgId.Rsa)
            {
                var alg = (TpmAlgId)U16();
                var sym = alg == TpmAlgId.Null ? new SymDefObject(alg, 0, TpmAlgId.Null) : new SymDefObject(alg, U16(), (TpmAlgId)U16());
                U16();
                var parms = new RsaParms(sym, new NullAsymScheme(), U16(), U32());
                return new TpmPublic(nameAlg, attributes, policy, parms, new Tpm2bPublicKeyRsa(B2()));
            }
            // Every type other than RSA is read as keyedhash here, where Tpm2Lib also reads ECC
            // and symmetric-cipher public areas.
            U16();
            return new TpmPublic(nameAlg, attributes, policy, new KeyedhashParms(new NullSchemeKeyedhash()), new Tpm2bDigestKeyedhash(B2()));
        }
    }
}
