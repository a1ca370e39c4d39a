// Stands in for the private game server: its HTTPS API on 443 (launcher updates and the mod's
// extra API), its realtime TCP port 9341 (only probed by the launcher) and its UDP sync relay on
// 9342. Everything is kept in memory and forgotten on exit.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RF4ServerStub;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        string address = "127.0.0.1";
        int httpsPort = 443;
        int tcpPort = 9341;
        int udpPort = 9342;
        string updatesDir = "updates";
        string certOut = "rf4_server_cert.pem";
        // Options come in pairs; a lone or unknown one prints the usage.
        for (int i = 0; i < args.Length; i += 2)
        {
            string value = i + 1 < args.Length ? args[i + 1] : null;
            switch (value == null ? "" : args[i])
            {
                case "--address": address = value; break;
                case "--https-port": httpsPort = int.Parse(value); break;
                case "--tcp-port": tcpPort = int.Parse(value); break;
                case "--udp-port": udpPort = int.Parse(value); break;
                case "--updates": updatesDir = value; break;
                case "--cert-out": certOut = value; break;
                default:
                    Console.Error.WriteLine("usage: RF4ServerStub [--address 127.0.0.1] [--https-port 443] [--tcp-port 9341] [--udp-port 9342] [--updates DIR] [--cert-out FILE.pem]");
                    return 2;
            }
        }

        IPAddress ip = IPAddress.Parse(address);
        X509Certificate2 cert = CreateCertificate(ip);
        File.WriteAllText(certOut, cert.ExportCertificatePem() + "\n");
        Console.WriteLine("thumbprint: " + cert.Thumbprint);

        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(ip, httpsPort, l => l.UseHttps(cert)));
        WebApplication app = builder.Build();
        UpdateApi.Map(app, updatesDir);
        new ExtraApi().Map(app);
        await app.StartAsync();

        var realtime = new TcpListener(ip, tcpPort);
        realtime.Start();
        _ = AcceptAndCloseAsync(realtime);

        using var relay = new SyncRelay(new IPEndPoint(ip, udpPort));
        relay.Start();

        Console.WriteLine($"ready: https://{address}:{httpsPort}, tcp {tcpPort}, udp {udpPort}");
        await app.WaitForShutdownAsync();
        realtime.Stop();
        return 0;
    }

    /// <summary>Self-signed server certificate for the listen address (SAN IP).</summary>
    private static X509Certificate2 CreateCertificate(IPAddress ip)
    {
        using RSA rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=" + ip, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(ip);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        DateTimeOffset now = DateTimeOffset.UtcNow;
        using X509Certificate2 created = req.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));
        // Round-trip through PKCS#12 so TLS gets a certificate with a persisted private key.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    /// <summary>The realtime port: the launcher only checks that it accepts connections.</summary>
    private static async Task AcceptAndCloseAsync(TcpListener listener)
    {
        while (true)
        {
            try
            {
                using TcpClient client = await listener.AcceptTcpClientAsync();
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
            }
        }
    }
}
