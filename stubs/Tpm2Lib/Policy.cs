// Stand-in for Tpm2Lib's policy helpers (see Types.cs): a policy tree computes the digest an object's
// authPolicy must hold, and an auth session runs a branch of it as TPM policy commands.
using System.Security.Cryptography;

namespace Tpm2Lib
{
    public abstract class PolicyAce
    {
        internal abstract byte[] Extend(byte[] digest, TpmAlgId hashAlg);
        internal abstract void Execute(Tpm2 tpm, AuthSession session);
    }

    /// <summary>PolicyPassword: the object's auth value must come with the command, in the clear.</summary>
    public class TpmPolicyPassword : PolicyAce
    {
        // TPM_CC_PolicyAuthValue, which PolicyPassword extends the digest with as well.
        static readonly byte[] CommandCode = [0x00, 0x00, 0x01, 0x6B];

        internal override byte[] Extend(byte[] digest, TpmAlgId hashAlg) => Tpm2.Hash(hashAlg, [.. digest, .. CommandCode]);
        internal override void Execute(Tpm2 tpm, AuthSession session) => tpm.PolicyPassword(session);
    }

    /// <summary>Names the branch a chain of ACEs forms; adds nothing to the digest.</summary>
    public class TpmPolicyChainId(string branchId) : PolicyAce
    {
        internal string BranchId { get; } = branchId;

        internal override byte[] Extend(byte[] digest, TpmAlgId hashAlg) => digest;
        internal override void Execute(Tpm2 tpm, AuthSession session) { }
    }

    public class PolicyTree(TpmAlgId hashAlg)
    {
        PolicyAce[] _chain = [];

        internal TpmAlgId HashAlg { get; } = hashAlg;

        public void Create(params PolicyAce[] chain) => _chain = chain;

        public TpmHash GetPolicyDigest()
        {
            byte[] digest = new byte[Tpm2.DigestSize(HashAlg)];
            foreach (var ace in _chain)
                digest = ace.Extend(digest, HashAlg);
            return new TpmHash(HashAlg, digest);
        }

        internal PolicyAce[] GetBranch(string branchId) =>
            _chain.OfType<TpmPolicyChainId>().Any(c => c.BranchId == branchId)
                ? _chain
                : throw new ArgumentException($"The policy has no branch {branchId}", nameof(branchId));
    }

    public class AuthSession : TpmHandle
    {
        internal AuthSession(uint handle, TpmAlgId hashAlg) : base(handle) => HashAlg = hashAlg;

        internal TpmAlgId HashAlg { get; }

        /// <summary>Restarts the session's policy and runs the branch's commands on the TPM.</summary>
        public TpmRc RunPolicy(Tpm2 tpm, PolicyTree policy, string branchId, bool allowErrors = false)
        {
            if (policy.HashAlg != HashAlg)
                throw new ArgumentException("The policy's hash differs from the session's", nameof(policy));
            try
            {
                tpm.PolicyRestart(this);
                foreach (var ace in policy.GetBranch(branchId))
                    ace.Execute(tpm, this);
                return TpmRc.Success;
            }
            catch (TpmException e) when (allowErrors)
            {
                return e.BaseCode;
            }
        }
    }
}
