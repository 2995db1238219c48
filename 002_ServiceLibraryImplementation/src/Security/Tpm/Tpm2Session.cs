/*
 * Wraps one TPM connection for sealing secrets under a password policy and for managing primary
 * keys. The device comes from the factory at construction, but Connect must run first; the sealing
 * and key operations throw InvalidOperationException until then. SealData packs a new keyed-hash
 * object's public and private parts into one length-prefixed array. UnsealData parses that array,
 * loads the object under the same parent, satisfies the shared password policy in a reused policy
 * session, and flushes the loaded object. Dispose releases the Tpm2 object and the device.
 */
using System;
using System.Linq;
using Tpm2Lib;

namespace ServiceLibrary.Implementation.Security.Tpm
{
    internal class Tpm2Session : IDisposable
    {
        /// <summary>
        /// Chain id used by both SealData and UnsealData to build the password policy tree;
        /// UnsealData also selects the branch to run by this name.
        /// </summary>
        private const string POLICY_BRANCH_NAME = "pwd_policy_branch";
        private const uint PERSISTENT_NV_HANDLE = 0x76C5DC;

        private readonly Tpm2Device _tpmDevice;
        private Tpm2 _tpm;
        /// <summary>
        /// Policy session created on the first UnsealData call and reused by later calls.
        /// </summary>
        private AuthSession _authSession;
        private bool disposed = false;

        public Tpm2Session(ITpmDeviceFactory tpmDeviceFactory)
        {
            _tpmDevice = tpmDeviceFactory.GetTpmDevice();
        }

        /// <summary>
        /// Set only after Connect finishes every step; the guarded operations check it together
        /// with _tpm.
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Probes a TCP simulator by opening and closing a connection; any exception, such as no
        /// listener on the port, yields false.
        /// </summary>
        public static bool IsSimulatorRunning(string simulatorName = "127.0.0.1", int simulatorPort = 2321)
        {
            try
            {
                using (var device = new TcpTpmDevice(simulatorName, simulatorPort))
                {
                    device.Connect();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public void Connect()
        {
            _tpmDevice.Connect();
            _tpm = new Tpm2(_tpmDevice);
            // Only the TCP simulator is power-cycled, started with Su.Clear and has its
            // dictionary-attack lockout reset. Because _tpm is assigned before these steps, a
            // failure here leaves IsConnected false and the guarded methods still refuse to run.
            if (_tpmDevice is TcpTpmDevice)
            {
                _tpmDevice.PowerCycle();
                _tpm.Startup(Su.Clear);
                _tpm.DictionaryAttackLockReset(TpmHandle.RhLockout);
            }
            IsConnected = true;
        }

        public byte[] SealData(TpmHandle parentKeyHandle, byte[] data, byte[] password)
        {
            if (!IsConnected || _tpm == null) throw new InvalidOperationException("Session not initialized");
            // The policy digest becomes the sealed object's auth policy; UnsealData rebuilds the
            // same tree so its digest matches the one stored in the object.
            PolicyTree policyTree = GetPasswordPolicyTree(POLICY_BRANCH_NAME);
            TpmHash policyDigest = policyTree.GetPolicyDigest();
            TpmPublic publicSealDto = GetSealedDataTemplate(policyDigest);
            // The password becomes the object's auth value and data its sealed content. No outside
            // info or PCR selection is given, and only the returned public area and private blob
            // are kept.
            var sealedData = _tpm.Create(
                parentKeyHandle,
                new SensitiveCreate(password, data),
                publicSealDto,
                new byte[0],
                new PcrSelection[0],
                out TpmPublic sealedPublic,
                out CreationData _,
                out byte[] _,
                out TkCreation _
                );
            // The unique digest from the returned public area is needed to rebuild the public
            // template in UnsealData, so any other unique type is rejected.
            if (!(sealedPublic.unique is Tpm2bDigestKeyedhash publicBlob)) throw new InvalidOperationException("Generated sealed data object is wrong");

            var newSealedData = new SealedData(publicBlob.buffer, sealedData.buffer);

            return newSealedData.ToByteArray();
        }

        public byte[] UnsealData(TpmHandle parentKeyHandle, byte[] sealedDataBuffer, byte[] password)
        {
            if (!IsConnected || _tpm == null) throw new InvalidOperationException("Session not initialized");
            SealedData sealedData = new SealedData(sealedDataBuffer);
            if (_authSession == null)
            {
                _authSession = _tpm.StartAuthSessionEx(TpmSe.Policy, TpmAlgId.Sha256);
            }

            PolicyTree pwdPolicyTree = GetPasswordPolicyTree(POLICY_BRANCH_NAME);
            TpmHash policyDigestInTpm = pwdPolicyTree.GetPolicyDigest();
            var sealedPriv = new TpmPrivate(sealedData.PrivateBuffer);
            // Rebuilds the public area that Create returned: a template from the same policy
            // digest, plus the stored unique digest.
            TpmPublic sealedPub = GetSealedDataTemplate(policyDigestInTpm);
            sealedPub.unique = new Tpm2bDigestKeyedhash(sealedData.PublicBuffer);
            TpmHandle childHandle = null;
            try
            {
                childHandle = _tpm.Load(parentKeyHandle, sealedPriv, sealedPub);
                // Runs the password branch in the policy session. Because that branch asserts a
                // password, the auth value set on the next line is the one checked when Unseal
                // uses this session.
                _authSession.RunPolicy(_tpm, pwdPolicyTree, POLICY_BRANCH_NAME, false);
                childHandle.SetAuth(new AuthValue(password));
                byte[] unsealedData = _tpm[_authSession].Unseal(childHandle);
                return unsealedData; // Secret data
            }
            finally
            {
                // Flushes the loaded object whether unsealing succeeds or throws, so loaded
                // objects do not pile up in the TPM.
                _tpm.SafeFlushContext(childHandle);
            }
        }

        public TpmHandle CreatePrimaryKey(TpmPublic template)
        {
            if (!IsConnected || _tpm == null) throw new InvalidOperationException("Session not initialized");
            // The owner hierarchy's auth value held by the Tpm2 object is reused as the new key's
            // own auth value.
            AuthValue ownerAuth = _tpm.GetPermHandleAuth(TpmRh.Owner);
            TpmPublic keyTemplate = template;
            TpmHandle keyHandle = _tpm.CreatePrimary(TpmRh.Owner, new SensitiveCreate(ownerAuth, null), keyTemplate,
                new byte[0], new PcrSelection[0], out var _, out var _, out var _, out var _);
            // The handle is transient; callers either flush it with FlushContext or persist it
            // with MoveIntoNVMemory.
            return keyHandle;
        }

        /// <summary>
        /// Removes a context from the TPM; the object is no longer addressable via a handle.
        /// </summary>
        /// <param name="handle">The handle to remove from the TPM.</param>
        /// <returns><see langword="true"/> if the specified handle was successfully removed; <see langword="false"/> otherwise.</returns>
        /// <remarks><see href="https://docs.microsoft.com/en-us/windows/win32/api/tbs/nf-tbs-tbsip_context_close">Read more on TBS API.</see>
        /// <para/>
        /// <see href="https://trustedcomputinggroup.org/wp-content/uploads/TPM-2p0-Part-3-Commands_01382-1.pdf">Trusted Platform Module Library Part 3: Commands - Table 231.</see>
        /// </remarks>
        public bool FlushContext(TpmHandle handle)
        {
            // Unlike the other operations, this does not throw before Connect; it returns false
            // when no Tpm2 object exists.
            if (_tpm == null) return false;
            return _tpm.SafeFlushContext(handle);
        }

        public TpmHandle MoveIntoNVMemory(TpmHandle handle, uint nvMemoryHandle = PERSISTENT_NV_HANDLE)
        {
            if (!IsConnected || _tpm == null) throw new InvalidOperationException("Session not initialized");
            TpmHandle tempHandle = TpmHandle.Persistent(nvMemoryHandle);
            try
            {
                // Passing the persistent handle as both object and target evicts whatever is
                // stored there. A Handle response code means the slot is empty and is ignored,
                // while other TPM errors propagate.
                _tpm.EvictControl(TpmHandle.RhOwner, tempHandle, tempHandle);  // Free persistent memory if occupied
            }
            catch (TpmException) when (_tpm._GetLastResponseCode() == TpmRc.Handle)
            {
                // The target handle is not occupied
            }
            // Copies the object into the persistent slot; the returned handle addresses that
            // persistent copy.
            _tpm.EvictControl(TpmHandle.RhOwner, handle, tempHandle); // Save handle in persistent memory
            return tempHandle;
        }

        public void RemoveFromNVMemory(TpmHandle handle)
        {
            if (!IsConnected || _tpm == null) throw new InvalidOperationException("Session not initialized");
            try
            {
                // Every TpmException is swallowed by the handlers below, so only non-TPM
                // exceptions reach the caller.
                _tpm.EvictControl(TpmHandle.RhOwner, handle, handle);  // Free persistent memory
            }
            catch (TpmException) when (_tpm._GetLastResponseCode() == TpmRc.Handle)
            {
                // The target handle is already removed
            }
            catch (TpmException) when (_tpm._GetLastResponseCode() == TpmRc.Value)
            {
                // Sometimes we land into TPM 1.2 hardware and we can't perform this operation. 
                // Skip this step 
            }
            catch (TpmException)
            {
                // Any other error means we can't remove a primary key from FLASH. 
                // Since RSA primary key is always recreated from seed, assume this isn't a problem. 
            }
        }

        public TpmPublic ReadPublic(TpmHandle handle)
        {
            if (!IsConnected || _tpm == null) throw new InvalidOperationException("Session not initialized");
            TpmPublic template = _tpm.ReadPublic(handle, out var _, out var _);
            return template;
        }

        /// <summary>
        /// Single-branch SHA-256 tree holding only a password assertion, tagged with the branch
        /// name so RunPolicy can select it.
        /// </summary>
        private PolicyTree GetPasswordPolicyTree(string branchName)
        {
            var policyTree = new PolicyTree(TpmAlgId.Sha256);
            policyTree.Create(new TpmPolicyPassword(), new TpmPolicyChainId(branchName));
            return policyTree;
        }

        /// <summary>
        /// Keyed-hash object with a null scheme, used here as a sealed data object. FixedTPM and
        /// FixedParent tie it to this TPM and parent, and UserWithAuth allows authorization with
        /// its auth value.
        /// </summary>
        private TpmPublic GetSealedDataTemplate(TpmHash policyDigest)
        {
            return new TpmPublic(
                TpmAlgId.Sha256,                                  
                ObjectAttr.FixedTPM | ObjectAttr.FixedParent | ObjectAttr.UserWithAuth, 
                policyDigest,                                     
                new KeyedhashParms(new NullSchemeKeyedhash()),    
                new Tpm2bDigestKeyedhash()                        
            );
        }

        /// <summary>
        /// Serialized form: a 4-byte length of PublicBuffer in the machine's byte order, then
        /// PublicBuffer, then PrivateBuffer. For example, a 34-byte public part and a 100-byte
        /// private part give 138 bytes, with the private part starting at offset 38.
        /// </summary>
        private sealed class SealedData
        {
            const int HEADER_LEN = 4;

            public byte[] PublicBuffer { get; }
            public byte[] PrivateBuffer { get; }

            public SealedData(byte[] publicBuffer, byte[] privateBuffer)
            {
                PublicBuffer = publicBuffer;
                PrivateBuffer = privateBuffer;
            }

            public SealedData(byte[] sealedDataBuffer)
            {
                // A buffer shorter than 4 bytes makes ToInt32 throw. Everything after the public
                // part is taken as the private part.
                int publicBufferlen = BitConverter.ToInt32(sealedDataBuffer.Take(HEADER_LEN).ToArray(), 0);
                PublicBuffer = sealedDataBuffer.Skip(HEADER_LEN).Take(publicBufferlen).ToArray();
                PrivateBuffer = sealedDataBuffer.Skip(HEADER_LEN + publicBufferlen).ToArray();
            }

            public byte[] ToByteArray()
            {
                byte[] destinationBuffer = new byte[HEADER_LEN + PublicBuffer.Length + PrivateBuffer.Length];
                var publicBuffLen = PublicBuffer.Length;
                byte[] publicBuffLenBytes = BitConverter.GetBytes(publicBuffLen);
                publicBuffLenBytes.CopyTo(destinationBuffer, 0);
                PublicBuffer.CopyTo(destinationBuffer, HEADER_LEN);
                PrivateBuffer.CopyTo(destinationBuffer, HEADER_LEN + publicBuffLen);
                return destinationBuffer;
            }
        }

        #region Dispose
        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated calls no-ops; both the finalizer and Dispose
            // release the Tpm2 object and the device.
            if (!disposed)
            {
                _tpm?.Dispose();
                _tpmDevice?.Dispose();
                disposed = true;
            }
        }

        ~Tpm2Session()
        {
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
