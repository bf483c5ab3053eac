/*
 * Holds message headers as an ordered list of name/value pairs and exposes them through
 * IMessageHeaders. Constructors copy from another IMessageHeaders, a dictionary or a single pair,
 * and duplicate names are kept in insertion order. Lookup by name comes as a static
 * case-insensitive search over any IMessageHeaders and a case-sensitive indexer on this instance.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIA
{
	public class MessageHeaders : IMessageHeaders
	{
		private struct Header
		{
			public readonly string name;
			public readonly string value;

			public Header(string name, string value)
			{
				this.name = name;
				this.value = value;
			}
		}

		private readonly List<Header> headers = new List<Header>();

		/// <summary>
		/// Copies a snapshot by index; a null source yields an empty set.
		/// </summary>
		public MessageHeaders(IMessageHeaders source)
		{
			if (source != null)
			{
				int count = source.Count;
				for (int i = 0; i < count; i++)
				{
					string name, value;
					source.GetHeader(i, out name, out value);
					AddHeader(name, value);
				}
			}
		}

		public MessageHeaders()
		{
		}

		public MessageHeaders(Dictionary<string, string> source)
		{
			if (source != null)
			{
				foreach (var pair in source)
				{
					AddHeader(pair.Key, pair.Value);
				}
			}
		}

		public MessageHeaders(string name, string value)
		{
			AddHeader(name, value);
		}

		public void AddHeader(string name, string value)
		{
			headers.Add(new Header(name, value));
		}

		int IMessageHeaders.Count
		{
			get
			{
				return headers.Count;
			}
		}

		/// <summary>
		/// An out-of-range index is logged and then rethrown unchanged.
		/// </summary>
		void IMessageHeaders.GetHeader(int index, out string name, out string value)
		{
			try
			{
				name = headers[index].name;
				value = headers[index].value;
			}
			catch (Exception e)
			{
				Logs.OnException(e);
				throw;
			}
		}

		/// <summary>
		/// First match wins, ignoring case, so "Contact" finds "contact"; null when nothing
		/// matches.
		/// </summary>
		public static string GetHeaderByName(IMessageHeaders headers, string _name)
		{
			int count = headers.Count;
			for (int i = 0; i < count; i++)
			{
				string name, value;
				headers.GetHeader(i, out name, out value);
				if (string.Compare(name, _name, true) == 0)
					return value;
			}
			return null;
		}

		/// <summary>
		/// Unlike GetHeaderByName this compares exactly, so "contact" does not find "Contact".
		/// </summary>
		public string this[string name]
		{
			get
			{
				foreach (Header h in headers)
				{
					if (h.name == name)
						return h.value;
				}

				return null;
			}
		}
	}
}
