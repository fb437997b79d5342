/*
 * Defines fleet rows and the trader kinds they carry, and builds lookups over the rows loaded into
 * Current. TraderKind parses twelve consecutive CSV cells from an offset. It maps each text option
 * to an enum value or a flag by that option's position in a fixed list, and throws on anything it
 * does not recognise. FleetDefinition holds one row's settings. It matches boats to rows, picks
 * start ports and computes port networks. FleetDefinitions builds its dictionaries once, during
 * type initialization, from the rows in Current.
 */
namespace EconomyOverhaul
{
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

	internal sealed class TraderKind
	{
		/// <summary>
		/// This is the number of cells one kind consumes. Text joins exactly these cells starting
		/// at at, so c needs at least at+12 entries or string.Join throws.
		/// </summary>
		internal const int Columns=12;
		internal readonly int Tier;
		internal readonly int BookStep;
		internal readonly int MaxUnits;
		internal readonly double MinDistance;
		internal readonly bool CrossHome;
		internal readonly bool LagoonEnd;
		internal readonly bool HubTrips;
		internal readonly BookUnlock Unlock;
		internal readonly BookHome BookHome;
		internal readonly KindAccount Account;
		internal readonly OwnEnd OwnEnd;
		internal readonly EventTrips Events;
		internal readonly string Vessel;
		internal readonly string Text;
		internal TraderKind(string[]c,int at)
		{
			Text=string.Join(",",c,at,Columns);
			Tier=int.Parse(c[at],CultureInfo.InvariantCulture);
			Unlock=(BookUnlock)Choice(c[at+1],"unlock","home","any","regions");
			// A cell of the form "rank/N" selects BookHome.Rank with N as the step, so "rank/3"
			// gives a BookStep of 3. Any other cell is cast from its position in the list, so
			// "home" becomes 0, "homeport" 1 and "none" 2.
			if(c[at+2].StartsWith("rank/",StringComparison.Ordinal))
			{
				BookHome=BookHome.Rank;
				BookStep=int.Parse(c[at+2].Substring(5),CultureInfo.InvariantCulture);
			}
			else BookHome=(BookHome)Choice(c[at+2],"bookhome","home","homeport","none");
			Account=(KindAccount)Choice(c[at+3],"account","home","homeport","place");
			Vessel=c[at+4];
			MaxUnits=int.Parse(c[at+5],CultureInfo.InvariantCulture);
			MinDistance=double.Parse(c[at+6],CultureInfo.InvariantCulture);
			// Choice returns 1 only for "1", so "0" gives false and any other text throws. The
			// same holds for the lagoonend and hub flags below.
			CrossHome=Choice(c[at+7],"crosshome","0","1")==1;
			OwnEnd=(OwnEnd)Choice(c[at+8],"ownend","none","either","alternate");
			LagoonEnd=Choice(c[at+9],"lagoonend","0","1")==1;
			HubTrips=Choice(c[at+10],"hub","none","trips")==1;
			Events=(EventTrips)Choice(c[at+11],"events","none","any","home");
			// BookStep stays 0 unless the cell was a rank entry, so the step is checked only in
			// that case.
			if(Tier<1||BookHome==BookHome.Rank&&BookStep<1||MaxUnits<1)
				throw new InvalidDataException("fleet.csv: a kind with tier "+Tier+", book step "+BookStep+", cargo cap "+MaxUnits);
		}
		/// <summary>
		/// Array.IndexOf compares strings exactly and with case, so "Home" does not match "home".
		/// The result is the option's index, which callers cast or compare.
		/// </summary>
		internal static int Choice(string value,string column,params string[]options)
		{
			int at=Array.IndexOf(options,value);
			if(at<0) throw new InvalidDataException("The column "+column+"'s \""+value+"\" is none of "+string.Join(", ",options));
			return at;
		}
	}

	internal sealed class FleetDefinition
	{
		internal readonly string Group;
		internal readonly int Home;
		internal readonly int Count;
		internal readonly int Units;
		internal readonly int Weight;
		internal readonly int MinimumMass;
		internal readonly int StartPort;
		internal readonly int Pool;
		internal readonly int[]StartPorts;
		internal readonly int[]Own;
		internal readonly int[]Adds;
		internal readonly int[]Leaves;
		internal readonly int[]Hulls;
		internal readonly int[]Outside;

		internal readonly int[]Book;
		internal readonly string[]Plans;
		internal readonly string OutfitName;
		internal readonly float Speed;
		internal readonly float Wait;
		internal readonly bool Ffl;
		internal readonly bool NoLagoon;
		internal readonly TraderKind Kind;
		internal readonly NetworkScope Scope;
		internal readonly ContentPack Pack;
		/// <summary>
		/// Wait is hours divided by 0.008, so 2 hours becomes 250. Null arrays are replaced with
		/// empty ones so callers can use Contains and Length directly. StartPorts alone is kept as
		/// given, including null. StartPort takes the first entry of startPorts when that array has
		/// any entries.
		/// </summary>
		internal FleetDefinition(string group,int home,int count,int units,int weight,float speed,float hours,bool ffl=false,int minimumMass=0,int startPort=-1,int[]startPorts=null,int[]own=null,int[]adds=null,int[]leaves=null,int[]hulls=null,string[]plans=null,string outfit="",int[]outside=null,bool noLagoon=false, int[]book=null, TraderKind kind=null,NetworkScope scope=NetworkScope.Home,ContentPack pack=null,int pool=1)
		{
			NoLagoon=noLagoon;
			Book=book??Array.Empty<int>();
			Kind=kind;
			Scope=scope;
			Pack=pack;
			Pool=pool;
			Group=group; Home=home; Count=count; Units=units; Weight=weight;
			Speed=speed; Wait=hours/0.008f;
			Ffl=ffl;
			MinimumMass=minimumMass;
			StartPorts=startPorts;
			StartPort=startPorts!=null&&startPorts.Length>0?startPorts[0]:startPort;
			Own=own??Array.Empty<int>();
			Adds=adds??Array.Empty<int>();
			Leaves=leaves??Array.Empty<int>();
			Hulls=hulls??Array.Empty<int>();
			Plans=plans??Array.Empty<string>();
			OutfitName=outfit??"";
			Outside=outside??Array.Empty<int>();
		}
		internal bool Matches(BoatState b)
		{
			return Matches(b.group,b.home,b.network);
		}
		/// <summary>
		/// Group and home must both match. If any row of this group is a lagoon row, a boat also
		/// matches only when it has a lagoon port in its network exactly when this row's Ffl is
		/// set. A null network counts as having no lagoon port.
		/// </summary>
		internal bool Matches(string group,int home,int[]network)
		{
			if(group==Group&&home==Home)
			{
				if(!FleetDefinitions.HasLagoonRow(Group)) return true;
				return (network!=null&&network.Any(Rules.LagoonPort))==Ffl;
			}
			return false;
		}
		/// <summary>
		/// With explicit StartPorts the index cycles through them, so 3 ports and index 4 give
		/// StartPorts[1]. Without them, a StartPort below 0 picks a random port from network, which
		/// must then be non-empty.
		/// </summary>
		internal int Origin(int index,int[]network)
		{
			if(StartPorts==null||StartPorts.Length==0)
				return StartPort<0?RandomPort(network):StartPort;
			return StartPorts[index%StartPorts.Length];
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static int RandomPort(int[] network)
		{
			return network[UnityEngine.Random.Range(0,network.Length)];
		}
		internal int[] Network()
		{
			// Hub scope yields just {Home, hub}. Ffl rows take every managed lagoon port.
			// Otherwise a port needs to be a network port, in region Home unless the scope is All,
			// outside the Outside regions unless listed in Adds, not in Leaves, and not a lagoon
			// port when NoLagoon is set. All results are sorted ascending.
			if(Scope==NetworkScope.Hub) return new[]{Home,Rules.Hub()};
			if(Ffl) return MarketEntry.Supply.ManagedRows().Where(p=>Rules.LagoonPort(p.Port)).Select(p=>p.Port).OrderBy(p=>p).ToArray();
			return MarketEntry.Supply.ManagedRows().Where(p=>Rules.NetworkPort(p.Port)&&(Scope==NetworkScope.All||p.Region==Home)&&(!Outside.Contains(p.Region)||Adds.Contains(p.Port))&&!Leaves.Contains(p.Port)&&!(NoLagoon&&Rules.LagoonPort(p.Port))).Select(p=>p.Port).OrderBy(p=>p).ToArray();
		}
		/// <summary>
		/// An empty network falls back to the pack's ports in region Home, and then to all of the
		/// pack's ports. Without a pack the empty array is returned unchanged.
		/// </summary>
		internal int[] NewNetwork()
		{
			var network=Network();
			if(network.Length>0||Pack==null) return network;
			var fallback=Pack.Ports.Where(p=>p.Region==Home).Select(p=>p.Port).OrderBy(p=>p).ToArray();
			return fallback.Length>0?fallback:Pack.Ports.Select(p=>p.Port).OrderBy(p=>p).ToArray();
		}
		/// <summary>
		/// Copies only the cargo, speed and wait figures, leaving the boat's ports and network as
		/// they are.
		/// </summary>
		internal void Apply(BoatState b)
		{
			b.units=Units; b.weight=Weight; b.speed=Speed; b.wait=Wait;
		}
	}

	internal static class FleetDefinitions
	{
		/// <summary>
		/// Static initializers run in textual order, so Current has to stay above every field below
		/// that reads it.
		/// </summary>
		internal static readonly FleetDefinition[]Current=Content.Fleet();

		/// <summary>
		/// Only the first row's Kind counts for each group.
		/// </summary>
		static readonly Dictionary<string,TraderKind>kinds=Current.GroupBy(d=>d.Group).ToDictionary(g=>g.Key,g=>g.First().Kind);

		internal static TraderKind Kind(string group)
		{
			TraderKind kind;
			return group!=null&&kinds.TryGetValue(group,out kind)?kind:null;
		}
		static readonly HashSet<string>lagoonGroups=new HashSet<string>(Current.Where(d=>d.Ffl).Select(d=>d.Group));

		/// <summary>
		/// The base group name gets the kind's own tier. Each book entry i adds the name
		/// group+(i+1) at tier+i, so group "X" at tier 2 with two book entries gives "X" at 2, "X2"
		/// at 3 and "X3" at 4. The first entry wins on duplicate names, and rows with no Kind are
		/// skipped.
		/// </summary>
		static Dictionary<string,(TraderKind kind,int tier)>BookNames()
		{
			var names=new Dictionary<string,(TraderKind,int)>();
			foreach(var d in Current)
				if(d.Kind!=null&&!names.ContainsKey(d.Group))
					names.Add(d.Group,(d.Kind,d.Kind.Tier));
			foreach(var d in Current)
				for(int i=1;d.Kind!=null&&i<=d.Book.Length;i++)
				{
					var name=d.Group+(i+1).ToString(CultureInfo.InvariantCulture);
					if(!names.ContainsKey(name))
						names.Add(name,(d.Kind,d.Kind.Tier+i));
				}
			return names;
		}

		static readonly Dictionary<string,(TraderKind kind,int tier)>bookNames=BookNames();

		static readonly Dictionary<string,ContentPack>packOf=Current.Where(d=>d.Pack!=null).GroupBy(d=>d.Group).ToDictionary(g=>g.Key,g=>g.First().Pack);

		internal static TraderKind BookKind(string name)
		{
			(TraderKind kind,int tier)named;
			return name!=null&&bookNames.TryGetValue(name,out named)?named.kind:null;
		}

		// The tier a name prints: a book name ships at the tier the raise lands, every other name at its own kind's; an unknown name answers int.MaxValue.
		internal static int BookTier(string name)
		{
			(TraderKind kind,int tier)named;
			return name!=null&&bookNames.TryGetValue(name,out named)?named.tier:int.MaxValue;
		}

		internal static bool KnownBookGroup(string name)
		{
			return name!=null&&bookNames.ContainsKey(name);
		}

		internal static bool HasLagoonRow(string group)
		{
			return group!=null&&lagoonGroups.Contains(group);
		}

		// A group whose pack is not live, or one of whose hulls comes from a mod that is not live, is laid up.
		internal static bool LaidUp(string group)
		{
			ContentPack pack;
			// The Count check skips the dictionary when no row has a pack.
			return group!=null&&(packOf.Count>0&&packOf.TryGetValue(group,out pack)&&!Content.IsLive(pack)||HullDown().Contains(group));
		}
		/// <summary>
		/// The set is built on the first call and reused for as long as Current is the same array.
		/// Hulls that Content.Hull returns as null, or whose Mod is empty, never lay a group up.
		/// </summary>
		static HashSet<string>HullDown()
		{
			if(hullDown!=null&&hullDownFor==(object)Current) return hullDown;
			hullDownFor=Current;
			return hullDown=new HashSet<string>(Current.Where(d=>d.Hulls.Any(n=>{var h=Content.Hull(n);return h!=null&&h.Mod.Length>0&&!Content.Live(h);})).Select(d=>d.Group));
		}

		static object hullDownFor;
		static HashSet<string>hullDown;

		internal static bool PackGroup(string group)
		{
			return packOf.Count>0&&group!=null&&packOf.ContainsKey(group);
		}

		internal static bool Present(FleetDefinition d)
		{
			return d.Pack==null||Content.PackPresent(d.Pack);
		}
		/// <summary>
		/// This differs from LaidUp in testing PackPresent rather than IsLive, and it ignores
		/// hulls.
		/// </summary>
		internal static bool Absent(string group)
		{
			ContentPack pack;
			return packOf.Count>0&&group!=null&&packOf.TryGetValue(group,out pack)&&!Content.PackPresent(pack);
		}

		/// <summary>
		/// Returns the boat's position among the boats of its row, ordered by id. If the matching
		/// ids are 7, 3 and 9, boat 9 gets 2. The result is -1 when no row matches, when fleet is
		/// null, or when the boat is not in fleet.
		/// </summary>
		internal static int Place(BoatState b,List<BoatState>fleet)
		{
			var row=Current.FirstOrDefault(x=>x.Matches(b));
			if(row!=null&&fleet!=null)
				return fleet.Where(row.Matches).OrderBy(x=>x.id).ToList().FindIndex(x=>x.id==b.id);
			return -1;
		}

		/// <summary>
		/// Merges the port lists of every row in a group and removes duplicates.
		/// </summary>
		static Dictionary<string,int[]>ByGroup(Func<FleetDefinition,int[]>ports)
		{
			return Current.GroupBy(d=>d.Group).ToDictionary(g=>g.Key,g=>g.SelectMany(ports).Distinct().ToArray());
		}
		internal static bool OwnPort(string group,int port)
		{
			int[]ports;
			return group!=null&&own.TryGetValue(group,out ports)&&Array.IndexOf(ports,port)>=0;
		}
		internal static int[]Adds(string group)
		{
			int[]ports;
			return group!=null&&adds.TryGetValue(group,out ports)?ports:Array.Empty<int>();
		}
		static readonly Dictionary<string,int[]>own=ByGroup(d=>d.Own);
		static readonly Dictionary<string,int[]>adds=ByGroup(d=>d.Adds);
		static readonly HashSet<string>booked=new HashSet<string>(Current.Where(d=>d.Book.Length>0).Select(d=>d.Group));
		internal static bool Booked(string group)
		{
			return group!=null&&booked.Contains(group);
		}
		/// <summary>
		/// Keeps the first row for each combination of group, home and lagoon flag.
		/// </summary>
		static Dictionary<(string,int,bool),FleetDefinition>Looks()
		{
			var rows=new Dictionary<(string,int,bool),FleetDefinition>();
			foreach(var d in Current)
				if(!rows.ContainsKey((d.Group,d.Home,d.Ffl)))
					rows.Add((d.Group,d.Home,d.Ffl),d);
			return rows;
		}
		static readonly Dictionary<(string,int,bool),FleetDefinition>looks=Looks();
		internal static FleetDefinition Look(string group,int home,bool ffl)
		{
			FleetDefinition row;
			return group!=null&&looks.TryGetValue((group,home,ffl),out row)?row:null;
		}
		/// <summary>
		/// This is recomputed on every read, and it counts only rows whose pack is present or that
		/// have no pack.
		/// </summary>
		internal static int Total=>Current.Where(Present).Sum(d=>d.Count);
		/// <summary>
		/// First throws when no row matches, unlike Place, which answers -1.
		/// </summary>
		internal static FleetDefinition For(BoatState b)
		{
			return Current.First(d=>d.Matches(b));
		}
		/// <summary>
		/// Answers 0 for an unknown group.
		/// </summary>
		internal static int MinimumMass(string group)
		{
			return Current.FirstOrDefault(d=>d.Group==group)?.MinimumMass??0;
		}
		internal static bool KnownGroup(string group)
		{
			return Current.Any(d=>d.Group==group);
		}
	}
}
