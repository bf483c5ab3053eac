/*
 * Defines a COM-visible enum of media directions.
 */
using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
  [Guid("08C70D6A-BE37-4fd1-97D7-883103F9EAA7")]
  [ComVisible(true)]
  public enum MediaDirection
  {
    None = 0,
    SendOnly = 1,
    ReceiveOnly = 2,
    /// <summary>
    /// Value 3 is the bitwise OR of SendOnly and ReceiveOnly.
    /// </summary>
    Both = 3
  }
}
