// Stand-in for the Windows Runtime types that src/ calls, which do not exist on Linux:
// images are decoded with System.Drawing and recognition is handed on to the tesseract program.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Globalization
{
	public class Language {
		// CultureInfo throws on an ill-formed tag.
		public Language(string languageTag) { LanguageTag = new CultureInfo(languageTag).Name; }
		public string LanguageTag { get; }
	}
}

namespace Windows.Storage.Streams
{
	// The async operations are plain tasks here.
	public static class Extensions {
		public static Stream AsRandomAccessStream(this Stream stream) { return stream; }
		public static Task<TResult> AsTask<TResult>(this Task<TResult> operation) { return operation; }
	}
}

namespace Windows.Graphics.Imaging
{
	public class SoftwareBitmap : IDisposable {
		internal Bitmap Bitmap;
		public void Dispose() { Bitmap.Dispose(); }
	}

	public class BitmapDecoder {
		private Bitmap bitmap;

		public static Task<BitmapDecoder> CreateAsync(Stream stream) {
			// The copy outlives the stream, which the caller disposes.
			return Task.Run(() => {
				using (var image = Image.FromStream(stream)) { return new BitmapDecoder { bitmap = new Bitmap(image) }; }
			});
		}

		public Task<SoftwareBitmap> GetSoftwareBitmapAsync() {
			return Task.FromResult(new SoftwareBitmap { Bitmap = bitmap });
		}
	}
}

namespace Windows.Media.Ocr
{
	public class OcrEngine {
		private string code;

		private static string Tesseract(string arguments) {
			var info = new ProcessStartInfo("tesseract", arguments) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
			using (var process = Process.Start(info)) {
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}

		private static string[] InstalledCodes() {
			return Tesseract("--list-langs").Split('\n').Select(x => x.Trim()).ToArray();
		}

		// The installed tesseract languages whose three-letter code names a culture (osd names none).
		public static IReadOnlyList<Language> AvailableRecognizerLanguages {
			get {
				var codes = InstalledCodes();
				return CultureInfo.GetCultures(CultureTypes.NeutralCultures)
					.Where(c => codes.Contains(c.ThreeLetterISOLanguageName))
					.Select(c => new Language(c.Name)).ToList();
			}
		}

		public static OcrEngine TryCreateFromLanguage(Language language) {
			var code = new CultureInfo(language.LanguageTag).ThreeLetterISOLanguageName;
			return InstalledCodes().Contains(code) ? new OcrEngine { code = code } : null;
		}

		public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) {
			return Task.Run(() => {
				var file = Path.GetTempFileName();
				try {
					bitmap.Bitmap.Save(file, System.Drawing.Imaging.ImageFormat.Png);
					var lines = Tesseract("\"" + file + "\" stdout -l " + code).Split('\n')
						.Where(x => x.Trim() != "").Select(x => new OcrLine { Text = x }).ToList();
					return new OcrResult { Lines = lines, Text = string.Join("\n", lines.Select(x => x.Text)) };
				}
				finally {
					File.Delete(file);
				}
			});
		}
	}

	public class OcrResult {
		public IReadOnlyList<OcrLine> Lines;
		public string Text;
	}

	public class OcrLine {
		public string Text;
	}
}
