/*
 * Holds one carrier's serializable state: its identity and ports, cargo figures, trip progress,
 * and the lists of reports and events it carries. Fields marked OptionalField can be missing from
 * serialized data that is being read; they then keep their default, which is null or zero.
 */
namespace EconomyOverhaul
{
using System;
using System.Collections.Generic;
using UnityEngine;
using Object=UnityEngine.Object;

	[Serializable]
	public sealed class BoatState
	{
		public int id,home,destination=-1,origin;
		public string group;
		public int units,weight;
		public float speed,wait;
		public int[]goods=new int[0];
		public double remaining,trip;
		public int[]network;

		// Which events this carrier has carried reports of.
		[System.Runtime.Serialization.OptionalField]
		public List<int>knownEvents;

		[System.Runtime.Serialization.OptionalField]
		public int lane;

		public List<ReportState>reports=new List<ReportState>();

		// The trader's own board.
		public List<int>book=new List<int>();

		[System.Runtime.Serialization.OptionalField]
		public int[]reportIds;

		/// <summary>
		/// MemberwiseClone makes a shallow copy, so goods, network, reports, book, knownEvents and
		/// reportIds stay shared with the original until a field is reassigned.
		/// </summary>
		internal BoatState Copy()
		{
			return (BoatState)MemberwiseClone();
		}
	}
}
