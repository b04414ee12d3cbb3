/*
 * Describes one page of jobs together with the filters that selected it, as a data contract whose
 * member Order values fix the serialized layout. ToQueryParameters turns a subset of those fields
 * into string pairs for a query string.
 */
using System;
using System.Collections.Generic;
using PowerShellUniversal;
using System.Runtime.Serialization;

namespace UniversalAutomation.ViewModels
{
	[DataContract]
	public class JobPagedViewModel : PagedViewModel<Job>
	{
		[DataMember(Order = 1)]
		public override IEnumerable<Job> Page { get; set; }

		[DataMember(Order = 2)]
		public override int Take { get; set; }

		[DataMember(Order = 3)]
		public override int Skip { get; set; }

		[DataMember(Order = 4)]
		public override long? Total { get; set; }

		[DataMember(Order = 5)]
		public override string OrderBy { get; set; }

		[DataMember(Order = 6)]
		public override OrderDirection OrderDirection { get; set; }

		[DataMember(Order = 7)]
		public JobStatus? Status { get; set; }

		[DataMember(Order = 8)]
		public string Tag { get; set; }

		[DataMember(Order = 9)]
		public string Identity { get; set; }

		[DataMember(Order = 10)]
		public string Script { get; set; }

		/// <summary>
		/// Child and Trigger start false and Scheduled starts true; these three are always written
		/// by ToQueryParameters.
		/// </summary>
		[DataMember(Order = 11)]
		public bool Child { get; set; } = false;

		[DataMember(Order = 12)]
		public bool Trigger { get; set; } = false;

		[DataMember(Order = 13)]
		public bool Archived { get; set; } = false;

		[DataMember(Order = 14)]
		public bool Scheduled { get; set; } = true;

		[DataMember(Order = 15)]
		public long ScheduleId { get; set; }

		[DataMember(Order = 16)]
		public string ScheduleName { get; set; }

		[DataMember(Order = 17)]
		public long? Parent { get; set; }

		[DataMember(Order = 18)]
		public IEnumerable<JobStatus> Statuses { get; set; }

		[DataMember(Order = 19)]
		public string Environment { get; set; }

		/// <summary>
		/// Starts as an empty array rather than null.
		/// </summary>
		[DataMember(Order = 20)]
		public IEnumerable<JobSource> Sources { get; set; } = new JobSource[] { };

		[DataMember(Order = 21)]
		public bool Today { get; set; }

		[DataMember(Order = 22)]
		public long ParentId { get; set; }

		[DataMember(Order = 23)]
		public string Search { get; set; }

		[DataMember(Order = 24)]
		public IEnumerable<string> ExcludedScripts { get; set; }

		[DataMember(Order = 25)]
		public IEnumerable<string> SelectedScripts { get; set; }

		[DataMember(Order = 26)]
		public IEnumerable<string> Permissions { get; set; }

		[DataMember(Order = 27)]
		public DateTime?[] EndTime { get; set; }

		[DataMember(Order =28)]
		public DateTime?[] StartTime { get; set; }

		[DataMember(Order =29)]
		public DateTime?[] CreatedTime { get; set; }

		/// <summary>
		/// Only Status, Skip, Take, Child, Trigger, Scheduled, ParentId, OrderBy and OrderDirection
		/// are written, and booleans render as True or False. Example: Skip 20, Take 10, no Status,
		/// ParentId 0, empty OrderBy and default flags give Skip=20, Take=10, Child=False,
		/// Trigger=False, Scheduled=True.
		/// </summary>
		public override Dictionary<string, string> ToQueryParameters()
		{
			var parameters = new Dictionary<string, string>();

			if (Status != null)
			{
				parameters.Add(nameof(Status), Status.Value.ToString());
			}

			parameters.Add(nameof(Skip), Skip.ToString());
			parameters.Add(nameof(Take), Take.ToString());
			parameters.Add(nameof(Child), Child.ToString());
			parameters.Add(nameof(Trigger), Trigger.ToString());
			parameters.Add(nameof(Scheduled), Scheduled.ToString());

			// A zero or negative ParentId means no parent filter, so the key is left out.
			if (ParentId > 0)
			{
				parameters.Add(nameof(ParentId), ParentId.ToString());
			}

			// OrderDirection is sent as its numeric enum value and only alongside a non-empty
			// OrderBy.
			if (!string.IsNullOrEmpty(OrderBy))
			{
				parameters.Add(nameof(OrderBy), OrderBy);
				parameters.Add(nameof(OrderDirection), ((int)OrderDirection).ToString());
			}

			return parameters;
		}
	}
}
