/*
 * Declares a COM-visible callback interface for session state changes, received INFO and UPDATE
 * messages, UPDATE completion and transfers.
 */
using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
  [Guid("720F774C-74A1-4d6c-B1B8-037EA959AB9D")]
  [ComVisible(true)]
  public interface ISIPUserAgentManager
  {
    /// <summary>
    /// Reports the new state together with its status, cause text, remote contact and headers.
    /// </summary>
    void OnStateChanged(SessionState state, StatusCode status, string causeText, string remoteContact, IMessageHeaders headers);
    void OnReceivedInfo(string messageBody);
    void OnReceivedUpdate();
    void OnUpdateTransactionEnded(StatusCode statusCode, string text);
    void OnTransfer(string referTo, string referredBy, IReferee referee);
  }
}
