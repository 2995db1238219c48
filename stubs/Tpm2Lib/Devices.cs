// Stand-in for Tpm2Lib's devices (see Types.cs). Both reach the same kind of software TPM: TbsDevice the
// machine's TPM (through the Windows TBS there), TcpTpmDevice a simulator at host:port. There is no
// network here: host and port only name the simulator's state. A TPM's persistent state (hierarchy seed,
// persistent objects, dictionary-attack counter) is the file <dir>/<name>.json, <dir> being
// $TPM2LIB_STATE_DIR or $TMPDIR/tpm2lib-sim; transient objects and sessions live as long as a connection.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace Tpm2Lib
{
    public abstract class Tpm2Device : IDisposable
    {
        static readonly ConcurrentDictionary<string, object> FileLocks = new();

        readonly string _statePath;

        protected Tpm2Device(string stateName)
        {
            string dir = Environment.GetEnvironmentVariable("TPM2LIB_STATE_DIR") ?? Path.Combine(Path.GetTempPath(), "tpm2lib-sim");
            _statePath = Path.Combine(dir, stateName + ".json");
        }

        internal bool Connected { get; private set; }
        internal bool Started { get; set; }
        internal Dictionary<uint, TpmObject> Transients { get; } = new();
        internal Dictionary<uint, SessionState> Sessions { get; } = new();

        public virtual void Connect() => Connected = true;

        /// <summary>Power off and on: transient objects and sessions are gone and the TPM needs Startup.</summary>
        public void PowerCycle()
        {
            Transients.Clear();
            Sessions.Clear();
            Started = false;
        }

        /// <summary>Reads the persistent state, lets the command change it and writes it back.</summary>
        internal T Update<T>(Func<TpmState, T> command)
        {
            lock (FileLocks.GetOrAdd(_statePath, _ => new object()))
            {
                TpmState state = File.Exists(_statePath)
                    ? JsonSerializer.Deserialize<TpmState>(File.ReadAllBytes(_statePath))!
                    : new TpmState { OwnerSeed = RandomNumberGenerator.GetBytes(32) };
                string before = JsonSerializer.Serialize(state);
                T result = command(state);
                string after = JsonSerializer.Serialize(state);
                if (before != after || !File.Exists(_statePath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
                    File.WriteAllText(_statePath + ".tmp", after);
                    File.Move(_statePath + ".tmp", _statePath, overwrite: true);
                }
                return result;
            }
        }

        public void Dispose()
        {
            PowerCycle();
            Connected = false;
        }
    }

    /// <summary>The machine's TPM, which the platform has already started.</summary>
    public class TbsDevice : Tpm2Device
    {
        public TbsDevice() : base("tbs") { }

        public override void Connect()
        {
            base.Connect();
            Started = true;
        }
    }

    /// <summary>A TPM simulator, which starts powered off: callers power-cycle it and run Startup.</summary>
    public class TcpTpmDevice(string host, int port) : Tpm2Device($"mssim-{host}-{port}");

    internal sealed class TpmState
    {
        public byte[] OwnerSeed { get; set; } = [];
        public int FailedTries { get; set; }
        public Dictionary<uint, TpmObject> Persistent { get; set; } = new();
    }

    /// <summary>A loaded object: its marshaled public area and its sensitive part.</summary>
    internal sealed class TpmObject
    {
        public byte[] Public { get; set; } = [];
        public byte[] Auth { get; set; } = [];
        public byte[] Seed { get; set; } = [];
        public byte[] Data { get; set; } = [];
    }

    internal sealed class SessionState(TpmAlgId hashAlg)
    {
        public TpmAlgId HashAlg { get; } = hashAlg;
        public byte[] Digest { get; set; } = new byte[Tpm2.DigestSize(hashAlg)];
        public bool PasswordNeeded { get; set; }
    }
}
