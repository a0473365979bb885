/*
 * Checks the schema download tool against local servers. It follows the schemaLocation of include,
 * import and redefine, and saves the files under -dir in the same layout they have on the server.
 * It skips locations that fall outside -dir and files already there, fetches each schema in a
 * cycle once, and downloads absolute https locations. Server answers plain HTTP through
 * HttpListener. TlsServer is a small HTTPS responder over a raw TcpListener with a self-signed
 * certificate, for the https case.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Tools.Tests
{
	public class TalviLinTests
	{
		const string Tool = "011_talviLin";
		/// <summary>
		/// The opening xs:schema element that starts every served file.
		/// </summary>
		const string Head = "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\">";

		/// <summary>Serves the files under root on 127.0.0.1 until disposed.</summary>
		sealed class Server : IDisposable
		{
			readonly HttpListener listener = new HttpListener();
			public readonly string Url;

			public Server(string root)
			{
				// Binding a TcpListener to port 0 gets a free port from the OS; it is stopped and
				// its port number given to HttpListener, whose prefix needs a fixed port.
				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				int port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
				Url = "http://127.0.0.1:" + port + "/";
				listener.Prefixes.Add(Url);
				listener.Start();
				// Serves one request at a time in the background. Once Dispose closes the
				// listener, GetContext throws and the loop returns.
				Task.Run(() =>
				{
					while (listener.IsListening)
					{
						HttpListenerContext context;
						try { context = listener.GetContext(); }
						catch (Exception) { return; }
						// The URL path is mapped under root; a missing file gets 404 with an empty
						// body.
						string path = Path.Combine(root, context.Request.Url.AbsolutePath.TrimStart('/'));
						if (File.Exists(path))
						{
							byte[] body = File.ReadAllBytes(path);
							context.Response.OutputStream.Write(body, 0, body.Length);
						}
						else
							context.Response.StatusCode = 404;
						context.Response.Close();
					}
				});
			}

			public void Dispose()
			{
				listener.Close();
			}
		}

		/// <summary>
		/// Serves the files under root over https on 127.0.0.1 with a certificate of its own, which
		/// a tool started with SSL_CERT_FILE=certFile trusts.
		/// </summary>
		sealed class TlsServer : IDisposable
		{
			/// <summary>
			/// Port 0 lets the OS pick a free port, which is read back after Start.
			/// </summary>
			readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			public readonly string Url;

			public TlsServer(string root, string certFile)
			{
				using RSA key = RSA.Create(2048);
				CertificateRequest request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
				names.AddIpAddress(IPAddress.Loopback);
				request.CertificateExtensions.Add(names.Build());
				X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
				File.WriteAllText(certFile, certificate.ExportCertificatePem());
				listener.Start();
				Url = "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
				// Each connection is handled in turn: a TLS handshake, then reading the request,
				// then one response with Content-Length and Connection: close, after which stream
				// and client are disposed. Once Dispose stops the listener, AcceptTcpClient throws
				// and the loop ends.
				Task.Run(() =>
				{
					while (true)
					{
						TcpClient client;
						try { client = listener.AcceptTcpClient(); }
						catch (Exception) { return; }
						using (client)
						using (SslStream stream = new SslStream(client.GetStream()))
						{
							stream.AuthenticateAsServer(certificate);
							StreamReader reader = new StreamReader(stream);
							// The request line "GET /t.xsd HTTP/1.1" splits to "/t.xsd" as its
							// second word.
							string path = Path.Combine(root, reader.ReadLine().Split(' ')[1].TrimStart('/'));
							// Reads header lines until the empty line that ends the request head.
							while (reader.ReadLine().Length > 0) { }
							bool found = File.Exists(path);
							byte[] body = found ? File.ReadAllBytes(path) : new byte[0];
							string head = (found ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
							stream.Write(Encoding.ASCII.GetBytes(head));
							stream.Write(body);
						}
					}
				});
			}

			public void Dispose()
			{
				listener.Stop();
			}
		}

		[Fact]
		public void DownloadsSchemaTreeMirroringServerLayout()
		{
			using Workspace ws = new Workspace();
			ws.Write("srv/main.xsd", Head + "<xs:include schemaLocation=\"common.xsd\"/><xs:import namespace=\"urn:x\" schemaLocation=\"sub/types.xsd\"/></xs:schema>");
			ws.Write("srv/common.xsd", Head + "</xs:schema>");
			ws.Write("srv/sub/types.xsd", Head + "<xs:include schemaLocation=\"more.xsd\"/><xs:redefine schemaLocation=\"../common.xsd\"/></xs:schema>");
			ws.Write("srv/sub/more.xsd", Head + "</xs:schema>");
			using Server server = new Server(ws.PathOf("srv"));

			var (code, output) = ws.Run(Tool, "-url", server.Url + "main.xsd", "-dir", "out");

			Assert.Equal(0, code);
			Assert.Contains("Download Complete.", output);
			Assert.DoesNotContain("lies outside", output);
			// Files gives the sorted paths, all beginning with "out/".
			Assert.Equal(new[] { "out/common.xsd", "out/main.xsd", "out/sub/more.xsd", "out/sub/types.xsd" }, Files(ws, "out"));
			Assert.Equal(ws.Read("srv/sub/types.xsd"), ws.Read("out/sub/types.xsd"));
		}

		[Fact]
		public void SkipsLocationsOutsideDirAndFilesAlreadyThere()
		{
			using Workspace ws = new Workspace();
			// The second location climbs above the host's root.
			ws.Write("srv/a/main.xsd", Head + "<xs:import schemaLocation=\"../up.xsd\"/><xs:import schemaLocation=\"../../../../up.xsd\"/><xs:include schemaLocation=\"kept.xsd\"/></xs:schema>");
			ws.Write("srv/up.xsd", Head + "</xs:schema>");
			ws.Write("srv/a/kept.xsd", Head + "</xs:schema>");
			ws.Write("out/kept.xsd", "local");
			using Server server = new Server(ws.PathOf("srv"));

			// Starting at a/main.xsd makes out stand for folder a, so ../up.xsd falls outside out.
			// out/kept.xsd already exists, so it is not fetched and keeps "local".
			var (code, output) = ws.Run(Tool, "-url", server.Url + "a/main.xsd", "-dir", "out");

			Assert.Equal(0, code);
			Assert.Contains("lies outside out/. Skipping download.", output);
			Assert.Contains("File out/kept.xsd already exists. Skipping download.", output);
			Assert.Equal(new[] { "out/kept.xsd", "out/main.xsd" }, Files(ws, "out"));
			Assert.Equal("local", ws.Read("out/kept.xsd"));
		}

		[Fact]
		public void FollowsACycleOfSchemasOnce()
		{
			using Workspace ws = new Workspace();
			// a.xsd includes itself, and a to b to c leads back to a; each is saved once, giving
			// exactly three files.
			ws.Write("srv/a.xsd", Head + "<xs:include schemaLocation=\"a.xsd\"/><xs:include schemaLocation=\"b.xsd\"/></xs:schema>");
			ws.Write("srv/b.xsd", Head + "<xs:include schemaLocation=\"c.xsd\"/></xs:schema>");
			ws.Write("srv/c.xsd", Head + "<xs:include schemaLocation=\"a.xsd\"/></xs:schema>");
			using Server server = new Server(ws.PathOf("srv"));

			var (code, output) = ws.Run(Tool, "-url", server.Url + "a.xsd", "-dir", "out");

			Assert.Equal(0, code);
			Assert.Contains("Download Complete.", output);
			Assert.Equal(new[] { "out/a.xsd", "out/b.xsd", "out/c.xsd" }, Files(ws, "out"));
		}

		[Fact]
		public void FetchesAnAbsoluteHttpsLocation()
		{
			using Workspace ws = new Workspace();
			// Set before the tool runs, so the tool trusts the certificate that TlsServer writes
			// to cert.pem.
			ws.Environment["SSL_CERT_FILE"] = ws.PathOf("cert.pem");
			ws.Write("tls/t.xsd", Head + "</xs:schema>");
			using TlsServer tls = new TlsServer(ws.PathOf("tls"), ws.PathOf("cert.pem"));
			// The import is an absolute https URL on a different port from server.
			ws.Write("srv/main.xsd", Head + "<xs:import schemaLocation=\"" + tls.Url + "t.xsd\"/></xs:schema>");
			using Server server = new Server(ws.PathOf("srv"));

			var (code, output) = ws.Run(Tool, "-url", server.Url + "main.xsd", "-dir", "out");

			Assert.Equal(0, code);
			Assert.Contains("Downloading " + tls.Url + "t.xsd", output);
			string host = tls.Url.Substring("https://".Length);
			Assert.Equal(new[] { "out/" + host + "t.xsd", "out/main.xsd" }, Files(ws, "out"));
		}

		[Fact]
		public void RejectsMissingAndUnknownOptions()
		{
			using Workspace ws = new Workspace();

			// -url without a value and without -dir is rejected.
			var (code, output) = ws.Run(Tool, "-url");
			Assert.Equal(1, code);
			Assert.Contains("-url xmlSchemaUrl and -dir dirName paramaters are required.", output);

			(code, output) = ws.Run(Tool, "-url", "http://127.0.0.1:1/x.xsd", "-depth", "2");
			Assert.Equal(1, code);
			Assert.Contains("Error: Unknown parameter: -depth", output);
		}

		/// <summary>
		/// Lists every file under dir, in all subfolders, as a path relative to ws.Dir. The list is
		/// sorted ordinally so the result does not depend on file system order.
		/// </summary>
		static string[] Files(Workspace ws, string dir)
		{
			string[] files = Directory.GetFiles(ws.PathOf(dir), "*", SearchOption.AllDirectories);
			for (int i = 0; i < files.Length; i++)
				files[i] = Path.GetRelativePath(ws.Dir, files[i]);
			Array.Sort(files, StringComparer.Ordinal);
			return files;
		}
	}
}
