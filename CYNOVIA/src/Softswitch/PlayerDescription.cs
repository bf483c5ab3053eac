/*
 * Holds a play request's descriptor, voice token and repeat count, which defaults to one.
 */
namespace CYNOVIA.Softswitch
{
	public class PlayerDescription
	{
		public string Descriptor { get; set; }
		public int RepeatCount { get; set; }
		public string VoiceToken { get; set; }

		public PlayerDescription()
		{
			RepeatCount = 1;
		}
	}
}
