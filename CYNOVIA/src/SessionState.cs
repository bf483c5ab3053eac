/*
 * Defines a COM-visible enum of session states, numbered implicitly upward from Null = 0.
 */
using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
  [Guid("4C9B2C09-09EA-4314-B72F-0C8811ACE40F")]
  [ComVisible(true)]
  public enum SessionState
  {
    Null = 0,
    Calling,
    Incoming,
    Early,
    Connecting,
    Confirmed,
    /// <summary>
    /// Disconnected takes value 6.
    /// </summary>
    Disconnected
  }
}
