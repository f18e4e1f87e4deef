/*
 * Declares the verdict values and the host services a licence check depends on: an HTTP transport,
 * identity of the running system, named timers with a clock, and a text key-value store. Only
 * contracts are here, so each host or test supplies its own implementation.
 */
using System;
using System.Threading.Tasks;

namespace EvvoNia.Crestron.Licensing {
    /// <summary>Resultado da verificação de licença.</summary>
    public enum LicenseVerdict {
        /// <summary>
        /// Being first, Unknown is the enum's default value.
        /// </summary>
        Unknown,
        Ok,
        Pending,
        Revoked,
    }
}

namespace EvvoNia.Crestron.Licensing {
    /// <summary>Transporte HTTP usado pela verificação de licença.</summary>
    public interface ILicenseTransport {
        Task<LicenseHttpResponse> GetAsync(string url, System.Threading.CancellationToken cancellationToken);
    }
}

namespace EvvoNia.Crestron.Licensing {
    public interface ILicenseHost {
        string Mac { get; }
        string InstanceId { get; }
        string SystemVersion { get; }
        string SystemType { get; }
        string ProjectName { get; }
    }
}

namespace EvvoNia.Crestron.Licensing {
    /// <summary>Agendador de timers nomeados.</summary>
    public interface ILicenseScheduler : System.IDisposable {
        /// <summary>
        /// The name identifies the timer, so Stop and IsRunning can refer to it later.
        /// </summary>
        void Start(string name, TimeSpan interval, bool repeat, Action callback);
        void Stop(string name);
        bool IsRunning(string name);
        DateTime UtcNow { get; }
    }
}

namespace EvvoNia.Crestron.Licensing {
    /// <summary>Armazenamento persistente; valores sempre texto.</summary>
    public interface ILicenseStore {
        string Get(string key);
        void Set(string key, string value);
    }
}
