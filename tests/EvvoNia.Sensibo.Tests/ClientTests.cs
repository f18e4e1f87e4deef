/*
 * Tests of SensiboClient as a library: against the Sensibo cloud stand-in on loopback, and through
 * a small HttpMessageHandler for the faults a server can't easily give.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EvvoNia.Sensibo.Core;
using SensiboCloud;
using Xunit;

namespace EvvoNia.Sensibo.Tests
{
    public sealed class ClientTests : IDisposable
    {
        private readonly SensiboCloudServer _cloud = new SensiboCloudServer("key");
        private readonly SensiboClient _client;

        public ClientTests()
        {
            _cloud.Start();
            _client = new SensiboClient("key", baseUrl: _cloud.BaseUrl);
        }

        public void Dispose()
        {
            _client.Dispose();
            _cloud.Dispose();
        }

        [Fact]
        public async Task GetPodsAndGetPodReadTheAccount()
        {
            var pods = await _client.GetPodsAsync();
            Assert.Equal(new[] { "a1b2c3", "d4e5f6" }, new[] { pods[0].Id, pods[1].Id });
            Assert.Equal(new[] { "cool", "heat", "fan", "dry", "auto" }, pods[0].ModeOrder);
            Assert.True(pods[0].HasClimateReact);
            Assert.False(pods[1].IsAlive);

            var pod = await _client.GetPodAsync("a1b2c3");
            Assert.Equal("Living Room", pod.RoomName);
            Assert.Equal(24.3, pod.TemperatureCelsius);
            Assert.Equal(new[] { "stopped", "rangeFull" }, pod.CapabilitiesFor("cool").Swing);
            // Passing "COOL" where the previous line passes "cool" means this line also checks
            // that capabilities are found by mode regardless of case.
            Assert.Equal(30, pod.CapabilitiesFor("COOL").TemperaturesFor("C")[14]);
        }

        [Fact]
        public async Task SetAcStateSendsOnlyWhatTheModeLists()
        {
            var pod = await _client.GetPodAsync("d4e5f6");
            var state = new AcState { On = true, Mode = "fan", TargetTemperature = 25, TemperatureUnit = "C", FanLevel = "high", Swing = "rangeFull" };

            var confirmed = await _client.SetAcStateAsync(pod.Id, state, pod.CapabilitiesFor("fan"));

            Assert.True(confirmed.On);
            Assert.Equal("high", confirmed.FanLevel);
            Assert.Equal(22, confirmed.TargetTemperature);
            Assert.Null(confirmed.Swing);
        }

        [Fact]
        public async Task SetAcStateThrowsWithTheFailureReason()
        {
            var ex = await Assert.ThrowsAsync<SensiboApiException>(() =>
                _client.SetAcStateAsync("d4e5f6", new AcState { On = true, Mode = "heat" }, null));
            Assert.Contains("'heat' is not supported", ex.Message);
        }

        [Fact]
        public async Task SetClimateReactChangesThePod()
        {
            await _client.SetClimateReactAsync("a1b2c3", true);
            Assert.True((await _client.GetPodAsync("a1b2c3")).ClimateReactEnabled);
        }

        [Fact]
        public async Task AWrongKeyGives401()
        {
            using (var client = new SensiboClient("wrong", baseUrl: _cloud.BaseUrl))
            {
                var ex = await Assert.ThrowsAsync<SensiboApiException>(() => client.GetPodsAsync());
                Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
                Assert.Equal("Invalid Sensibo API key.", ex.Message);
            }
        }

        [Fact]
        public async Task FaultsBecomeSensiboApiException()
        {
            Assert.Equal((HttpStatusCode)429, (await Fault(_ => new HttpResponseMessage((HttpStatusCode)429))).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await Fault(_ => new HttpResponseMessage(HttpStatusCode.Forbidden))).StatusCode);
            // The body is malformed JSON, so the expected FormatException is the parse failure
            // wrapped as InnerException.
            Assert.IsType<FormatException>((await Fault(_ => new HttpResponseMessage { Content = new StringContent("{\"result\": [1,}") })).InnerException);
            Assert.StartsWith("Network error", (await Fault(_ => throw new HttpRequestException("refused"))).Message);
            Assert.StartsWith("Timeout", (await Fault(ct =>
            {
                // The answer blocks until the token is cancelled, so this case relies on the
                // client cancelling it once its one-second timeout passes; otherwise the test
                // would hang.
                ct.WaitHandle.WaitOne();
                throw new OperationCanceledException(ct);
            })).Message);
        }

        private static async Task<SensiboApiException> Fault(Func<CancellationToken, HttpResponseMessage> answer)
        {
            // The URL is never contacted, because Handler answers every request itself without
            // sending it.
            using (var client = new SensiboClient("key", new Handler(answer), "http://127.0.0.1:1/api/v2", TimeSpan.FromSeconds(1)))
            {
                return await Assert.ThrowsAsync<SensiboApiException>(() => client.GetPodsAsync());
            }
        }

        private sealed class Handler : HttpMessageHandler
        {
            private readonly Func<CancellationToken, HttpResponseMessage> _answer;

            public Handler(Func<CancellationToken, HttpResponseMessage> answer) { _answer = answer; }

            /// <summary>
            /// The request is ignored; only its cancellation token reaches the answer.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                // Task.Run keeps a blocking answer off the caller's thread and turns a thrown
                // exception into a faulted task, as a real network failure would arrive.
                return Task.Run(() => _answer(ct));
            }
        }
    }
}
