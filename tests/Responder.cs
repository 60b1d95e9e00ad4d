/*
 * FreeLocalUri asks the OS for a free loopback port by binding to port 0, then releases it and
 * returns an http URI on that port. Answer listens on such a URI and returns at once; its
 * continuation serves whatever request arrives first.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LicensingAPI.Client.Tests
{
    // Answers the first request it gets with one given status and body, then stops.
    public static class Responder
    {
        public static Uri FreeLocalUri()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new Uri($"http://127.0.0.1:{port}/");
        }

        public static Uri Answer(int status, string body)
        {
            var uri = FreeLocalUri();
            var listener = new HttpListener();
            listener.Prefixes.Add(uri.ToString());
            listener.Start();
            // Answering closes the listener, so a second request to the same URI is not served.
            listener.GetContextAsync().ContinueWith(t =>
            {
                var response = t.Result.Response;
                var bytes = Encoding.UTF8.GetBytes(body);
                response.StatusCode = status;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
                listener.Close();
            });
            return uri;
        }
    }
}
