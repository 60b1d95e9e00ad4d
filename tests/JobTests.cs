/*
 * xUnit builds a new JobTests for every test. Each test therefore starts its own
 * LicensingServiceStub on a fresh port, knowing products 100 and 200, with its ticket counter at
 * zero, and Dispose closes the client and then the listener. The tests check which calls succeed
 * against that service and how its refusals reach the caller: activation and confirmation as a
 * bare HttpException, package update and deactivation as a RestApiException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using LicensingAPI.Models;
using LicensingService.Models;
using Xunit;

namespace LicensingAPI.Client.Tests
{
    // Each job of RestApiClient against the stand-in service, started here on a free port.
    public class JobTests : IDisposable
    {
        private readonly LicensingServiceStub.LicensingServiceStub service;
        private readonly RestApiClient client;

        public JobTests()
        {
            var uri = Responder.FreeLocalUri();
            this.service = new LicensingServiceStub.LicensingServiceStub(uri.ToString(), new Dictionary<string, string> { ["100"] = "2.4.1", ["200"] = "1.0.7" });
            this.client = new RestApiClient(uri);
        }

        public void Dispose()
        {
            this.client.Dispose();
            this.service.Dispose();
        }

        /// <summary>
        /// ThrowsAsync demands the exact HttpException type, so a RestApiException wrapping a 404
        /// would fail this check.
        /// </summary>
        private static async Task AssertNotFound(Func<Task> call)
        {
            Assert.Equal(404, (await Assert.ThrowsAsync<HttpException>(call)).GetHttpCode());
        }

        [Fact]
        public async Task NewestVersionIsTheOneGivenForTheProduct()
        {
            Assert.Equal(new Version(2, 4, 1), await this.client.GetNewestVersionAsync("100", CancellationToken.None));
            Assert.Equal(new Version(1, 0, 7), await this.client.GetNewestVersionAsync("200", CancellationToken.None));
            // Product 300 is absent from the dictionary, so the service answers 404.
            await AssertNotFound(() => this.client.GetNewestVersionAsync("300", CancellationToken.None));
        }

        [Fact]
        public async Task SupportRequestsGetNumberedTickets()
        {
            // The counter starts at zero in this fresh service, and Interlocked.Increment returns
            // the new value, so tickets come back as 1 and then 2.
            Assert.Equal(1, await this.client.SendSupportRequestAsync(new SupportRequest(), CancellationToken.None));
            Assert.Equal(2, await this.client.SendSupportRequestAsync(new SupportRequest(), CancellationToken.None));
        }

        [Fact]
        public async Task ActivationAndConfirmationAreRefused()
        {
            await AssertNotFound(() => this.client.RequestLicenseAsync(new LicenseRequestModel(), CancellationToken.None));
            await AssertNotFound(() => this.client.ConfirmLicenseActivationAsync(new LicenseRequestModel(), CancellationToken.None));
        }

        [Fact]
        public async Task PackageUpdateAndDeactivationAreRefusedAsUnknownLicence()
        {
            // The same 404 that activation surfaces bare is expected here as a RestApiException
            // with LicenceUnknown.
            var update = await Assert.ThrowsAsync<RestApiException>(() => this.client.RequestUpdatePackage(new PackageUpdateModel(), CancellationToken.None));
            var deactivation = await Assert.ThrowsAsync<RestApiException>(() => this.client.SubmitDeactivatedLicense(new LicenseDeactivationModel()));
            Assert.Equal(RestApiException.OnlineServiceError.LicenceUnknown, update.ErrorCode);
            Assert.Equal(RestApiException.OnlineServiceError.LicenceUnknown, deactivation.ErrorCode);
        }
    }
}
