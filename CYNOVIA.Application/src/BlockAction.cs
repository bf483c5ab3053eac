/*
 * Runs the child nodes of a "block" element as an asynchronous action, optionally several times,
 * and can expose the current iteration number in a user variable. The public BeginExecute reads
 * the attributes, checks the element's test and an optional probability, and then either completes
 * at once or starts the private BeginExecute. The private method runs the children once and chains
 * the next run from its completion callback until the count is reached. EndExecute finishes the
 * shared Operation.
 */
using System;
using System.Xml.Linq;
using CYNOVIA.Softswitch;

namespace CYNOVIA.Application
{
	[Action("block")]
	public class BlockAction : Action
	{
		const string attr_repeat = "repeat";
		const string attr_var = "var";

		public override IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback)
		{
			Operation op = new Operation(userCallback);
			string repeat = session.GetOptionalAttribute(e, attr_repeat);

			int repeatNum;
			if (repeat != null)
			{
				if (repeat == "infinite")
				{
					// "infinite" maps to int.MaxValue, so the loop ends only when the counter
					// reaches that bound.
					repeatNum = int.MaxValue;
				}
				else
				{
					// Text that is not a number makes int.Parse throw before any Operation is
					// returned.
					repeatNum = int.Parse(repeat);
				}
			}
			else
			{
				repeatNum = 1;
			}

			string var = session.GetOptionalAttribute(e, attr_var);

			bool? test = session.Test(e);
			if (test == true || test == null)
			{
				// вероятность вылета
				double? probability = CallXmlParameterConvertor.ToDouble(session.GetOptionalAttribute(e, "probability"));
				// A repeat of zero or less, or a random draw above probability, skips the
				// children. For example, with probability 0.3 they run only when the draw is at
				// most 0.3.
				if (repeatNum <= 0 || (probability != null && Session.GetRandomDouble() > probability))
				{
					// no execution
					op.completedSynchronously = true;
					op.DoCallback();
				}
				else
				{
					BeginExecute(session, e, session.CurrentRootNodeCallXmlLocation, op, var, 0, repeatNum);
				}
			}
			else
			{
				op.completedSynchronously = true;
				op.DoCallback();
			}

			return op;
		}

		/// <summary>
		/// iteration is zero-based. With repeat 3 the variable takes "0", "1" and "2", and op
		/// completes after the third run.
		/// </summary>
		void BeginExecute(Session session, XElement e, Uri callxmlLocation, Operation op, string varName, int iteration, int repeat)
		{
			if (varName != null)
			{
				session.SetUserVariable(varName, iteration.ToString());
			}

			session.ExecuteNodes(e, callxmlLocation, ar =>
				{
					session.EndExecuteNodes(ar);

					iteration++;
					if (iteration >= repeat)
					{
						op.DoCallback();

						return;
					}

					BeginExecute(session, e, callxmlLocation, op, varName, iteration, repeat);
				}
				);
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
