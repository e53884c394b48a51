/*
 * Checks the bridge's exported functions against one PNG drawn in memory, showing two known lines
 * of black text on white. The image is copied into fresh unmanaged memory for each call, and the
 * results are read through raw pointers or as a JSON string, then compared with the drawn lines.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using WindowsMediaOcrLibary;
using Xunit;

public class WindowsOcrBridgeTests {
	static readonly string[] Lines = { "Hello World", "Café au lait" };
	/// <summary>
	/// Draw reads Lines, and static initializers run in textual order, so this field must stay
	/// below Lines.
	/// </summary>
	static readonly byte[] Png = Draw();

	static byte[] Draw() {
		using (var bitmap = new Bitmap(800, 200))
		using (var graphics = Graphics.FromImage(bitmap))
		using (var font = new Font("DejaVu Sans", 32))
		using (var stream = new MemoryStream()) {
			graphics.Clear(Color.White);
			// The lines start at y 20 and 100, so both fit inside the 200-pixel height.
			for (int i = 0; i < Lines.Length; i++) { graphics.DrawString(Lines[i], font, Brushes.Black, 20, 20 + i * 80); }
			bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
			return stream.ToArray();
		}
	}

	// The bytes in unmanaged memory, as the native host hands them in.
	static IntPtr Unmanaged(byte[] bs) {
		var r = Marshal.AllocHGlobal(bs.Length);
		Marshal.Copy(bs, 0, r, bs.Length);
		return r;
	}

	[Fact]
	public void ListsInstalledLanguages() {
		var table = WindowsOcrBridge.getAvailableRecognizerLanguageTags(out var length);
		// Entry i is a pointer to a UTF-16 string, stored at byte offset i * IntPtr.Size.
		var tags = Enumerable.Range(0, length).Select(i => Marshal.PtrToStringUni(Marshal.ReadIntPtr(table, i * IntPtr.Size))).ToList();
		Assert.Contains("en", tags);
		Assert.Contains("de", tags);
	}

	[Fact]
	public void ReadsText() {
		var text = WindowsOcrBridge.getOcrText("en", Unmanaged(Png), Png.Length);
		var utf8 = new System.Collections.Generic.List<byte>();
		// utf8.Count is the next byte offset, so reading stops at the first zero byte.
		for (byte b; (b = Marshal.ReadByte(text, utf8.Count)) != 0; ) { utf8.Add(b); }
		Assert.Equal(string.Join("\n", Lines), Encoding.UTF8.GetString(utf8.ToArray()));
	}

	[Fact]
	public void ReadsLinesAsJson() {
		var json = WindowsOcrBridge.getOcrLinesAsJson("en", Unmanaged(Png), Png.Length);
		// Because é must survive while every character stays below 128, it has to arrive escaped.
		Assert.True(json.All(c => c < 128), json);
		Assert.Equal(Lines, new JavaScriptSerializer().Deserialize<string[]>(json));
	}

	[Theory]
	[InlineData("fr-FR")]  // well-formed, not installed
	[InlineData("en_US!")] // ill-formed
	public void UnusableLanguageGivesNoResult(string tag) {
		Assert.Equal(IntPtr.Zero, WindowsOcrBridge.getOcrText(tag, Unmanaged(Png), Png.Length));
		Assert.Null(WindowsOcrBridge.getOcrLinesAsJson(tag, Unmanaged(Png), Png.Length));
	}

	[Fact]
	public void BytesThatAreNoImageThrow() {
		var bs = Encoding.ASCII.GetBytes("no image");
		// The test expects the failure to be wrapped in an AggregateException.
		Assert.Throws<AggregateException>(() => WindowsOcrBridge.getOcrText("en", Unmanaged(bs), bs.Length));
	}
}
