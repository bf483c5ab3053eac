/*
 * Matches the "value" attribute against the "regex" pattern and copies named groups into user
 * variables. It completes synchronously.
 */
using System;
using System.Xml.Linq;
using System.Text.RegularExpressions;

namespace CYNOVIA.Application
{
	[ActionAttribute(new string[] { "regexsearch" })]
	public class RegexSearch : Action
	{

		const string attr_regex = "regex";
		const string attr_var = "var";

		public override IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback)
		{
			Operation op = new Operation(userCallback);

			Regex regex = new Regex(session.GetAttribute(e, attr_regex));
			string number = session.GetAttribute(e, "value");

			Logs.WriteToLog(LogModule.ApplicationServer, session, LogLevel.Debug, ">> RegexSearch.BeginExecute('{0}', '{1}')",
                regex, number);

			Match m = regex.Match(number);

			// Each ';'-separated name in "var" is read as a group name. A group that did not
			// match, or a name not in the pattern, yields an empty string.
			foreach (string s in session.GetAttribute(e, attr_var).Split(';'))
			{
				session.SetUserVariable(s, m.Groups[s].ToString());
			}

			op.completedSynchronously = true;
			op.DoCallback();
			return op;
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
