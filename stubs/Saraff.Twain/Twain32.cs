// Stand-in for the Saraff.Twain library (not served by NuGet) and the TWAIN scanners behind it.
// Only the members that BriviNor's HttpServer calls. The folder named by TWAIN_SOURCES holds one
// folder per source (its name is the product name); the image files in it, in name order, are the
// sheets in that source's simplex feeder, scanned at the resolution and pixel type that were set.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Saraff.Twain
{
	/// <summary>
	/// Imitates a TWAIN source manager over folders. OpenDSM lists the sources and OpenDataSource
	/// checks SourceIndex and gives fresh capabilities. Acquire then raises EndXfer once per file,
	/// with a bitmap redrawn at the set resolution (the file's own where none above zero was set)
	/// and thresholded at half brightness for BW, followed by AcquireCompleted. When the folder has
	/// no files it raises only AcquireError.
	/// </summary>
	public enum TwQC { Set = 0x0004 }

	public enum TwPixelType { BW = 0, RGB = 2 }

	public enum TwDX { OnePassDuplex = 1 }

	public class Capability<T>
	{
		private readonly bool supported;

		public Capability(bool supported)
		{
			this.supported = supported;
		}

		public T Value { get; private set; }

		public bool IsSupported(TwQC operation)
		{
			return this.supported;
		}

		public void Set(T value)
		{
			if (!this.supported) {
				throw new NotSupportedException("The source does not support this capability.");
			}
			this.Value = value;
		}
	}

	public class TwainCapabilities
	{
		public Capability<float> XResolution { get; } = new Capability<float>(true);
		public Capability<float> YResolution { get; } = new Capability<float>(true);
		public Capability<TwPixelType> PixelType { get; } = new Capability<TwPixelType>(true);
		public Capability<bool> AutoScan { get; } = new Capability<bool>(true);
		public Capability<bool> DuplexEnabled { get; } = new Capability<bool>(false);
		public Capability<TwDX> Duplex { get; } = new Capability<TwDX>(false);
	}

	public class Twain32 : IDisposable
	{
		private string[] sources = new string[0];

		public bool ShowUI { get; set; }
		public bool IsTwain2Enable { get; set; }
		public int SourceIndex { get; set; }
		public TwainCapabilities Capabilities { get; private set; }

		public event EventHandler<EndXferEventArgs> EndXfer;
		public event EventHandler AcquireCompleted;
		public event EventHandler<AcquireErrorEventArgs> AcquireError;

		public int SourcesCount { get { return this.sources.Length; } }

		public void OpenDSM()
		{
			var root = Environment.GetEnvironmentVariable("TWAIN_SOURCES");
			this.sources = Directory.Exists(root) ? Directory.GetDirectories(root).OrderBy(i => i, StringComparer.Ordinal).ToArray() : new string[0];
		}

		public string GetSourceProductName(int index)
		{
			return Path.GetFileName(this.sources[index]);
		}

		public void OpenDataSource()
		{
			if (this.SourceIndex < 0 || this.SourceIndex >= this.SourcesCount) {
				throw new InvalidOperationException("There is no TWAIN source with index " + this.SourceIndex + ".");
			}
			this.Capabilities = new TwainCapabilities();
		}

		public void Acquire()
		{
			var sheets = Directory.GetFiles(this.sources[this.SourceIndex]).OrderBy(i => i, StringComparer.Ordinal).ToArray();
			if (sheets.Length == 0) {
				this.AcquireError?.Invoke(this, new AcquireErrorEventArgs(new InvalidOperationException("The feeder of " + this.GetSourceProductName(this.SourceIndex) + " is empty.")));
				return;
			}
			foreach (var sheet in sheets) {
				using (var page = Image.FromFile(sheet)) {
					this.EndXfer?.Invoke(this, new EndXferEventArgs(this.Scan(page)));
				}
			}
			this.AcquireCompleted?.Invoke(this, EventArgs.Empty);
		}

		private Bitmap Scan(Image page)
		{
			var x = this.Capabilities.XResolution.Value > 0 ? this.Capabilities.XResolution.Value : page.HorizontalResolution;
			var y = this.Capabilities.YResolution.Value > 0 ? this.Capabilities.YResolution.Value : page.VerticalResolution;
			var scan = new Bitmap((int)Math.Round(page.Width * x / page.HorizontalResolution), (int)Math.Round(page.Height * y / page.VerticalResolution), PixelFormat.Format24bppRgb);
			scan.SetResolution(x, y);
			using (var g = Graphics.FromImage(scan)) {
				g.Clear(Color.White);
				g.DrawImage(page, 0, 0, scan.Width, scan.Height);
			}
			if (this.Capabilities.PixelType.Value == TwPixelType.BW) {
				for (var i = 0; i < scan.Width; i++) {
					for (var j = 0; j < scan.Height; j++) {
						scan.SetPixel(i, j, scan.GetPixel(i, j).GetBrightness() < 0.5f ? Color.Black : Color.White);
					}
				}
			}
			return scan;
		}

		public void Dispose()
		{
		}

		public class EndXferEventArgs : EventArgs
		{
			public EndXferEventArgs(Image image)
			{
				this.Image = image;
			}

			public Image Image { get; private set; }
		}

		public class AcquireErrorEventArgs : EventArgs
		{
			public AcquireErrorEventArgs(Exception exception)
			{
				this.Exception = exception;
			}

			public Exception Exception { get; private set; }
		}
	}
}
