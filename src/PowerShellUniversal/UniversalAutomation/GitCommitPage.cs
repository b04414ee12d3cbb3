/*
 * Paging window for git commits; by default it skips none and takes 10.
 */
using System.Runtime.Serialization;

namespace UniversalAutomation
{
	[DataContract]
	public class GitCommitPage
	{
		[DataMember(Order = 1)]
		public int Skip { get; set; }

		[DataMember(Order = 2)]
		public int Take { get; set; } = 10;
	}
}
