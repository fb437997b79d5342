/*
 * Measures how far the live map is spread out compared with a fixed reference layout of ports, and
 * exposes the result as the divisor for trader sailing distances. Reference holds triples of port
 * index, x and z. Measure pairs each present port's live x and z with its reference, Ratio
 * compares summed pairwise distances, and Rule discards small or invalid ratios.
 */
namespace EconomyOverhaul
{
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

	internal static class MapStretch
	{
		/// <summary>
		/// A ratio of 1.04 becomes 1.0 while 1.2 stays 1.2. Ratios below 1, where the map has
		/// shrunk, also give 1.0.
		/// </summary>
		internal const double DeadBand=1.05;
		static int frame=-1;
		static double current=1.0,logged=1.0;
		internal static int ReferencePorts=>Reference.Length/3;
		internal static double Current
		{
			get
			{
				// Measure runs at most once per frame, and later reads in the same frame reuse the
				// value.
				if(UnityEngine.Time.frameCount==frame) return current;
				frame=UnityEngine.Time.frameCount;
				double ratio=Measure();
				current=Rule(ratio);
				// The log fires only when the value has moved more than 0.005 from the last logged
				// one.
				if(Math.Abs(current-logged)>0.005)
				{
					logged=current;
					Plugin.Log?.LogInfo("Map stretch "+ratio.ToString("F3")+": traders sail distances / "+current.ToString("F3")+".");
				}
				return current;
			}
		}
		internal static double Rule(double ratio)
		{
			return !double.IsNaN(ratio)&&!double.IsInfinity(ratio)&&ratio>=DeadBand?ratio:1.0;
		}
		/// <summary>
		/// Both lists must line up index by index. Fewer than two points, or a reference sum of
		/// zero, give 1.0. Two ports 200 apart against a reference of 100 give 2.0. Only distances
		/// are compared, so live and reference origins need not agree.
		/// </summary>
		internal static double Ratio(IList<Vector2>live,IList<Vector2>vanilla)
		{
			// Every pair of ports, summed live against vanilla.
			double a=0,v=0;
			for(int i=0;i<live.Count;i++)
				for(int j=i+1;j<live.Count;j++)
				{
					a+=Vector2.Distance(live[i],live[j]);
					v+=Vector2.Distance(vanilla[i],vanilla[j]);
				}
			return v>0?a/v:1.0;
		}
		// The farthest a port's hub-relative position (from ports[0]) sits from its vanilla reference.
		internal static double MaxMove()
		{
			if(Port.ports==null||Port.ports.Length==0||!Port.ports[0]) return 0;
			var hub=Port.ports[0].transform.position;
			double max=0;
			for(int i=0;i+2<Reference.Length;i+=3)
			{
				int id=(int)Reference[i];
				var p=id<Port.ports.Length?Port.ports[id]:null;
				// Unity's bool conversion treats destroyed ports as missing. Slots whose portIndex
				// differs from the reference id are skipped.
				if(!p||p.portIndex!=id) continue;
				var at=p.transform.position;
				max=Math.Max(max,Math.Sqrt(Math.Pow(at.x-hub.x-Reference[i+1],2)+Math.Pow(at.z-hub.z-Reference[i+2],2)));
			}
			return max;
		}
		internal static double Measure()
		{
			var live=new List<Vector2>();
			var vanilla=new List<Vector2>();
			for(int i=0;i+2<Reference.Length;i+=3)
			{
				int id=(int)Reference[i];
				var p=Port.ports!=null&&id<Port.ports.Length?Port.ports[id]:null;
				if(!p||p.portIndex!=id) continue;
				var at=p.transform.position;
				live.Add(new Vector2(at.x,at.z));
				vanilla.Add(new Vector2(Reference[i+1],Reference[i+2]));
			}
			return Ratio(live,vanilla);
		}
		/// <summary>
		/// Each group of three values is a port index followed by a reference x and z. Indices that
		/// do not appear here are never measured.
		/// </summary>
		static readonly float[]Reference=new[]{0f,0f,0f,1f,-5397.4f,1166.5f,2f,-5248.4f,-1884f,3f,3166.7f,-2574.5f,4f,-183.1f,-3884.3f,5f,-4672.7f,3778.7f,
			6f,-2057f,14801.7f,9f,86582f,2186.5f,10f,89814.6f,6992.6f,11f,87622.1f,5294.4f,12f,86291.2f,9046.2f,
			13f,84222.9f,-1868.8f,14f,83250.2f,6177.5f,15f,49354.7f,83094.3f,16f,52079.1f,81941.6f,17f,54103.5f,79507.9f,
			18f,48822.2f,86866.6f,19f,45583.5f,88232.4f,20f,75868.1f,38358.7f,22f,69676.9f,-26907.4f,23f,72036f,-26600.5f,
			24f,69077.1f,-25340.7f,25f,68228.9f,-25746.6f,26f,46754.4f,83295f,27f,50223.4f,86487.4f,28f,50794.3f,84932.9f,
			29f,90940.6f,3011.2f,30f,82203f,3945.7f,31f,-1537.5f,-3232.2f,32f,3127.8f,17682.4f,33f,5883f,26877.8f};
	}
}
