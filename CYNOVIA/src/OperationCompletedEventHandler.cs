/*
 * Delegate for an operation's end, which is passed an Exception argument.
 */
using System;

namespace CYNOVIA
{
  public delegate void OperationCompletedEventHandler(Exception exc);
}
