// Stand-in for Tpm2Lib's Tpm2 (see Types.cs): the TPM commands 002 issues, executed by a software TPM
// with real crypto. Objects are wrapped under their parent as a TPM does: the sensitive part encrypted
// with AES-CFB under a key derived (KDFa) from the parent's seed and the object's name, with an HMAC over
// both, so a changed public area or a foreign parent fails Load. Primary keys derive from the owner seed
// and their template, so the same template gives the same key again; the RSA key pair of a storage key is
// not generated (no caller signs or decrypts with it), its unique is derived like its seed.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Tpm2Lib
{
    public class Tpm2(Tpm2Device device) : IDisposable
    {
        const int MaxTransientObjects = 3;
        const int MaxFailedTries = 32;

        readonly Tpm2Device _device = device;
        AuthSession? _nextSession;
        TpmRc _lastResponseCode;
        uint _lastTransient = 0x80000000, _lastSession = 0x03000000;

        /// <summary>Uses the session to authorize the next command.</summary>
        public Tpm2 this[AuthSession session]
        {
            get
            {
                _nextSession = session;
                return this;
            }
        }

        public TpmRc _GetLastResponseCode() => _lastResponseCode;

        public void Startup(Su startupType) => Run(() =>
        {
            if (!_device.Connected || _device.Started)
                throw Fault(TpmRc.Initialize);
            _device.Started = true;
            return 0;
        }, started: false);

        /// <summary>
        /// The lockout hierarchy's password is not checked here, whereas a TPM requires lockout
        /// authorization for this command.
        /// </summary>
        public void DictionaryAttackLockReset(TpmHandle lockHandle) => Run(() =>
        {
            if (lockHandle.handle != (uint)TpmRh.Lockout)
                throw Fault(TpmRc.Handle, H(1));
            return _device.Update(s => s.FailedTries = 0);
        });

        public AuthValue GetPermHandleAuth(TpmRh hierarchy) => new([]);

        /// <summary>
        /// Only the owner hierarchy and RSA storage templates are accepted here, where a TPM also
        /// creates primaries in its other hierarchies and of other types; outsideInfo and
        /// creationPcr are ignored, and the creation data, hash and ticket come back empty instead
        /// of describing the creation.
        /// </summary>
        public TpmHandle CreatePrimary(TpmHandle hierarchy, SensitiveCreate sensitive, TpmPublic template, byte[] outsideInfo,
            PcrSelection[] creationPcr, out TpmPublic outPublic, out CreationData creationData, out byte[] creationHash, out TkCreation ticket)
        {
            (outPublic, creationData, creationHash, ticket) = (null!, new CreationData(), [], new TkCreation());
            var (handle, pub) = Run(() =>
            {
                if (hierarchy.handle != (uint)TpmRh.Owner)
                    throw Fault(TpmRc.Handle, H(1));
                if (template.parameters is not RsaParms rsa || !template.IsStorage)
                    throw Fault(TpmRc.Type, P(2));
                byte[] ownerSeed = _device.Update(s => s.OwnerSeed);
                byte[] seed = Kdfa(TpmAlgId.Sha256, ownerSeed, "PRIMARY", template.Marshal(), DigestSize(template.nameAlg) * 8);
                var pub = new TpmPublic(template.nameAlg, template.objectAttributes, template.authPolicy, rsa,
                    new Tpm2bPublicKeyRsa(Kdfa(TpmAlgId.Sha256, seed, "RSA", [], rsa.KeyBits)));
                var obj = new TpmObject { Public = pub.Marshal(), Auth = sensitive.UserAuth, Seed = seed, Data = sensitive.Data };
                return (AddTransient(obj), pub);
            });
            outPublic = pub;
            return handle;
        }

        /// <summary>Creates a sealed data object under a storage parent.</summary>
        public TpmPrivate Create(TpmHandle parentHandle, SensitiveCreate sensitive, TpmPublic template, byte[] outsideInfo,
            PcrSelection[] creationPcr, out TpmPublic outPublic, out CreationData creationData, out byte[] creationHash, out TkCreation ticket)
        {
            (outPublic, creationData, creationHash, ticket) = (null!, new CreationData(), [], new TkCreation());
            var (priv, pub) = Run(() =>
            {
                TpmObject parent = Authorize(parentHandle, 1, null);
                if (!TpmPublic.Unmarshal(parent.Public).IsStorage)
                    throw Fault(TpmRc.Type, H(1));
                // Only keyedhash (sealed data) templates are accepted here, where a TPM's Create
                // also makes RSA, ECC and symmetric keys; as in CreatePrimary, the creation
                // outputs stay empty.
                if (template.parameters is not KeyedhashParms)
                    throw Fault(TpmRc.Type, P(2));
                byte[] seed = RandomNumberGenerator.GetBytes(DigestSize(template.nameAlg));
                var pub = new TpmPublic(template.nameAlg, template.objectAttributes, template.authPolicy, template.parameters,
                    new Tpm2bDigestKeyedhash(Hash(template.nameAlg, [.. seed, .. sensitive.Data])));
                var obj = new TpmObject { Public = pub.Marshal(), Auth = sensitive.UserAuth, Seed = seed, Data = sensitive.Data };
                return (Wrap(parent, obj), pub);
            });
            outPublic = pub;
            return priv;
        }

        public TpmHandle Load(TpmHandle parentHandle, TpmPrivate inPrivate, TpmPublic inPublic) => Run(() =>
        {
            TpmObject parent = Authorize(parentHandle, 1, null);
            return AddTransient(Unwrap(parent, inPrivate.buffer, inPublic.Marshal()));
        });

        public TpmPublic ReadPublic(TpmHandle objectHandle, out byte[] name, out byte[] qualifiedName)
        {
            byte[] pub = Run(() => Find(objectHandle, 1).Public);
            // The qualified name would also cover the parents; no caller reads it.
            name = qualifiedName = Name(pub);
            return TpmPublic.Unmarshal(pub);
        }

        /// <summary>Makes a transient object persistent, or evicts a persistent one given as both handles.</summary>
        public void EvictControl(TpmHandle auth, TpmHandle objectHandle, TpmHandle persistentHandle) => Run(() =>
        {
            // The owner's password is not checked here and the platform hierarchy is refused,
            // where a TPM requires authorization of the owner or platform hierarchy.
            if (auth.handle != (uint)TpmRh.Owner)
                throw Fault(TpmRc.Handle, H(1));
            uint slot = persistentHandle.handle;
            if (slot is < 0x81000000 or > 0x817FFFFF)
                throw Fault(TpmRc.Value, P(1));
            return _device.Update(s =>
            {
                if (objectHandle.handle == slot)
                    return s.Persistent.Remove(slot) ? 0 : throw Fault(TpmRc.Handle, H(2));
                if (!_device.Transients.TryGetValue(objectHandle.handle, out var obj))
                    throw Fault(TpmRc.Handle, H(2));
                if (!s.Persistent.TryAdd(slot, obj))
                    throw Fault(TpmRc.NvDefined);
                return 0;
            });
        });

        public void FlushContext(TpmHandle flushHandle) => Run(() =>
            _device.Transients.Remove(flushHandle.handle) || _device.Sessions.Remove(flushHandle.handle) ? 0 : throw Fault(TpmRc.Handle, P(1)));

        /// <summary>Flushes the handle if it is loaded; false for null or an unknown handle.</summary>
        public bool SafeFlushContext(TpmHandle? handle)
        {
            if (handle is null)
                return false;
            try
            {
                FlushContext(handle);
                return true;
            }
            catch (TpmException)
            {
                return false;
            }
        }

        /// <summary>
        /// sessionType is ignored and the session is only ever used as a policy session here, with
        /// no limit on how many are open; a TPM also starts HMAC and trial sessions and runs out of
        /// session slots.
        /// </summary>
        public AuthSession StartAuthSessionEx(TpmSe sessionType, TpmAlgId authHash) => Run(() =>
        {
            var session = new AuthSession(++_lastSession, authHash);
            _device.Sessions.Add(session.handle, new SessionState(authHash));
            return session;
        });

        public void PolicyRestart(TpmHandle sessionHandle) => Run(() =>
        {
            var state = PolicySession(sessionHandle);
            state.Digest = new byte[state.Digest.Length];
            state.PasswordNeeded = false;
            return 0;
        });

        public void PolicyPassword(TpmHandle policySession) => Run(() =>
        {
            var state = PolicySession(policySession);
            state.Digest = new TpmPolicyPassword().Extend(state.Digest, state.HashAlg);
            state.PasswordNeeded = true;
            return 0;
        });

        /// <summary>Returns a sealed object's data, with a password or the policy session given by the indexer.</summary>
        public byte[] Unseal(TpmHandle itemHandle)
        {
            AuthSession? session = _nextSession;
            _nextSession = null;
            // Any loaded object's data is returned here, where a TPM unseals only a keyedhash
            // object with neither sign nor decrypt set.
            return Run(() => Authorize(itemHandle, 1, session).Data.ToArray());
        }

        public void Dispose() => _device.PowerCycle();

        T Run<T>(Func<T> command, bool started = true)
        {
            try
            {
                if (started && !_device.Started)
                    throw Fault(TpmRc.Initialize);
                T result = command();
                _lastResponseCode = TpmRc.Success;
                return result;
            }
            catch (TpmException e)
            {
                _lastResponseCode = e.BaseCode;
                throw;
            }
        }

        /// <summary>A response code naming handle, session or parameter n (format-1 codes only).</summary>
        static TpmException Fault(TpmRc rc, uint qualifier = 0) => new((uint)rc | qualifier);
        static uint H(uint n) => n << 8;
        static uint S(uint n) => (8 + n) << 8;
        static uint P(uint n) => 0x40 | n << 8;

        TpmObject Find(TpmHandle handle, uint number)
        {
            if (_device.Transients.TryGetValue(handle.handle, out var obj))
                return obj;
            return _device.Update(s => s.Persistent.GetValueOrDefault(handle.handle)) ?? throw Fault(TpmRc.Handle, H(number));
        }

        /// <summary>
        /// Checks the auth of the object at handle number n: its password, or a policy session's digest
        /// against its authPolicy and, after PolicyPassword, the password too. Failed passwords count
        /// towards lockout. A policy session is ready for a new policy after use.
        /// </summary>
        TpmObject Authorize(TpmHandle handle, uint number, AuthSession? session)
        {
            TpmObject obj = Find(handle, number);
            TpmPublic pub = TpmPublic.Unmarshal(obj.Public);
            bool passwordNeeded = true;
            if (session is not null)
            {
                var state = PolicySession(session);
                bool policyMet = CryptographicOperations.FixedTimeEquals(state.Digest, pub.authPolicy);
                (passwordNeeded, state.Digest, state.PasswordNeeded) = (state.PasswordNeeded, new byte[state.Digest.Length], false);
                if (!policyMet)
                    throw Fault(TpmRc.PolicyFail, S(number));
            }
            else if (!pub.objectAttributes.HasFlag(ObjectAttr.UserWithAuth))
            {
                throw Fault(TpmRc.AuthFail, S(number));
            }
            if (!passwordNeeded)
                return obj;
            bool authorized = _device.Update(s =>
            {
                // Failed tries here go back to zero only through DictionaryAttackLockReset; a TPM
                // also forgets one after each recovery interval.
                if (s.FailedTries >= MaxFailedTries)
                    throw Fault(TpmRc.Lockout);
                bool match = CryptographicOperations.FixedTimeEquals(handle.Auth, obj.Auth);
                s.FailedTries += match ? 0 : 1;
                return match;
            });
            return authorized ? obj : throw Fault(TpmRc.AuthFail, S(number));
        }

        SessionState PolicySession(TpmHandle handle) =>
            _device.Sessions.GetValueOrDefault(handle.handle) ?? throw Fault(TpmRc.Value, P(1));

        TpmHandle AddTransient(TpmObject obj)
        {
            if (_device.Transients.Count >= MaxTransientObjects)
                throw Fault(TpmRc.ObjectMemory);
            _device.Transients.Add(++_lastTransient, obj);
            return new TpmHandle(_lastTransient);
        }

        static TpmPrivate Wrap(TpmObject parent, TpmObject obj)
        {
            byte[] name = Name(obj.Public);
            byte[] plain = [.. Sized(obj.Auth), .. Sized(obj.Seed), .. Sized(obj.Data)];
            byte[] encrypted = ProtectionKey(parent, name).EncryptCfb(plain, new byte[16], PaddingMode.None, 8);
            byte[] integrity = IntegrityHmac(parent, encrypted, name);
            return new TpmPrivate([.. Sized(integrity), .. encrypted]);
        }

        static TpmObject Unwrap(TpmObject parent, byte[] priv, byte[] pub)
        {
            byte[] name = Name(pub);
            int at = 0;
            byte[] Take(byte[] b)
            {
                if (b.Length < at + 2 || b.Length < at + 2 + BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at)))
                    throw Fault(TpmRc.Integrity, P(1));
                int n = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at));
                at += 2 + n;
                return b[(at - n)..at];
            }
            byte[] integrity = Take(priv);
            byte[] encrypted = priv[at..];
            if (!CryptographicOperations.FixedTimeEquals(integrity, IntegrityHmac(parent, encrypted, name)))
                throw Fault(TpmRc.Integrity, P(1));
            byte[] plain = ProtectionKey(parent, name).DecryptCfb(encrypted, new byte[16], PaddingMode.None, 8);
            at = 0;
            return new TpmObject { Public = pub, Auth = Take(plain), Seed = Take(plain), Data = Take(plain) };
        }

        static Aes ProtectionKey(TpmObject parent, byte[] name)
        {
            var pub = TpmPublic.Unmarshal(parent.Public);
            var aes = Aes.Create();
            aes.Key = Kdfa(pub.nameAlg, parent.Seed, "STORAGE", name, ((RsaParms)pub.parameters).Symmetric.KeyBits);
            return aes;
        }

        static byte[] IntegrityHmac(TpmObject parent, byte[] encrypted, byte[] name)
        {
            var alg = TpmPublic.Unmarshal(parent.Public).nameAlg;
            byte[] key = Kdfa(alg, parent.Seed, "INTEGRITY", [], DigestSize(alg) * 8);
            byte[] data = [.. encrypted, .. name];
            return alg == TpmAlgId.Sha1 ? HMACSHA1.HashData(key, data) : HMACSHA256.HashData(key, data);
        }

        static byte[] Name(byte[] pub)
        {
            var alg = TpmPublic.Unmarshal(pub).nameAlg;
            return [(byte)((ushort)alg >> 8), (byte)alg, .. Hash(alg, pub)];
        }

        static byte[] Sized(byte[] b) => [(byte)(b.Length >> 8), (byte)b.Length, .. b];

        /// <summary>KDFa (SP 800-108 counter mode with HMAC), as the TPM derives its keys.</summary>
        static byte[] Kdfa(TpmAlgId alg, byte[] key, string label, byte[] context, int bits)
        {
            var output = new List<byte>();
            for (uint i = 1; output.Count * 8 < bits; i++)
            {
                byte[] input = [(byte)(i >> 24), (byte)(i >> 16), (byte)(i >> 8), (byte)i, .. Encoding.ASCII.GetBytes(label), 0, .. context,
                    (byte)(bits >> 24), (byte)(bits >> 16), (byte)(bits >> 8), (byte)bits];
                output.AddRange(alg == TpmAlgId.Sha1 ? HMACSHA1.HashData(key, input) : HMACSHA256.HashData(key, input));
            }
            return output.Take(bits / 8).ToArray();
        }

        internal static byte[] Hash(TpmAlgId alg, byte[] data) => alg == TpmAlgId.Sha1 ? SHA1.HashData(data) : SHA256.HashData(data);

        internal static int DigestSize(TpmAlgId alg) => alg == TpmAlgId.Sha1 ? 20 : 32;
    }
}
