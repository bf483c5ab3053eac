using System;
using System.Xml.Linq;

namespace CYNOVIA.Application
{
	/// <summary>
	/// Represents a single step in a state machine of an application.
	/// </summary>
	public abstract class Action: IDisposable
	{
		#region Methods

		#region Public

		/// <summary>
		/// Starts execution of the action
		/// </summary>
		/// <param name="session">A session which executes the action</param>
		/// <param name="e">An XML element with action parameters</param>
		/// <param name="userCallback">A callback to be called when the action was executed.</param>
		/// <returns>A result of an asynchronous operation performed by the action.</returns>
		public abstract IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback);

		/// <summary>
		/// Completes an action initiated by BeginExecute.
		/// </summary>
		/// <param name="ar">The IAsyncResult which was obtained from BeginExecute</param>
		public abstract void EndExecute(IAsyncResult ar);

		/// <summary>
		/// Converts the action to its string representation (its first XML tag, or the type name)
		/// </summary>
		/// <returns>The first XML tag of the action, or a type name of the action object.</returns>
		public override string ToString()
		{
			// Only the first ActionAttribute is consulted; inherited attributes are ignored
			// because inherit is false.
			object[] actionAttributes = this.GetType().GetCustomAttributes(typeof(ActionAttribute), false);
			if (actionAttributes.Length > 0)
			{
				ActionAttribute actionAttr = (ActionAttribute)actionAttributes[0];
				// Returns the first registered tag, so an action with several tags, such as
				// conference and globalconference, always reports its first one.
				foreach (string xmlTag in actionAttr.xmlTags)
				{
					return xmlTag;
				}
			}            
			// Reached when no attribute is present or its tag list is empty.
			return base.ToString();
		}

		/// <summary>
		/// Interrupts currently executing action.
		/// </summary>
		public virtual void BeginInterrupt()
		{ }

		/// <summary>
		/// Releases all resources used by an action.
		/// </summary>
		public virtual void Dispose()
		{ }

		/// <summary>
		/// Called when a server is shutting down
		/// </summary>
		public virtual void OnApplicationServerDisposing()
		{ }

		#endregion // Public

		#endregion // Methods

		#region Properties

		/// <summary>
		/// Whether the action can be interrupted by DTMF
		/// </summary>
		
		public virtual bool IsInterruptableByDtmf
		{
			// Actions stay interruptible by DTMF unless a subclass overrides this to return false.
			get { return true; }
		}


		#endregion // Properties
	}
}
