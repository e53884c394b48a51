/*
 * Exposes Windows OCR to native callers through static methods that take raw pointers and return
 * unmanaged memory or strings. Image bytes are copied from the caller's pointer, logged with their
 * length and SHA-512, decoded into a SoftwareBitmap, and recognized by an OcrEngine built for the
 * given language tag. getOcrText returns all recognized text as zero-terminated UTF-8, while
 * getOcrLinesAsJson returns a JSON array of line texts. Asynchronous WinRT calls are waited on
 * synchronously.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace WindowsMediaOcrLibary
{
	public class WindowsOcrBridge{
		/// <summary>
		/// Runs once before the class is first used and prints where the OCR and core assemblies
		/// were loaded from.
		/// </summary>
		static WindowsOcrBridge() {
			Console.WriteLine("Location=" + System.Reflection.Assembly.GetAssembly(typeof(OcrEngine)).Location);
			Console.WriteLine("CodeBase=" + System.Reflection.Assembly.GetAssembly(typeof(Object     )).CodeBase);
		}

		/// <summary>
		/// Collects the LanguageTag of each non-null language. length receives the count, which is
		/// 0 when there are none; in that case the pointer comes from a zero-size allocation.
		/// </summary>
		public static IntPtr getAvailableRecognizerLanguageTags(out int   length) {
			var   r = OcrEngine.AvailableRecognizerLanguages.ToArray();
			var lst = default(List<string>);
			if(r != null) {
				foreach(var x in r) {
					if(x == null)
					{ }
					else {
						if(lst == null) { lst = new List<String>(); }
									  lst.Add(x.LanguageTag);
					}
				}
			}
			length = (lst != null) ? lst.Count : 0;
			return ConvertStringArrayToIntPtr((lst != null) ? lst.ToArray() : null);
		}

		/// <summary>
		/// A null array is treated as empty. Each string is copied to its own zero-terminated
		/// UTF-16 block, and the pointers are packed IntPtr.Size apart, so three tags on a 64-bit
		/// process give a 24-byte block.
		/// </summary>
		private static IntPtr ConvertStringArrayToIntPtr(string[] array)
		{
			array = array ?? new string[0];
			IntPtr[] stringPointers = new IntPtr[array.Length];
			for (int i = 0; i < array.Length; i++)
			{
				stringPointers[i] = Marshal.StringToHGlobalUni(array[i]);
			}
			IntPtr r = Marshal.AllocHGlobal(IntPtr.Size * array.Length);
			Marshal.Copy(stringPointers, 0, r, array.Length);
			return r;
		}


		/// <summary>
		/// Returns IntPtr.Zero when no engine can be made for the tag. Otherwise it returns a
		/// buffer allocated with AllocHGlobal.
		/// </summary>
		public static IntPtr getOcrText(string languageTag, IntPtr intPtrIn, int lengthIn) {

			Console.WriteLine("languageTag=" + languageTag);
			Console.WriteLine("lengthIn   =" + lengthIn);
			var bs = new byte[lengthIn];
			Marshal.Copy(intPtrIn, bs, 0, lengthIn);
			Console.WriteLine("bs.length  =" + bs.Length);
			Console.WriteLine("SHA-512    =" + BitConverter.ToString(new System.Security.Cryptography.SHA512Managed().ComputeHash(bs)).Replace("-", ""));

			if (TrySetupOcrEngine(languageTag, out var ocrEngine) == false) {
				return IntPtr.Zero;
			}
			
			var   text  = getOcrText(ocrEngine, ConvertToSoftwareBitmap(bs).Result);
			// The buffer holds the UTF-8 bytes and a terminating zero.
			var rBytes  = System.Text.Encoding.UTF8.GetBytes(text);
			// The extra byte holds the terminator. For example, "Hé" is 3 UTF-8 bytes, so the
			// buffer is 4 bytes long.
			var rIntPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(rBytes.Length + 1);
			System.Runtime.InteropServices.Marshal.Copy(rBytes, 0, rIntPtr, rBytes.Length);
			System.Runtime.InteropServices.Marshal.WriteByte(rIntPtr, rBytes.Length, 0);
			return rIntPtr;
		}


		/// <summary>
		/// Returns null when no engine can be made for the tag.
		/// </summary>
		public static string getOcrLinesAsJson(string languageTag, IntPtr intPtrIn, int lengthIn)
		{
			Console.WriteLine("languageTag=" + languageTag);
			Console.WriteLine("lengthIn   =" + lengthIn);
			var bs = new byte[lengthIn];
			Marshal.Copy(intPtrIn, bs, 0, lengthIn);
			Console.WriteLine("bs.length  =" + bs.Length);
			Console.WriteLine("SHA-512    =" + BitConverter.ToString(new System.Security.Cryptography.SHA512Managed().ComputeHash(bs)).Replace("-", ""));

			if (TrySetupOcrEngine(languageTag, out var ocrEngine) == false)
			{
				return null;
			}
			else {

				// The characters beyond ASCII are escaped in the serialized JSON, so it holds ASCII alone.
				return EncodeNonAsciiCharacters(
					new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(
						getOcrLines(ocrEngine, ConvertToSoftwareBitmap(bs).Result)));
			}
		}

		private static string EncodeNonAsciiCharacters(string value)
		{
			var sb = new System.Text.StringBuilder();
			foreach (char c in value)
			{
				if (c > 127)
				{
					string encodedValue = "\\u" + ((int) c).ToString("x4");
					sb.Append(encodedValue);
				}
				else
				{
					sb.Append(c);
				}
			}

			return sb.ToString();
		}


		private static string getOcrText(OcrEngine ocrEngine, SoftwareBitmap bitmap) {
			var t = ocrEngine.RecognizeAsync(bitmap).AsTask();
			// The bitmap is disposed only after recognition completes.
			t.Wait();
			bitmap.Dispose();
			return t.Result.Text;
		}

		private static List<string> getOcrLines(OcrEngine ocrEngine, SoftwareBitmap bitmap)
		{
			var t = ocrEngine.RecognizeAsync(bitmap).AsTask();
			t.Wait();
			bitmap.Dispose();
			// A null line yields a null entry in the list.
			return t.Result.Lines.Select(x => x?.Text).ToList();
		}

		/// <summary>
		/// Returns true only when TryCreateFromLanguage gives a non-null engine. That call returns
		/// null for a language the recognizer does not support.
		/// </summary>
		private static bool TrySetupOcrEngine(string languageTag, out OcrEngine engine) {
			engine = null;

			try
			{
				
				// An invalid tag makes the Language constructor throw; the catch returns false for it.
				var ocrLanguage = new Language(languageTag);
				engine = OcrEngine.TryCreateFromLanguage(ocrLanguage);
				if (engine == null)
				{
					return false;

				}
				
				return true;
			}
			catch (ArgumentException)
			{
				return false;
			}
		}

		/// <summary>
		/// Both streams stay open until the bitmap has been obtained, because the decoder reads
		/// from them.
		/// </summary>
		private static async Task<SoftwareBitmap> ConvertToSoftwareBitmap(byte[] image)
		{
			using (var stream = new System.IO.MemoryStream(image))
			using (var imageStream = stream.AsRandomAccessStream())
			{
				var decoder = await BitmapDecoder.CreateAsync(imageStream);
				var bitmap = await decoder.GetSoftwareBitmapAsync();
				return bitmap;
			}
		}
	}
}
