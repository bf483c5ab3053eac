/*
 * Describes a recording target as a URI with an optional completion callback and optional
 * compression settings, and builds a .wav URI from a destination folder and a record id.
 */
using System;
using System.IO;

namespace CYNOVIA.Softswitch
{
	public class RecorderDescription
	{
		public string CompressionCmd { get; set; }
		public string CompressionExtraArgs { get; set; }

		public readonly Uri uri;
		public readonly OperationCompletedEventHandler cb;

		public RecorderDescription(Uri uri, OperationCompletedEventHandler cb)
		{
			this.uri = uri;
			this.cb = cb;
		}

		/// <summary>
		/// Turns a file path into a URI, with no completion callback.
		/// </summary>
		public RecorderDescription(string fileName) : this(new Uri(fileName), null) {}

		/// <summary>
		/// recordId is passed by ref so the caller gets back the id actually used; for example
		/// 'a:b?c' becomes 'a_b_c', and with destination 'rec' the result is rec, a separator, then
		/// a_b_c.wav.
		/// </summary>
		public static Uri UriFromRecordId(string destinationId, ref string recordId)
		{
			if (recordId == null || recordId == "")
			{
				// Colons and slashes in the time text become '_', so for example 10:05:07 becomes
				// 10_05_07 and 3/5/2024 becomes 3_5_2024.
				recordId = string.Format("{0}", DateTime.Now.ToString().Replace(':', '_').Replace('/', '_'));
			}
			else
			{
				recordId = recordId.Replace(':', '_');
				recordId = recordId.Replace(';', '_');
				recordId = recordId.Replace('\\', '_');
				recordId = recordId.Replace('/', '_');
				recordId = recordId.Replace('*', '_');
				recordId = recordId.Replace('?', '_');
				recordId = recordId.Replace('"', '_');
				recordId = recordId.Replace('>', '_');
				recordId = recordId.Replace('<', '_');
				recordId = recordId.Replace('|', '_');
			}

			return new Uri(Path.Combine(destinationId, recordId) + ".wav");
		}

		public override string ToString()
		{
			return uri.ToString();
		}
	}
}
