/*
 * Plain data holder for a channel's index, name, enabled flag and source, with no logic of its
 * own.
 */
namespace PercoIntegration.Types
{
	public class CutChannelInfo
	{
		public int Index { get; set; }
		public string Name { get; set; }
		public bool IsEnabled { get; set; }
		public string Source { get; set; }
	}
}
