/*
 * Calls each client operation in a fixed order and prints one line per call: its result, or the
 * exception type plus any service error code and HTTP status. Show awaits each call and catches
 * its failure, so one failing call never stops the later ones.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using LicensingAPI.Client;
using LicensingAPI.Models;
using LicensingService.Models;

namespace Example
{
    // Makes each call of RestApiClient once: Example.exe <serviceUri> <productNumber>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var none = CancellationToken.None;
            using (var client = new RestApiClient(new Uri(args[0])))
            {
                // Given only one argument, args[1] throws inside this lambda, so Show prints
                // "Newest version: IndexOutOfRangeException" and the other calls still run.
                await Show("Newest version", async () => await client.GetNewestVersionAsync(args[1], none));
                await Show("Support ticket", async () => await client.SendSupportRequestAsync(new SupportRequest(), none));
                await Show("Activation", async () => await client.RequestLicenseAsync(new LicenseRequestModel(), none));
                await Show("Confirmation", async () => await client.ConfirmLicenseActivationAsync(new LicenseRequestModel(), none));
                await Show("Package update", async () => await client.RequestUpdatePackage(new PackageUpdateModel(), none));
                await Show("Deactivation", async () =>
                {
                    await client.SubmitDeactivatedLicense(new LicenseDeactivationModel());
                    return "submitted";
                });
            }
        }

        private static async Task Show(string call, Func<Task<object>> run)
        {
            try
            {
                Console.WriteLine($"{call}: {await run()}");
            }
            catch (Exception e)
            {
                var line = $"{call}: {e.GetType().Name}";
                if (e is RestApiException serviceError)
                {
                    line += " " + serviceError.ErrorCode;
                }

                // Looks one level deep. A RestApiException holding an HttpException with code 404
                // and ErrorCode LicenceUnknown prints "Package update: RestApiException
                // LicenceUnknown (HTTP 404)".
                var httpError = e as HttpException ?? e.InnerException as HttpException;
                if (httpError != null)
                {
                    line += $" (HTTP {httpError.GetHttpCode()})";
                }

                Console.WriteLine(line);
            }
        }
    }
}
