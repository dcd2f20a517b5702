/*
 * Holds the process priority class and CPU affinity settings, serialized opt-in so only
 * JsonProperty members are written. Each setter goes through SetPropertyAndNotifyIfNeeded from the
 * PropertyChangedNotifier base.
 */
using Newtonsoft.Json;
using FenneMex;
using System.ComponentModel;
using System.Diagnostics;

namespace JalreDex
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class JalreDexMainConfiguration : PropertyChangedNotifier
	{
		ProcessPriorityClass _ProcessPriority = ProcessPriorityClass.Normal;
		[DefaultValue(ProcessPriorityClass.Normal)]
		[JsonProperty]
		public ProcessPriorityClass ProcessPriority
		{
			get { return _ProcessPriority; }
			set { this.SetPropertyAndNotifyIfNeeded(ref _ProcessPriority, value); }
		}

		int _ProcessCpuAffinity = -1;
		[DefaultValue(-1)]
		[JsonProperty]
		public int ProcessCpuAffinity
		{
			get { return _ProcessCpuAffinity; }
			set { this.SetPropertyAndNotifyIfNeeded(ref _ProcessCpuAffinity, value); }
		}


	}
}
