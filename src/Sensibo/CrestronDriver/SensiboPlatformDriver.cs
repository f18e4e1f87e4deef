/*
 * The driver's start: the host creates the platform with its resources, the driver data directory,
 * a log id and the settings, then starts it. Start makes one SensiboClient and polls the account
 * at once and then every interval; each new pod becomes a SensiboPodEntity handed to the host, and
 * each known one is updated. The entities send their commands through SendAcStateAsync and
 * SetClimateReactAsync, which log a failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using EvvoNia.Sensibo.Core;

namespace EvvoNia.Sensibo.CrestronDriver
{
    /// <summary>Plataforma Sensibo: conta, polling e um dispositivo por Pod.</summary>
    public sealed class SensiboPlatformDriver : IDisposable
    {
        private readonly DriverImplementationResources _resources;
        private readonly string _driverDataDirectoryPath;
        private readonly string _driverLogId;
        private readonly string _apiKey;
        private readonly string _baseUrl;
        private readonly TimeSpan _pollInterval;
        /// <summary>One poll at a time, so a pod id never makes two entities.</summary>
        private readonly SemaphoreSlim _pollGate = new SemaphoreSlim(1, 1);
        /// <summary>Guards _entities and _pods (each pod as last polled, by id).</summary>
        private readonly object _sync = new object();
        private readonly Dictionary<string, SensiboPodEntity> _entities = new Dictionary<string, SensiboPodEntity>();
        private readonly Dictionary<string, SensiboPod> _pods = new Dictionary<string, SensiboPod>();
        private SensiboClient _client;
        private Timer _pollTimer;

        /// <summary>
        /// temperatureUnits is "Celsius" or "Fahrenheit"; the poll interval defaults to 30 seconds.
        /// </summary>
        public SensiboPlatformDriver(DriverImplementationResources resources, string driverDataDirectoryPath,
            string driverLogId, string apiKey, string language, string temperatureUnits,
            string baseUrl = SensiboClient.DefaultBaseUrl, TimeSpan? pollInterval = null)
        {
            _resources = resources;
            _driverDataDirectoryPath = driverDataDirectoryPath;
            _driverLogId = driverLogId;
            _apiKey = apiKey;
            _baseUrl = baseUrl;
            _pollInterval = pollInterval ?? TimeSpan.FromSeconds(30);
            Strings = Strings.For(language);
            TemperatureUnits = temperatureUnits;
        }

        public Strings Strings { get; }
        public string TemperatureUnits { get; }
        public string Status { get; private set; }

        /// <summary>Raised once for each pod's new device.</summary>
        public event Action<ReflectedAttributeDriverEntity> DeviceAdded;

        public IReadOnlyList<ReflectedAttributeDriverEntity> Devices => Entities();

        public void Start()
        {
            if (string.IsNullOrWhiteSpace(_apiKey))
            {
                Status = Strings.NotConfigured;
                LogInfo(Status);
                return;
            }
            Status = Strings.Connecting;
            _client = new SensiboClient(_apiKey, null, _baseUrl);
            _pollTimer = new Timer(_ => Poll(), null, _pollInterval, _pollInterval);
            Poll();
        }

        /// <summary>Starts a poll without waiting for it; a fault that is not the cloud's is logged.</summary>
        private void Poll()
        {
            RefreshAsync().ContinueWith(t => LogError("Poll failed: " + t.Exception.GetBaseException().Message),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>Polls the account now: new pods become devices, known ones are updated.</summary>
        public async Task RefreshAsync()
        {
            var client = _client;
            if (client == null) return;
            await _pollGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var pods = await client.GetPodsAsync().ConfigureAwait(false);
                foreach (var pod in pods)
                {
                    SensiboPodEntity entity;
                    lock (_sync)
                    {
                        _pods[pod.Id] = pod;
                        _entities.TryGetValue(pod.Id, out entity);
                    }
                    if (entity != null)
                    {
                        entity.UpdateFromPod(pod);
                        continue;
                    }
                    entity = new SensiboPodEntity(pod.Id, pod, this, _resources.Logger, _resources,
                        _driverDataDirectoryPath, _driverLogId);
                    entity.Start();
                    lock (_sync)
                    {
                        _entities[pod.Id] = entity;
                    }
                    DeviceAdded?.Invoke(entity);
                }
                Status = Strings.Connected(pods.Count);
            }
            catch (SensiboApiException ex)
            {
                Status = ex.StatusCode == HttpStatusCode.Unauthorized || ex.StatusCode == HttpStatusCode.Forbidden
                    ? Strings.InvalidApiKey
                    : ex.StatusCode == (HttpStatusCode)429 ? Strings.RateLimited : Strings.CloudOffline;
                foreach (var entity in Entities())
                {
                    entity.SetOnline(false);
                }
                LogError("Poll failed: " + ex.Message);
            }
            finally
            {
                _pollGate.Release();
            }
        }

        /// <summary>
        /// Builds the state from the pod as last polled and posts it with the capabilities of its
        /// mode. True once the cloud confirms, and the confirmed state is kept on the pod; a failure
        /// is logged and gives false.
        /// </summary>
        public async Task<bool> SendAcStateAsync(string podId, Func<SensiboPod, AcState> build, string operation)
        {
            try
            {
                SensiboPod pod;
                lock (_sync)
                {
                    pod = _pods[podId];
                }
                var state = build(pod);
                var confirmed = await _client.SetAcStateAsync(podId, state, pod.CapabilitiesFor(state.Mode)).ConfigureAwait(false);
                pod.AcState = confirmed ?? state;
                return true;
            }
            catch (Exception ex)
            {
                LogError($"Pod {podId}: {operation} failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>Keeps the confirmed value on the pod as last polled; a failure is logged.</summary>
        public async Task SetClimateReactAsync(string podId, bool enabled)
        {
            try
            {
                await _client.SetClimateReactAsync(podId, enabled).ConfigureAwait(false);
                lock (_sync)
                {
                    _pods[podId].ClimateReactEnabled = enabled;
                }
            }
            catch (Exception ex)
            {
                LogError($"Pod {podId}: Climate React {(enabled ? "on" : "off")} failed: {ex.Message}");
            }
        }

        public void LogInfo(string message)
        {
            _resources.Logger.Log(LogEntryLevel.Info, _driverLogId + ": " + message);
        }

        public void LogError(string message)
        {
            _resources.Logger.Log(LogEntryLevel.Error, _driverLogId + ": " + message);
        }

        /// <summary>Stops polling and the entities; a pending setpoint is not sent.</summary>
        public void Stop()
        {
            _pollTimer?.Dispose();
            _pollTimer = null;
            foreach (var entity in Entities())
            {
                entity.Stop();
            }
        }

        public void Dispose()
        {
            Stop();
            foreach (var entity in Entities())
            {
                entity.Dispose();
            }
            _client?.Dispose();
            _client = null;
        }

        private List<SensiboPodEntity> Entities()
        {
            lock (_sync)
            {
                return _entities.Values.ToList();
            }
        }
    }
}
