// Stand-in for the download servers that the catalog's URLs name; not part of MCDownloader.
// Runs as an HTTPS proxy: takes "CONNECT host:443", answers 200, speaks TLS with a certificate
// for that host signed by its own test CA, and answers the GET with <folder>/<URL path>, or 404.
// Usage: DownloadHost <folder> <ca.pem> [port]; it writes the CA certificate as PEM to <ca.pem>
// and prints "Listening on <port>".
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

string folder = args[0];
using RSA caKey = RSA.Create(2048);
var caRequest = new CertificateRequest("CN=DownloadHost Test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
X509Certificate2 ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
File.WriteAllText(args[1], ca.ExportCertificatePem());

var listener = new TcpListener(IPAddress.Loopback, args.Length > 2 ? int.Parse(args[2]) : 0);
listener.Start();
Console.WriteLine("Listening on " + ((IPEndPoint)listener.LocalEndpoint).Port);
while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

async Task Serve(TcpClient client)
{
    using (client)
    {
        NetworkStream stream = client.GetStream();
        string host = (await ReadRequestLine(stream)).Split(' ')[1].Split(':')[0];
        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
        using var tls = new SslStream(stream);
        await tls.AuthenticateAsServerAsync(HostCertificate(host));
        string path = Uri.UnescapeDataString((await ReadRequestLine(tls)).Split(' ')[1]);
        string file = Path.Combine(folder, path.TrimStart('/'));
        bool found = File.Exists(file);
        byte[] body = found ? File.ReadAllBytes(file) : [];
        string status = found ? "200 OK" : "404 Not Found";
        await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
        await tls.WriteAsync(body);
    }
}

// Reads a request's head up to its blank line and returns its first line.
async Task<string> ReadRequestLine(Stream stream)
{
    var head = new StringBuilder();
    var one = new byte[1];
    while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1)
    {
        head.Append((char)one[0]);
    }
    return head.ToString().Split("\r\n")[0];
}

X509Certificate2 HostCertificate(string host)
{
    RSA key = RSA.Create(2048);
    var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName(host);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    byte[] serial = RandomNumberGenerator.GetBytes(8);
    return request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), serial).CopyWithPrivateKey(key);
}
