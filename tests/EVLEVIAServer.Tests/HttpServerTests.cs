/*
 * Runs the service in this process against folder-based TWAIN sources and drives it over HTTP on
 * localhost:18181. ServiceFixture, shared by the tests of HttpServerTests, builds the source
 * folders (Alpha with two coloured sheets, WIA-Alpha with one, Beta empty) and points
 * TWAIN_SOURCES and the Mono event log into a temporary folder. It then starts the service and
 * waits until /ping answers. The tests check plain answers, 404s, the Origin check, the scanner
 * list, scanned images, error messages and that a dropped connection leaves the service up.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BriviNor.Entities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EVLEVIAServer.Tests
{
	// The service as mono-service starts it: OnStart hands it to a new HttpServer as its IBriviNor.
	public class StartedService : EVLEVIAServerService.EVLEVIAServerService
	{
		public StartedService()
		{
			OnStart(new string[0]);
		}
	}

	public class ServiceFixture : IDisposable
	{
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "evlevia-" + Guid.NewGuid());

		public ServiceFixture()
		{
			// Beta gets a folder but no sheets, so its feeder is empty.
			Directory.CreateDirectory(Path.Combine(Folder, "sources", "Beta"));
			Page("Alpha", "1.png", Color.FromArgb(200, 30, 30));
			Page("Alpha", "2.png", Color.Blue);
			Page("WIA-Alpha", "1.png", Color.Green);
			// Set before the service starts, so its sources and its event log land in the
			// temporary folder.
			Environment.SetEnvironmentVariable("TWAIN_SOURCES", Path.Combine(Folder, "sources"));
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Folder, "eventlog"));
			new StartedService();
			// While nothing listens, Get throws a WebException without a response, which counts
			// here as not up yet.
			Wait(() => { try { return Get("/ping") != null; } catch (WebException) { return false; } });
		}

		// A sheet of 20 x 30 pixels at 96 DPI, all in one colour.
		private void Page(string source, string name, Color color)
		{
			Directory.CreateDirectory(Path.Combine(Folder, "sources", source));
			using (var page = new Bitmap(20, 30))
			using (var g = Graphics.FromImage(page)) {
				g.Clear(color);
				page.Save(Path.Combine(Folder, "sources", source, name), ImageFormat.Png);
			}
		}

		public static void Wait(Func<bool> done)
		{
			// Up to 100 tries 100 ms apart, about ten seconds, then one last check that fails the
			// test if it is still false.
			for (var i = 0; i < 100 && !done(); i++) {
				Thread.Sleep(100);
			}
			Assert.True(done());
		}

		// Until an entry in the service's event log holds the text.
		public void WaitForLogEntry(string text)
		{
			var log = Path.Combine(Folder, "eventlog", "EVLEVIA Server");
			// Any file under the log's folder that holds the text counts.
			Wait(() => Directory.GetFiles(log).Any(f => File.ReadAllText(f).Contains(text)));
		}

		// The port is the one in App.config.
		public static string Get(string path, HttpStatusCode status = HttpStatusCode.OK)
		{
			try {
				using (var client = new WebClient()) {
					var body = client.DownloadString("http://localhost:18181" + path);
					// DownloadString throws on an error status, so reaching here means the caller
					// must have expected OK.
					Assert.Equal(HttpStatusCode.OK, status);
					return body;
				}
			} catch (WebException e) when (e.Response is HttpWebResponse response) {
				Assert.Equal(status, response.StatusCode);
				return new StreamReader(response.GetResponseStream()).ReadToEnd();
			}
		}

		public void Dispose()
		{
			Directory.Delete(Folder, true);
		}
	}

	public class HttpServerTests : IClassFixture<ServiceFixture>
	{
		private readonly ServiceFixture service;

		public HttpServerTests(ServiceFixture service)
		{
			this.service = service;
		}

		[Fact]
		public void PingGivesTheVersionAndTheServiceLogsItToTheEventLog()
		{
			Assert.Equal("1.0.6", ServiceFixture.Get("/ping"));
			service.WaitForLogEntry("Ping result: 1.0.6");
		}

		[Fact]
		public void SayHelloGreetsTheName()
		{
			Assert.StartsWith("Hello Ada. I am ", ServiceFixture.Get("/sayhello/Ada"));
			// %3Cb%3E decodes to <b>, and the answer gives it HTML-encoded.
			Assert.StartsWith("Hello &lt;b&gt;Ada. I am ", ServiceFixture.Get("/sayhello/%3Cb%3EAda"));
		}

		[Fact]
		public void ShowGuiAnswersWhatTheServiceShows()
		{
			Assert.Equal("There is no GUI to show", ServiceFixture.Get("/showgui"));
		}

		[Fact]
		public void AnUnknownMethodAndAMissingParameterGive404()
		{
			Assert.Equal("404 Not Found", ServiceFixture.Get("/nosuchmethod", HttpStatusCode.NotFound));
			// A missing name is treated the same as an unknown method.
			Assert.Equal("404 Not Found", ServiceFixture.Get("/sayhello", HttpStatusCode.NotFound));
		}

		[Fact]
		public void OnlyAWebPageFromAnAllowedOriginMayCallAndReadTheAnswer()
		{
			using (var client = new WebClient()) {
				// An allowed Origin is echoed in Access-Control-Allow-Origin. A foreign one gets
				// 403 and no such header.
				client.Headers["Origin"] = "http://localhost:8080";
				Assert.Equal("1.0.6", client.DownloadString("http://localhost:18181/ping"));
				Assert.Equal("http://localhost:8080", client.ResponseHeaders["Access-Control-Allow-Origin"]);

				client.Headers["Origin"] = "http://foreign.example";
				var e = Assert.Throws<WebException>(() => client.DownloadString("http://localhost:18181/showgui"));
				Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)e.Response).StatusCode);
				Assert.Null(e.Response.Headers["Access-Control-Allow-Origin"]);
			}
		}

		[Fact]
		public void ScannerListsHoldTheSourcesThatHaveAWiaTwin()
		{
			// Sources sort as Alpha, Beta, WIA-Alpha. Only Alpha has a WIA- twin, so it is the
			// single device, at its source index 0.
			foreach (var method in new[] { "/getscannerlist", "/refreshscannerlist" }) {
				var device = Assert.Single(ScannerDeviceList.Deserialize(ServiceFixture.Get(method)).DeviceList);
				Assert.Equal(0, device.Index);
				Assert.Equal("Alpha", device.DeviceName);
			}
		}

		private static Bitmap[] Scan(string path, string type)
		{
			// Each answer lists Images, with Index counting from 1, the format name in Type and
			// the file as base64 in Value.
			var images = JObject.Parse(ServiceFixture.Get(path))["Images"].ToArray();
			Assert.Equal(new[] { 1, 2 }, images.Select(i => (int)i["Index"]));
			Assert.All(images, i => Assert.Equal(type, (string)i["Type"]));
			return images.Select(i => new Bitmap(new MemoryStream(Convert.FromBase64String((string)i["Value"])))).ToArray();
		}

		[Fact]
		public void GetImageGivesEachPageInTheAskedFormatResolutionAndPixelType()
		{
			// 192 DPI over the sheets' 96 DPI doubles 20 x 30 to 40 x 60, and the centre pixel
			// keeps each sheet's colour.
			var colour = Scan("/getimage/true/0/png/192/simplex/all/RGB", "PNG");
			Assert.Equal(ImageFormat.Png, colour[0].RawFormat);
			Assert.Equal(new Size(40, 60), colour[0].Size);
			Assert.Equal(Color.FromArgb(200, 30, 30).ToArgb(), colour[0].GetPixel(20, 30).ToArgb());
			Assert.Equal(Color.Blue.ToArgb(), colour[1].GetPixel(20, 30).ToArgb());

			// 288 DPI triples the size to 60 x 90. The red sheet's brightness is (200 + 30) / 510,
			// about 0.45, under the 0.5 threshold, so BW turns it black.
			var blackAndWhite = Scan("/getimage/true/0/jpeg/288/duplex/all/BW", "JPEG");
			Assert.Equal(ImageFormat.Jpeg, blackAndWhite[0].RawFormat);
			Assert.Equal(new Size(60, 90), blackAndWhite[0].Size);
			Assert.True(blackAndWhite[0].GetPixel(30, 45).GetBrightness() < 0.1f);
		}

		[Fact]
		public void AClientThatHangsUpDuringAScanLeavesTheServiceRunning()
		{
			using (var client = new TcpClient("localhost", 18181)) {
				// At 4000 DPI a 20 x 30 sheet at 96 DPI becomes about 833 x 1250 pixels.
				var request = Encoding.ASCII.GetBytes("GET /getimage/true/0/png/4000/simplex/all/RGB HTTP/1.1\r\nHost: localhost\r\n\r\n");
				client.GetStream().Write(request, 0, request.Length);
				Thread.Sleep(100);
				// Lingering on with a zero timeout makes the close send a reset instead of a
				// normal shutdown.
				client.LingerState = new LingerOption(true, 0);
			}
			// the service logs a request once its answer is written
			service.WaitForLogEntry("png, 4000");
			Assert.Equal("1.0.6", ServiceFixture.Get("/ping"));
		}

		[Fact]
		public void GetImageGivesTheMessageOfAnError()
		{
			// Index 9 is past the three sources, and index 1 is Beta with its empty feeder. Both
			// messages come back as the body with status OK.
			Assert.Equal("There is no TWAIN source with index 9.", ServiceFixture.Get("/getimage/true/9/png/20/simplex/all/RGB"));
			Assert.Equal("The feeder of Beta is empty.", ServiceFixture.Get("/getimage/true/1/png/20/simplex/all/RGB"));
		}
	}
}
