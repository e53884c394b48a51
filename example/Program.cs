using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using WindowsMediaOcrLibary;

// Does the native host's part: hands the image over in unmanaged memory and frees what it owns.
static class Program {
	static void Main(string[] args) {
		var bs = File.ReadAllBytes(args[0]);
		var image = Marshal.AllocHGlobal(bs.Length);
		Marshal.Copy(bs, 0, image, bs.Length);

		var tags = WindowsOcrBridge.getAvailableRecognizerLanguageTags(out var length);
		for (int i = 0; i < length; i++) {
			var tag = Marshal.ReadIntPtr(tags, i * IntPtr.Size);
			Console.WriteLine("language: " + Marshal.PtrToStringUni(tag));
			Marshal.FreeHGlobal(tag);
		}
		Marshal.FreeHGlobal(tags);

		var text = WindowsOcrBridge.getOcrText(args[1], image, bs.Length);
		if (text != IntPtr.Zero) {
			// Read as a native host does: UTF-8 up to the first zero byte.
			var utf8 = new List<byte>();
			for (byte b; (b = Marshal.ReadByte(text, utf8.Count)) != 0; ) { utf8.Add(b); }
			Console.WriteLine("text:\n" + System.Text.Encoding.UTF8.GetString(utf8.ToArray()));
			Marshal.FreeHGlobal(text);
		}
		Console.WriteLine("json: " + WindowsOcrBridge.getOcrLinesAsJson(args[1], image, bs.Length));
		Marshal.FreeHGlobal(image);
	}
}
