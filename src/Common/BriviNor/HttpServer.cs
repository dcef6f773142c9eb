/*
 * Serves a small HTTP API for TWAIN scanners: the first path segment names a public lowercase
 * method of this class, and the remaining segments become its string arguments. The constructor
 * starts a background thread that binds the listener to configured host names and to every IPv4
 * address of the machine, then hands each incoming context to the thread pool. AcceptRequest
 * checks the Origin header, resolves the method by reflection, invokes it and writes its string
 * result. The scanner methods list sources or acquire images through Twain32 and return JSON text.
 * Progress and errors go to the IBriviNor host through AddMessage and Log.
 */
using System;
using System.Net;
using System.Text;
using System.Reflection;
using System.Linq;
using System.Threading;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Configuration;

using Newtonsoft.Json;
using Saraff.Twain;
using System.Drawing.Imaging;
using System.Drawing;
using System.IO;

using BriviNor.Entities;

namespace BriviNor
{
	public class HttpServer
	{
		public string Version { get { return "1.0.6"; } }
		public IBriviNor Application { get; set; }

		public HttpServer(IBriviNor app)
		{
			Application = app;
			Application.AddMessage("Welcome to EVLEVIAServer :)");

			// Because the thread is a background thread, the process can exit while the blocking
			// accept loop is still running.
			var t = new Thread(new ThreadStart(Start));
			t.IsBackground = true;
			t.Start();
		}

		private void Start()
		{
			// create the listener
			HttpListener httpListener = new HttpListener();
			// a client that is gone can't be answered: a failed write must not end the process
			httpListener.IgnoreWriteExceptions = true;

			string prefixes = ConfigurationManager.AppSettings["HttpPrefixes"];
			string port = ConfigurationManager.AppSettings["HttpPort"];
			string showedhttp = "";

			if (!String.IsNullOrEmpty(prefixes))
			{
				var prefixList = prefixes.Split(new char[] { ',' });
				foreach (var prefix in prefixList)
				{
					var localPrefix = "http://" + prefix.Trim() + ":" + port + "/";
					httpListener.Prefixes.Add(localPrefix);
					showedhttp += localPrefix + " ";
				}
			}

			var host = Dns.GetHostEntry(Dns.GetHostName());
			foreach (var ip in host.AddressList)
			{
				// Only IPv4 addresses get a prefix; the host's IPv6 addresses are not bound.
				if (ip.AddressFamily == AddressFamily.InterNetwork)
				{
					var url = "http://" + ip.ToString().Trim() + ":" + port + "/";
					httpListener.Prefixes.Add(url);
					showedhttp += url + " ";
				}
			}

			try
			{
				Application.AddMessage("Server starting...");
				httpListener.Start();
				Application.AddMessage("Server started at " + showedhttp);
			}
			catch (Exception ex)
			{
				// A failed start is only reported; the loop below then ends as soon as GetContext
				// throws.
				Application.AddMessage(ex.Message);
			}
			Application.Log();

			try
			{
				// queue each new request on the thread pool
				while (true)
				{
					// GetContext blocks until a request arrives. Any exception ends the loop and
					// the thread silently, and no further requests are served.
					ThreadPool.QueueUserWorkItem(AcceptRequest, httpListener.GetContext());
				}
			}
			catch (Exception)
			{
			}

		}

		private void AcceptRequest(object o)
		{
			var context = o as HttpListenerContext;
			var request = context.Request;
			var response = context.Response;

			var properties = IPGlobalProperties.GetIPGlobalProperties ();
            // The lookup matches only the remote port and just logs when no active connection has
            // it; the request is served either way.
            var connect = from i in properties.GetActiveTcpConnections() where i.RemoteEndPoint.Port == request.RemoteEndPoint.Port select i;
			if(connect.FirstOrDefault() == null)
			{
				Application.AddMessage(request.RemoteEndPoint.Port.ToString() + " is null");
			}

			// For /sayhello/Ann the segments are "sayhello" and "Ann", so method becomes
			// "sayhello" and parameters ["Ann"]. Empty segments from doubled slashes are dropped.
			var domains = request.Url.LocalPath.Split (new char[]{ '/' }).Where (i => i.Trim () != "").ToList ();
			var method = domains.Count > 0 ? domains [0].ToLower () : "";
			var parameters = new List<string> ();

			// Favicon requests skip logging and dispatch and are closed with the default status
			// and no body.
			if (method != "favicon.ico") //remove chrome's ajax
            {
				Application.AddMessage(request.RemoteEndPoint.ToString ());
				Application.AddMessage ("    LOCAL: " + method);
				if (domains.Count > 1) {
					parameters = domains.Select ((string value, int index) => new { value = value, index = index }).Where (i => i.index > 0).Select(i => i.value).ToList();
				}
				Application.AddMessage ("        parameters: " + String.Join (", ", parameters));
				// declare method
				MethodInfo m = this.GetType ().GetMethod(method);

				// only the web pages whose origins are in HttpAllowedOrigins may call and read the answer
				var origin = request.Headers ["Origin"];
				// A request without an Origin header is allowed; otherwise the origin must exactly
				// equal one trimmed entry of the comma list.
				var allowed = origin == null || (ConfigurationManager.AppSettings ["HttpAllowedOrigins"] ?? "").Split (new char[]{ ',' }).Select (i => i.Trim ()).Contains (origin);
				if (origin != null && allowed) {
					response.AddHeader ("Access-Control-Allow-Origin", origin);
				}

				if (!allowed) {
					Application.AddMessage ("        403 Forbidden");
					SendResponse (response, HttpStatusCode.Forbidden, "403 Forbidden");
				} else if (m != null) { // validate method is not null
					try {
						// GetMethod is case-sensitive and sees only public methods, so the
						// lowercased name reaches the lowercase endpoints below. A wrong argument
						// count or a throwing method lands in the catch and answers 404.
						string result = m.Invoke (this, parameters.ToArray()).ToString ();
						SendResponse (response, HttpStatusCode.OK, result);
					} catch (Exception ex) {
						Application.AddMessage ("        Error: " + (ex.InnerException ?? ex).Message);
						SendResponse (response, HttpStatusCode.NotFound, "404 Not Found");
					}
				} else {
					Application.AddMessage ("        404 Not Found");
					SendResponse (response, HttpStatusCode.NotFound, "404 Not Found");
				}
			}

			// close response
			response.Close();
			// The host log is written after every request, including forbidden and favicon ones.
			Application.Log();
		}

		private void SendResponse(HttpListenerResponse response, HttpStatusCode status, string content)
		{
			// The body is sent chunked as UTF-8 with a text/html type, even when it holds JSON.
			var b = Encoding.UTF8.GetBytes (content);
			response.StatusCode = (int)status;
			response.SendChunked = true;
			response.ContentEncoding = Encoding.UTF8;
			response.AddHeader ("Content-Type", "text/html");
			response.OutputStream.Write (b, 0, b.Length);
		}

		private string GetIP()
		{  
			var ipAddress = "";
			// Returns the first IPv4 address of the local host, or an empty string when it has
			// none.
			var ip = Dns.GetHostAddresses("").FirstOrDefault(i => i.AddressFamily == AddressFamily.InterNetwork);
			if (ip != null) {
				ipAddress = ip.ToString();  
			}
			return ipAddress;
		}

		private string GenerateScannerJSON(int index, string name)
		{
			var scannerDevice = "{\"Index\": " + index;
			scannerDevice += ", \"DeviceKey\": \"" + index + "\", \"DeviceName\": \"" + name + "\"";
			scannerDevice += "}";
			return scannerDevice;
		}

		public string showgui()
		{
			// Relays to the host, whose returned string becomes the response body.
			return this.Application.ShowGUI ();
		}

		public string sayhello(string name)
		{
			// The name comes from the URL, so it is HTML-encoded before it is echoed in the
			// text/html reply.
			return "Hello " + WebUtility.HtmlEncode (name) + ". I am " + GetIP();
		}

		public string getscannerlist()
		{
			var list = new ScannerDeviceList ();

			try{
				using (var twn = new Twain32()) {
					twn.OpenDSM();
					var tempList = new List<ScannerDevice> ();
					// Sources are listed by position; the index also serves as DeviceKey and later
					// as the device argument of getimage.
					for (var i = 0; i < twn.SourcesCount; i++) {
						tempList.Add(new ScannerDevice(i, i.ToString(), twn.GetSourceProductName(i), false));
					}
					// Keeps a source only if its name lacks WIA and another source's name contains
					// both WIA and this name. With "Scanner X" and "WIA-Scanner X" only "Scanner
					// X" remains, and sources without such a twin are dropped.
					list.DeviceList = tempList.Where(i => tempList.Select(p => p.DeviceName).Where(p => p.Contains("WIA") && p.Contains(i.DeviceName)).Count() > 0 && !i.DeviceName.Contains("WIA")).ToList();
				}
			}catch(Exception){

			}
			// Any TWAIN failure leaves the list empty, so the reply is then {"DeviceList":[]}.
			return list.Serialize ();
		}

		public string refreshscannerlist()
		{
			return getscannerlist ();
		}

		/// <summary>
		/// All seven path segments are required in this order. device is a source index from
		/// getscannerlist, and resolution is an integer used for both axes.
		/// </summary>
		public string getimage(string isLocal, string device, string format, string resolution, string side, string scanArea, string pixelType)
		{
			//get image from local scanner
			var images = "{\"Images\": [";
			// Each image becomes an object such as {"Index": 1, "Type": "PNG", "Value":
			// "<base64>"}; the doubled braces are literal braces for String.Format.
			var imgJSON = "{{\"Index\": {0}, \"Type\": \"{1}\", \"Value\": \"{2}\"}}";
			try{
				using (var twn = new Twain32()) {
					twn.ShowUI = false;
					twn.IsTwain2Enable = false;
					twn.OpenDSM();
					twn.SourceIndex = Convert.ToInt32(device);
					twn.OpenDataSource();

					// Each capability is set only if the source reports it as settable; otherwise
					// the source keeps its own setting.
					if (twn.Capabilities.XResolution.IsSupported(TwQC.Set)) {
    					twn.Capabilities.XResolution.Set(Convert.ToInt32(resolution));
					}
					if (twn.Capabilities.YResolution.IsSupported(TwQC.Set)) {
    					twn.Capabilities.YResolution.Set(Convert.ToInt32(resolution));
					}
					if (twn.Capabilities.PixelType.IsSupported(TwQC.Set)) {
						// Any value other than exactly "RGB" selects black and white.
						if (pixelType == "RGB") {
							twn.Capabilities.PixelType.Set(TwPixelType.RGB);
						} else {
							twn.Capabilities.PixelType.Set(TwPixelType.BW);
						}
					}
					if (twn.Capabilities.AutoScan.IsSupported(TwQC.Set)) {
    					twn.Capabilities.AutoScan.Set(true);
					}
					if (side.Trim().ToLower() == "duplex") {
                        if (twn.Capabilities.DuplexEnabled.IsSupported(TwQC.Set)) {
		    				twn.Capabilities.DuplexEnabled.Set(true);
						}
						if (twn.Capabilities.Duplex.IsSupported(TwQC.Set)) {
							twn.Capabilities.Duplex.Set(TwDX.OnePassDuplex);
						}
					}

					var imageCount = 0;
					
					// Runs once per transferred page and appends to images; imageCount decides the
					// comma separator and gives the 1-based index.
					twn.EndXfer += delegate(object sender, Saraff.Twain.Twain32.EndXferEventArgs e) {
						using (MemoryStream ms = new MemoryStream()) {
							ImageFormat imageFormat;
							var strFormat = format.ToLower();
							
							// Only "png", in any letter case, gives PNG; every other format value
							// gives JPEG.
							if (strFormat == "png") {
								imageFormat = ImageFormat.Png;
							} else {
								imageFormat = ImageFormat.Jpeg;
							}

							e.Image.Save(ms, imageFormat);
							var arrImage = ms.ToArray();

							if (imageCount != 0) {
								images += ", ";
							}
							images += String.Format (imgJSON, imageCount + 1, imageFormat.Equals(ImageFormat.Png) ? "PNG" : "JPEG", Convert.ToBase64String (arrImage));
							imageCount++;
						}
						e.Image.Dispose ();
					};
					twn.AcquireCompleted += delegate(object sender, EventArgs e) {
					};

					twn.AcquireError += delegate(object sender, Twain32.AcquireErrorEventArgs e) {
						throw e.Exception;
					};
					twn.Acquire();
					// The array is closed only after Acquire returns.
					images += "]}";
				}
			}catch(Exception ex){
				Application.AddMessage (ex.Message);
				// On an exception the reply is the bare message text instead of JSON.
				images = ex.Message;
			}
			return images;
		}

		public string ping()
		{
			// Returns the fixed Version string, which lets clients check that the server answers.
			var result = this.Version;
			Application.AddMessage ("    Ping result: " + result);
			return result;
		}
	}
}
