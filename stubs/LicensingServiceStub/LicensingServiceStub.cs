// A stand-in for the online licensing service, which can't be had here. It serves the product
// versions given at start and numbers support tickets; it knows and issues no licence, so every
// licence operation is refused with 404 Not Found.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using LicensingAPI.Models;
using LicensingService.Models;

namespace LicensingServiceStub
{
    public class LicensingServiceStub : IDisposable
    {
        private static readonly XmlSerializer SupportRequestSerializer = new XmlSerializer(typeof(SupportRequest));
        private static readonly XmlSerializer SupportResponseSerializer = new XmlSerializer(typeof(SupportResponse));
        private static readonly Dictionary<string, XmlSerializer> RefusedRoutes = new Dictionary<string, XmlSerializer>
        {
            ["PUT license/activation"] = new XmlSerializer(typeof(LicenseRequestModel)),
            ["POST license/confirmation"] = new XmlSerializer(typeof(LicenseRequestModel)),
            ["PUT license/deactivation"] = new XmlSerializer(typeof(LicenseDeactivationModel)),
            ["POST package/update"] = new XmlSerializer(typeof(PackageUpdateModel))
        };

        private readonly HttpListener listener = new HttpListener();
        private readonly IDictionary<string, string> versions;
        private readonly string basePath;
        private int lastTicketId;

        public LicensingServiceStub(string prefix, IDictionary<string, string> versions)
        {
            this.versions = versions;
            this.basePath = new Uri(prefix).AbsolutePath;
            this.listener.Prefixes.Add(prefix);
            this.listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            var versions = args.Skip(1).Select(pair => pair.Split('=')).ToDictionary(pair => pair[0], pair => pair[1]);
            using (new LicensingServiceStub(args[0], versions))
            {
                Console.WriteLine($"Serving on {args[0]}; stop with Ctrl+C");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Serve()
        {
            while (this.listener.IsListening)
            {
                try
                {
                    this.Respond(this.listener.GetContext());
                }
                catch (Exception) when (!this.listener.IsListening)
                {
                }
            }
        }

        private void Respond(HttpListenerContext context)
        {
            const string versionRoute = "GET version/";
            var route = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath.Substring(this.basePath.Length);
            var response = context.Response;
            var body = new MemoryStream();
            try
            {
                if (route.StartsWith(versionRoute))
                {
                    if (this.versions.TryGetValue(route.Substring(versionRoute.Length), out var version))
                    {
                        var bytes = Encoding.UTF8.GetBytes(version);
                        body.Write(bytes, 0, bytes.Length);
                    }
                    else
                    {
                        response.StatusCode = 404;
                    }
                }
                else if (route == "POST support/create")
                {
                    SupportRequestSerializer.Deserialize(context.Request.InputStream);
                    SupportResponseSerializer.Serialize(body, new SupportResponse { TicketId = Interlocked.Increment(ref this.lastTicketId) });
                }
                else if (RefusedRoutes.TryGetValue(route, out var serializer))
                {
                    serializer.Deserialize(context.Request.InputStream);
                    response.StatusCode = 404;
                }
                else
                {
                    response.StatusCode = 400;
                }
            }
            catch (InvalidOperationException)
            {
                response.StatusCode = 400;
            }

            body.WriteTo(response.OutputStream);
            response.Close();
        }

        public void Dispose()
        {
            this.listener.Close();
        }
    }
}
