/*
 * PCMU, PCMA, G723 and G729 values match their RTP static payload numbers.
 */
namespace CYNOVIA
{
  public enum PayloadType
  {
    Unknown = -1,
    PCMU = 0,
    PCMA = 8,
    G723 = 4,
    G729 = 18,
    Inprocess = 113
  }
}
