/*
 * Speaks a whole number from 0 to 999 on the session's call. The "value" attribute is turned into
 * a comma-separated list of Russian number words, which becomes the player descriptor. The
 * operation completes when the announcement callback fires. BeginInterrupt stops the announcement
 * through the session saved by BeginExecute.
 */
using System;
using System.Xml.Linq;

namespace CYNOVIA.Application
{
	[ActionAttribute(new string[] { "playnumber" })]
	public class PlayNumberAction : Action
	{
		#region Fields

		// Set in BeginExecute; BeginInterrupt relies on it, so it must not be called before
		// BeginExecute.
		Session session;

		#endregion // Fields

		#region Methods

		#region Overriden

		public override IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback)
		{
			this.session = session;
			Operation op = new Operation(userCallback);
			string number = session.GetAttribute(e, "value");

			CYNOVIA.Softswitch.AbstractCall call = session.Call;

			CYNOVIA.Softswitch.PlayerDescription playerDescr = new CYNOVIA.Softswitch.PlayerDescription();

			playerDescr.Descriptor = NumberToText(number);

			call.BeginPlayAnnouncement(
				playerDescr,
				delegate(Exception exc)
				{
					// If the call was disposed, the callback is skipped and the operation never
					// completes.
					if (session.Call.IsDisposed)
					{
						return;
					}

					// The exception is recorded on the operation first, so EndExecute can surface
					// it after the callback.
					if (exc != null)
						op.OnException(exc);

					op.DoCallback();
				});
			return op;
		}

		public override void BeginInterrupt()
		{
			session.Call.BeginStopAnnouncement();
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}

		// Splits the number into hundreds and a remainder below 100. For example, 215 gives
		// hundreds 2 and remainder 15, so the result is "двести," followed by "пятнадцать".
		private static string NumberToText(string numberStr)
		{
			int number = int.Parse(numberStr);
			// int.Parse throws on non-numeric text; values of 1000 or more are rejected here.
			if (number >= 1000)
				throw new ArgumentException("number is too large");

			if (number == 0)
			{
				return "нуль";
			}

			int hundreds = number / 100;
			int other = number % 100;
			string res = "";

			switch (hundreds)
			{
				case 1:
					res += "сто,";
					break;
				case 2:
					res += "двести,";
					break;
				case 3:
					res += "триста,";
					break;
				case 4:
					res += "четыреста,";
					break;
				case 5:
					res += "пятьсот,";
					break;
				case 6:
					res += "шестьсот,";
					break;
				case 7:
					res += "семьсот,";
					break;
				case 8:
					res += "восемьсот,";
					break;
				case 9:
					res += "девятьсот,";
					break;
			}
			// Remainders 10 to 19 have single words and take no separate units word.
			if (other < 20 && other >= 10)
			{
				switch (other)
				{
					case 10:
						res += "десять";
						break;
					case 11:
						res += "одиннадцать";
						break;
					case 12:
						res += "двенадцать";
						break;
					case 13:
						res += "тринадцать";
						break;
					case 14:
						res += "четырнадцать";
						break;
					case 15:
						res += "пятнадцать";
						break;
					case 16:
						res += "шестнадцать";
						break;
					case 17:
						res += "семнадцать";
						break;
					case 18:
						res += "восемнадцать";
						break;
					case 19:
						res += "девятнадцать";
						break;
				}
			}
			else
			{
				// For 42, dec is 4 and the units are 2, giving "сорок,два". When both digits are 0
				// nothing is added, so 300 returns "триста," with its trailing comma.
				int dec = other / 10;
				switch (dec)
				{
					case 2:
						res += "двадцать,";
						break;
					case 3:
						res += "тридцать,";
						break;
					case 4:
						res += "сорок,";
						break;
					case 5:
						res += "пятьдесят,";
						break;
					case 6:
						res += "шестьдесят,";
						break;
					case 7:
						res += "семьдесят,";
						break;
					case 8:
						res += "восемьдесят,";
						break;
					case 9:
						res += "девяносто,";
						break;
				}

				switch (other % 10)
				{
					case 1:
						res += "один";
						break;
					case 2:
						res += "два";
						break;
					case 3:
						res += "три";
						break;
					case 4:
						res += "четыре";
						break;
					case 5:
						res += "пять";
						break;
					case 6:
						res += "шесть";
						break;
					case 7:
						res += "семь";
						break;
					case 8:
						res += "восемь";
						break;
					case 9:
						res += "девять";
						break;
				}
			}
			return res;
		}

		#endregion // Overriden

		#endregion // Methods
	}
}
