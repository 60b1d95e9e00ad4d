/*
 * Points a RestApiClient at a Responder that replies once with a chosen status and body, then
 * checks what the client makes of that reply. The status table runs through package update and
 * deactivation. Separate tests cover cancellation when the client is disposed mid-request, the
 * reading of success bodies, and the messages of failed support requests.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using LicensingAPI.Models;
using LicensingService.Models;
using Xunit;
using ServiceError = LicensingAPI.Client.RestApiException.OnlineServiceError;

namespace LicensingAPI.Client.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Maps each status to the expected ErrorCode. Null means the client should let the
        /// HttpException through unwrapped, as for 400 Bad Request.
        /// </summary>
        public static readonly TheoryData<HttpStatusCode, ServiceError?> ErrorStatuses = new TheoryData<HttpStatusCode, ServiceError?>
        {
            { HttpStatusCode.NotFound, ServiceError.LicenceUnknown },
            { HttpStatusCode.Conflict, ServiceError.LicenceAmbiguous },
            { HttpStatusCode.PaymentRequired, ServiceError.LicencePaidOrderNotFound },
            { HttpStatusCode.InternalServerError, ServiceError.InternalServerError },
            { HttpStatusCode.BadRequest, null }
        };

        private static RestApiClient ClientAnswered(HttpStatusCode status, string body = "")
        {
            return new RestApiClient(Responder.Answer((int)status, body));
        }

        private static void AssertServiceError(Exception e, HttpStatusCode status, ServiceError? error)
        {
            // For 404 with LicenceUnknown, e must be exactly a RestApiException whose
            // InnerException is an HttpException with code 404. For 400 with null, e itself must
            // be that HttpException.
            var inner = error == null ? e : Assert.IsType<RestApiException>(e).InnerException;
            Assert.Equal((int)status, Assert.IsType<HttpException>(inner).GetHttpCode());
            if (error != null)
            {
                Assert.Equal(error, ((RestApiException)e).ErrorCode);
            }
        }

        [Theory]
        [MemberData(nameof(ErrorStatuses))]
        public async Task PackageUpdateErrorStatusBecomesServiceError(HttpStatusCode status, ServiceError? error)
        {
            var client = ClientAnswered(status);
            var e = await Record.ExceptionAsync(() => client.RequestUpdatePackage(new PackageUpdateModel(), CancellationToken.None));
            AssertServiceError(e, status, error);
        }

        [Theory]
        [MemberData(nameof(ErrorStatuses))]
        public async Task DeactivationErrorStatusBecomesServiceError(HttpStatusCode status, ServiceError? error)
        {
            var client = ClientAnswered(status);
            var e = await Record.ExceptionAsync(() => client.SubmitDeactivatedLicense(new LicenseDeactivationModel()));
            AssertServiceError(e, status, error);
        }

        [Fact]
        public async Task DeactivationEndsCancelledWhenItsRequestIsCancelled()
        {
            // The OS completes connections queued on this listener, but nothing reads or answers
            // them, so the request waits with no reply.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var client = new RestApiClient(new Uri($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/"));
            var deactivation = client.SubmitDeactivatedLicense(new LicenseDeactivationModel());
            // Disposing the client while the request is in flight is expected to end the
            // deactivation task as cancelled, not faulted.
            client.Dispose();
            // The 10000 ms delay bounds the wait: if deactivation is still running by then, Delay
            // wins and Assert.Same fails instead of the test hanging.
            Assert.Same(deactivation, await Task.WhenAny(deactivation, Task.Delay(10000)));
            Assert.True(deactivation.IsCanceled);
            silent.Stop();
        }

        [Fact]
        public async Task SuccessBodiesAreReadIntoResponseModels()
        {
            var license = await ClientAnswered(HttpStatusCode.OK, "<LicenseRequestResponseModel />")
                .RequestLicenseAsync(new LicenseRequestModel(), CancellationToken.None);
            var package = await ClientAnswered(HttpStatusCode.OK, "<PackageUpdateResponseModel />")
                .RequestUpdatePackage(new PackageUpdateModel(), CancellationToken.None);
            // Confirmation yields the HTTP status itself, here 202 Accepted with an empty body.
            var confirmed = await ClientAnswered(HttpStatusCode.Accepted)
                .ConfirmLicenseActivationAsync(new LicenseRequestModel(), CancellationToken.None);
            Assert.NotNull(license);
            Assert.NotNull(package);
            Assert.Equal(HttpStatusCode.Accepted, confirmed);
        }

        /// <summary>
        /// A 200 reply whose root element is not SupportResponse makes XmlSerializer throw
        /// InvalidOperationException, which the expected message names. StartsWith lets the message
        /// go on past the prefix.
        /// </summary>
        [Theory]
        [InlineData(HttpStatusCode.InternalServerError, "", "Server request failed with status code InternalServerError")]
        [InlineData(HttpStatusCode.OK, "<Other />", "InvalidOperationException when reading server response")]
        public async Task SupportRequestFailureCarriesItsMessage(HttpStatusCode status, string body, string message)
        {
            var e = await Record.ExceptionAsync(() => ClientAnswered(status, body)
                .SendSupportRequestAsync(new SupportRequest(), CancellationToken.None));
            Assert.StartsWith(message, e.Message);
        }
    }
}
