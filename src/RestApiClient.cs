/*
 * Wraps an HttpClient that calls a licensing web service. Each operation serializes its request
 * model to XML through GenerateContent, sends it to a path relative to the base address, and then
 * either deserializes the XML reply or turns a non-success status into an exception.
 * RequestUpdatePackage and SubmitDeactivatedLicense map NotFound, Conflict, PaymentRequired and
 * InternalServerError onto RestApiException codes and keep the HttpException as the inner
 * exception. Two methods build their tasks with ContinueWith and a TaskCompletionSource instead of
 * await. The HttpClient is created in the constructor and released by Dispose.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Serialization;
using LicensingAPI.Models;
using LicensingService.Models;
using LicenseRequestModel = LicensingAPI.Models.LicenseRequestModel;

namespace LicensingAPI.Client
{
    public class RestApiClient : IDisposable
    {
        /// <summary>
        /// Set up once per instance with credentials and a base address, so every request path
        /// below is relative to that address.
        /// </summary>
        private HttpClient httpClient;
        private static readonly Uri DefaultServiceUri = new Uri("https://update.licensing.example/");
        /// <summary>
        /// Each serializer is built once per type and is shared by every instance and every call.
        /// </summary>
        private static readonly XmlSerializer _licenseRequestModelSerializer = new XmlSerializer(typeof(LicenseRequestModel));
        private static readonly XmlSerializer _licenseRequestResponseSerializer = new XmlSerializer(typeof(LicenseRequestResponseModel));
        private static readonly XmlSerializer _packageUpdateModelSerializer = new XmlSerializer(typeof(PackageUpdateModel));
        private static readonly XmlSerializer _packageUpdateResponseSerializer = new XmlSerializer(typeof(PackageUpdateResponseModel));
        private static readonly XmlSerializer _licenseDeactivationModelSerializer = new XmlSerializer(typeof(LicenseDeactivationModel));
        private static readonly XmlSerializer _supportRequestSerializer = new XmlSerializer(typeof(SupportRequest));
        private static readonly XmlSerializer _supportResponseSerializer = new XmlSerializer(typeof(SupportResponse));



        /// <summary>
        /// The ToXmlHttpContent overloads choose the serializer that matches the argument's type
        /// and then defer to GenerateContent.
        /// </summary>
        private HttpContent ToXmlHttpContent(LicenseRequestModel licenseRequestModel)
        {
            return GenerateContent(licenseRequestModel, _licenseRequestModelSerializer);
        }

        /// <summary>
        /// Sends a PUT to license/activation. On a 2xx status the body stream is deserialized as
        /// LicenseRequestResponseModel; otherwise an HttpException carries the numeric status and
        /// the reason phrase.
        /// </summary>
        public async Task<LicenseRequestResponseModel> RequestLicenseAsync(LicenseRequestModel licenseRequestModel, CancellationToken cancellationToken)
        {
            var response = await this.httpClient.PutAsync("license/activation", ToXmlHttpContent(licenseRequestModel), cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStreamAsync();
                return (LicenseRequestResponseModel)_licenseRequestResponseSerializer.Deserialize(content);
            }

            throw new HttpException((int)response.StatusCode, response.ReasonPhrase);
        }

        /// <summary>
        /// Posts the same model that activation uses, but to license/confirmation. It returns the
        /// success status itself, such as 200 or 204, so the caller can tell which success it got.
        /// </summary>
        public async Task<HttpStatusCode> ConfirmLicenseActivationAsync(LicenseRequestModel licenseRequestModel, CancellationToken cancellationToken)
        {
            var response = await this.httpClient.PostAsync("license/confirmation", ToXmlHttpContent(licenseRequestModel), cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                return response.StatusCode;
            }

            throw new HttpException((int)response.StatusCode, response.ReasonPhrase);
        }

        public async Task<Version> GetNewestVersionAsync(string productNumber, CancellationToken cancellationToken)
        {
            var response = await this.httpClient.GetAsync($"version/{productNumber}", cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                return new Version(await response.Content.ReadAsStringAsync());
            }

            throw new HttpException((int)response.StatusCode, response.ReasonPhrase);
        }

        private HttpContent ToXmlHttpContent(PackageUpdateModel versionUpdateModel)
        {
            return GenerateContent(versionUpdateModel, _packageUpdateModelSerializer);
        }

        public async Task<PackageUpdateResponseModel> RequestUpdatePackage(PackageUpdateModel versionUpdateModel, CancellationToken cancellationToken)
        {
            var response = await this.httpClient.PostAsync("package/update", ToXmlHttpContent(versionUpdateModel), cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStreamAsync();
                return (PackageUpdateResponseModel)_packageUpdateResponseSerializer.Deserialize(content);
            }

            // The HttpException is built first so that every branch can either wrap it or throw it
            // directly.
            var httpException = new HttpException((int)response.StatusCode, response.ReasonPhrase);
            // Each of these four statuses becomes a RestApiException code. Any other failure, for
            // example 403, throws the bare HttpException.
            switch (response.StatusCode)
            {
                case HttpStatusCode.NotFound:
                    throw new RestApiException(RestApiException.OnlineServiceError.LicenceUnknown, httpException);
                case HttpStatusCode.Conflict:
                    throw new RestApiException(RestApiException.OnlineServiceError.LicenceAmbiguous, httpException);
                case HttpStatusCode.PaymentRequired:
                    throw new RestApiException(RestApiException.OnlineServiceError.LicencePaidOrderNotFound, httpException);
                case HttpStatusCode.InternalServerError:
                    throw new RestApiException(RestApiException.OnlineServiceError.InternalServerError, httpException);
                default:
                    throw httpException;
            }
        }



        /// <summary>
        /// Uses DefaultServiceUri as the base address.
        /// </summary>
        public RestApiClient() : this(DefaultServiceUri)
        {
        }

        /// <summary>
        /// The base path should end in a slash, so that relative paths such as license/activation
        /// are appended to it instead of replacing its last segment.
        /// </summary>
        public RestApiClient(Uri serviceUri)
        {
            var httpClientHandler = new HttpClientHandler()
            {
                Credentials = new NetworkCredential("<service-user>", "<service-password>")
            };

            this.httpClient = new HttpClient(httpClientHandler);
            this.httpClient.BaseAddress = serviceUri;
        }

        /// <summary>
        /// Rewinding to position 0 is required. Without the Seek, StreamContent would start reading
        /// at the end and send an empty body. The returned content owns the MemoryStream and
        /// disposes it along with itself.
        /// </summary>
        private HttpContent GenerateContent(object model, XmlSerializer serializer)
        {
            var xmlStream = new MemoryStream();
            serializer.Serialize(xmlStream, model);
            xmlStream.Seek(0, SeekOrigin.Begin);
            return new StreamContent(xmlStream)
            {
                Headers = { ContentType = new MediaTypeHeaderValue("application/xml") }
            };
        }

        private HttpContent ToXmlHttpContent(LicenseDeactivationModel licenseModel)
        {
            return GenerateContent(licenseModel, _licenseDeactivationModelSerializer);
        }

        private HttpContent ToXmlHttpContent(SupportRequest supportRequestModel)
        {
            return GenerateContent(supportRequestModel, _supportRequestSerializer);
        }


        /// <summary>
        /// The result is a plain Task driven by a TaskCompletionSource. The continuation maps a
        /// faulted send to t.Exception, a canceled send to cancellation, and a 2xx status to
        /// completion. Failure statuses map to the same RestApiException codes that
        /// RequestUpdatePackage uses.
        /// </summary>
        public Task SubmitDeactivatedLicense(LicenseDeactivationModel licenseDeactivationModel)
        {
            TaskCompletionSource<bool> resultCompletionSource = new TaskCompletionSource<bool>();

            this.httpClient.PutAsync("license/deactivation", ToXmlHttpContent(licenseDeactivationModel)).ContinueWith(t =>
            {
                // IsFaulted and IsCanceled must be checked before t.Result is read, because
                // reading Result on such a task throws inside the continuation.
                if (t.IsFaulted)
                {
                    resultCompletionSource.SetException(t.Exception);
                    return;
                }

                if (t.IsCanceled)
                {
                    resultCompletionSource.SetCanceled();
                    return;
                }

                if (t.Result.IsSuccessStatusCode)
                {
                    resultCompletionSource.SetResult(true);
                    return;
                }

                var httpException = new HttpException((int)t.Result.StatusCode, t.Result.ReasonPhrase);
                switch (t.Result.StatusCode)
                {
                    case HttpStatusCode.NotFound:
                        resultCompletionSource.SetException(new RestApiException(RestApiException.OnlineServiceError.LicenceUnknown, httpException));
                        break;
                    case HttpStatusCode.Conflict:
                        resultCompletionSource.SetException(new RestApiException(RestApiException.OnlineServiceError.LicenceAmbiguous, httpException));
                        break;
                    case HttpStatusCode.InternalServerError:
                        resultCompletionSource.SetException(new RestApiException(RestApiException.OnlineServiceError.InternalServerError, httpException));
                        break;
                    case HttpStatusCode.PaymentRequired:
                        resultCompletionSource.SetException(new RestApiException(RestApiException.OnlineServiceError.LicencePaidOrderNotFound, httpException));
                        break;
                    default:
                        resultCompletionSource.SetException(httpException);
                        break;
                }
            });
            return resultCompletionSource.Task;
        }

        /// <summary>
        /// On success the task resolves to the TicketId from the SupportResponse. A non-success
        /// status becomes a plain Exception whose message contains the status and the reason.
        /// </summary>
        public Task<int> SendSupportRequestAsync(SupportRequest supportRequest, CancellationToken cancelToken)
        {
            TaskCompletionSource<int> resultCompletionSource = new TaskCompletionSource<int>();

            this.httpClient.PostAsync("support/create", ToXmlHttpContent(supportRequest), cancelToken).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    resultCompletionSource.SetException(t.Exception);
                    return;
                }

                // Reading t.Result on a canceled send throws. This outer catch then faults the
                // returned task, so it does not stay pending.
                try
                {
                    var response = t.Result;
                    if (response.IsSuccessStatusCode)
                    {
                        try
                        {
                            // The .Result call blocks the continuation's thread until the body
                            // stream is available.
                            var responseStream = response.Content.ReadAsStreamAsync().Result;
                            var supportResponse = (SupportResponse)_supportResponseSerializer.Deserialize(responseStream);
                            resultCompletionSource.SetResult(supportResponse.TicketId);
                        }
                        catch (Exception e)
                        {
                            // Read or deserialization errors are rewrapped with the type name in
                            // front, for example "InvalidOperationException when reading server
                            // response: ...".
                            var msg = $"{e.GetType().Name} when reading server response: {e.Message}";
                            resultCompletionSource.SetException(new Exception(msg));
                        }
                    }
                    else
                    {
                        resultCompletionSource.SetException(new Exception(
                            $"Server request failed with status code {response.StatusCode} and reason {response.ReasonPhrase}"));
                    }
                }
                catch (Exception e)
                {
                    resultCompletionSource.SetException(e);
                }
            });

            return resultCompletionSource.Task;
        }

        #region IDisposable

        // To detect redundant calls
        private bool disposedValue = false;

        /// <summary>
        /// The flag turns repeated calls into no-ops. The HttpClient is disposed only when the
        /// caller passes disposing as true, as Dispose() does.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    this.httpClient.Dispose();
                }

                disposedValue = true;
            }
        }


        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

    }
}
