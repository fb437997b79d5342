using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace EconomyOverhaul
{
	internal static partial class TraderHulls
	{
		// Clones the helmsman's rig off a spawned trader and reads the outfits the other NPCs of
		// his scene wear. Returns the object the baked outfits are drawn on, or the clone itself
		// when no outfit was read.
		private static GameObject HelmsmanTemplate()
		{
			NPCAnimations his = null;
			// FindObjectsOfTypeAll also returns assets; the scene check keeps only spawned
			// traders.
			foreach (var b in Resources.FindObjectsOfTypeAll<NPCBoatController>())
				if (b && b.gameObject.scene.IsValid()) { his = b.GetComponentsInChildren<NPCAnimations>(true).FirstOrDefault(); if (his) break; }
			if (!his) return null;
			outfits.Clear();
			helmParts = new string[0];
			// His NPC root, or else the nearest "Modular NPC" above him.
			var npcRoot = NpcRoot(his.transform);
			var trader = npcRoot ? npcRoot : his.transform;
			if (!npcRoot)
				for (var t = his.transform; t; t = t.parent) if (t.name == "Modular NPC") { trader = t; break; }
			// Each NPC's clothes: the part paths he wears and their materials.
			var starts = new List<KeyValuePair<string[], Material[][]>>();
			var origins = new List<string>();
			// The meshes the NPC wears, part by part, with their bone counts.
			var meshes = new List<Mesh[]>();
			var bones = new List<int[]>();
			// Two outfits alike are kept once.
			var seen = new HashSet<string>();
			var read = 0;
			// Outfits are read only when his NPC root is found.
			if (NpcRoot(his.transform))
			{
				foreach (var other in Resources.FindObjectsOfTypeAll<NPCAnimations>())
				{
					if (!other || other.gameObject.scene != trader.gameObject.scene) continue;
					var root = NpcRoot(other.transform);
					if (!root) continue;
					// Sorted so the key and part order match for the same outfit whatever the
					// child order.
					var list = Clothes(root).Where(r => r.sharedMesh && ActiveUnder(r.transform, root))
						.Select(r => new KeyValuePair<string, SkinnedMeshRenderer>(PathUnder(r.transform, root), r))
						.OrderBy(p => p.Key, StringComparer.Ordinal).ToList();
					if (list.Count == 0) continue;
					read++;
					// Name and material of each, to set the outfits apart.
					var key = string.Join("|", list.Select(p => p.Key + "=" + string.Join(",", p.Value.sharedMaterials.Select(m => m ? m.GetInstanceID().ToString() : "-").ToArray())).ToArray());
					if (!seen.Add(key)) continue;
					starts.Add(new KeyValuePair<string[], Material[][]>(list.Select(p => p.Key).ToArray(), list.Select(p => p.Value.sharedMaterials).ToArray()));
					meshes.Add(list.Select(p => p.Value.sharedMesh).ToArray());
					bones.Add(list.Select(p => p.Value.bones.Length).ToArray());
					origins.Add(root.parent ? root.parent.name : root.name);
				}
			}
			var go = Object.Instantiate(trader.gameObject, holder.transform, false);
			go.name = "helmsman template";
			var haveParts = go.transform.Find("Modular_Characters");
			if (haveParts)
			{
				// Only the model and its skeleton are kept.
				foreach (Transform c in go.transform.Cast<Transform>().ToList())
					if (c.name != "Modular_Characters" && c.name != "Root") Object.DestroyImmediate(c.gameObject);
			}
			foreach (var c in go.GetComponentsInChildren<Component>(true))
			{
				if (!c || c is Transform || c is Renderer || c is MeshFilter || Required(c)) continue;
				try { Object.DestroyImmediate(c); } catch { }
			}
			if (haveParts && starts.Count > 0)
			{
				// Every part name any NPC wears.
				var ownParts = new HashSet<string>(starts.SelectMany(o => o.Key));
				// His own clothes by path; a second one at the same path is counted.
				var mine = new Dictionary<string, SkinnedMeshRenderer>();
				int shared = 0, dropped = 0, cross = 0;
				foreach (var r in Clothes(go.transform))
				{
					var path = PathUnder(r.transform, go.transform);
					// The first renderer at a path is his; later ones at that path are only
					// counted.
					if (mine.ContainsKey(path)) shared++; else mine[path] = r;
				}
				// His parts no NPC wears go, unless other renderers hang under them or no outfit
				// can be worn.
				var anyKept = starts.Any(o => o.Key.All(mine.ContainsKey));
				foreach (var p in mine)
				{
					if (ownParts.Contains(p.Key) || !p.Value || !anyKept) continue;
					if (p.Value.GetComponentsInChildren<SkinnedMeshRenderer>(true).All(r => r == p.Value)) Object.DestroyImmediate(p.Value.gameObject);
				}
				// Outfit Parts index into this sorted list.
				helmParts = ownParts.Where(mine.ContainsKey).OrderBy(p => p, StringComparer.Ordinal).ToArray();
				var index = new Dictionary<string, int>();
				for (var i = 0; i < helmParts.Length; i++) index[helmParts[i]] = i;
				// An outfit with a part the helmsman lacks is dropped.
				var clothes = 0;
				for (var n = 0; n < starts.Count; n++)
				{
					var parts = starts[n].Key;
					if (parts.Any(p => !index.ContainsKey(p))) { dropped++; continue; }
					// Where the NPC's mesh differs from the helmsman's, it is worn only if it has as
					// many bones as his; otherwise his own stays.
					var mend = new Mesh[parts.Length];
					for (var i = 0; i < parts.Length; i++)
					{
						// An unchanged mesh leaves its slot null, and his own is used.
						if (meshes[n][i] == mine[parts[i]].sharedMesh) continue;
						clothes++;
						// The NPC's mesh is skinned to his bones, so it is used only when the bone
						// counts match.
						if (bones[n][i] == mine[parts[i]].bones.Length) mend[i] = meshes[n][i]; else cross++;
					}
					var mats = starts[n].Value;
					outfits.Add(new Outfit { Parts = parts.Select(p => index[p]).ToArray(), Materials = mats, Meshes = mend, From = origins[n], Kind = Rules.OutfitKind(mats.Select(m => m.Length == 0 || !m[0] ? null : m[0].name)) });
				}
				// Taken before any bake swaps the rig's meshes, so these stay his originals, in
				// the order of helmParts.
				helmMeshes = helmParts.Select(p => mine[p].sharedMesh).ToArray();
				if (outfits.Count > 0)
				foreach (var p in helmParts)
				{
					var r = mine[p];
					// Parents are switched on so that switching a part on shows it.
					for (var up = r.transform.parent; up && up != go.transform; up = up.parent) if (!up.gameObject.activeSelf) up.gameObject.SetActive(true);
					// Parts start switched off with their renderers enabled; an outfit switches them on.
					r.gameObject.SetActive(false);
					r.enabled = true;
				}
				// Kinds -1 to 5; -1 reads as unknown.
				outfitReport = outfits.Count + " outfits from " + read + " NPCs (" + string.Join(", ", Enumerable.Range(-1, 7).Select(k => (k < 0 ? "unknown" : Rules.OutfitNames[k]) + " " + outfits.Count(x => x.Kind == k)).ToArray()) + "), " + helmParts.Length + " of " + mine.Count + " parts kept" + (dropped > 0 ? ", " + dropped + " outfits with parts the helmsman lacks dropped" : "") + ", meshes unlike the helmsman's " + clothes + " (worn as the NPC's own but " + cross + " of another rig)" + (shared > 0 ? ", " + shared + " parts named alike" : "");
			}
			else
			{
				// Without outfits, what is switched off on him goes.
				foreach (var c in go.GetComponentsInChildren<Transform>(true).Where(t => t != go.transform && !t.gameObject.activeSelf && ActiveUnder(t.parent, go.transform)).ToList()) if (c) Object.DestroyImmediate(c.gameObject);
				outfitReport = "no outfits read (his own clothes)";
			}
			// The renderers keep skinning while off screen.
			foreach (var r in go.GetComponentsInChildren<SkinnedMeshRenderer>(true)) r.updateWhenOffscreen = true;
			go.transform.localPosition = Vector3.zero;
			go.transform.localRotation = Quaternion.identity;
			if (outfits.Count == 0) return go;
			// Outfits exist, so helmParts holds at least one part.
			var sample = go.transform.Find(helmParts[0]).GetComponent<Renderer>();
			var rig = new GameObject("EconomyOverhaul helmsman rig");
			// The rig sits under its own root that survives scene loads.
			Object.DontDestroyOnLoad(rig);
			go.transform.SetParent(rig.transform, false);
			go.SetActive(true);
			helmRig = go;
			// The outfits are baked into one mesh each and drawn on this object, lit like his clothes.
			var look = new GameObject("helmsman template");
			// Layer, shadows and probes come from one of his parts.
			look.layer = sample.gameObject.layer;
			look.transform.SetParent(holder.transform, false);
			look.AddComponent<MeshFilter>();
			var helmRenderer = look.AddComponent<MeshRenderer>();
			helmRenderer.shadowCastingMode = sample.shadowCastingMode;
			helmRenderer.receiveShadows = sample.receiveShadows;
			helmRenderer.lightProbeUsage = sample.lightProbeUsage;
			helmRenderer.reflectionProbeUsage = sample.reflectionProbeUsage;
			return look;
		}

		// Hangs an outfit's baked mesh over a copy, baking it the first time it is worn.
		internal static void Dress(TraderCopy c, int outfit)
		{
			if (!c.HelmLook || outfit < 0 || outfit >= outfits.Count) return;
			var o = outfits[outfit];
			// Each outfit is baked once and the mesh is kept.
			if (!o.Mesh) BakeOutfit(o, outfit);
			c.HelmLook.sharedMesh = o.Mesh;
			c.HelmRenderer.sharedMaterials = o.MeshMaterials;
			c.Outfit = outfit;
		}

		// Dresses a whole model in an outfit: his clothes go off, and the outfit's parts come on
		// with its meshes and materials.
		internal static bool DressWhole(Transform modelRoot, int outfit)
		{
			if (!modelRoot || outfit < 0 || outfit >= outfits.Count || helmParts.Length == 0) return false;
			var o = outfits[outfit];
			// All his clothes go off first, so parts outside the outfit stay off.
			foreach (var r in Clothes(modelRoot)) r.gameObject.SetActive(false);
			for (var i = 0; i < o.Parts.Length; i++)
			{
				var part = modelRoot.Find(helmParts[o.Parts[i]]);
				var r = part ? part.GetComponent<SkinnedMeshRenderer>() : null;
				if (!r) continue;
				// Where the outfit kept no mesh, the model's own stays.
				if (o.Meshes != null && i < o.Meshes.Length && o.Meshes[i]) r.sharedMesh = o.Meshes[i];
				r.sharedMaterials = o.Materials[i];
				part.gameObject.SetActive(true);
			}
			return true;
		}

		// Bakes an outfit's parts on the helmsman's rig into one mesh, a submesh per material.
		private static void BakeOutfit(Outfit o, int index)
		{
			var sw = Stopwatch.StartNew();
			var holderInv = helmRig.transform;
			var toHelmSpace = Matrix4x4.TRS(holderInv.position, holderInv.rotation, Vector3.one).inverse;
			var subs = new Dictionary<Material, List<CombineInstance>>();
			var mats = new List<Material>();
			// One CombineInstance per part and submesh, grouped by material.
			var baked = new List<Mesh>();
			for (var i = 0; i < o.Parts.Length; i++)
			{
				var part = holderInv.Find(helmParts[o.Parts[i]]);
				var r = part ? part.GetComponent<SkinnedMeshRenderer>() : null;
				if (!r) continue;
				// The NPC's own mesh, or the helmsman's where none was kept.
				r.sharedMesh = o.Meshes != null && o.Meshes[i] ? o.Meshes[i] : helmMeshes[o.Parts[i]];
				// The part is on only while it bakes; parts stay off on the rig.
				part.gameObject.SetActive(true);
				var mesh = new Mesh();
				r.BakeMesh(mesh);
				part.gameObject.SetActive(false);
				baked.Add(mesh);
				var m = toHelmSpace * Matrix4x4.TRS(part.position, part.rotation, Vector3.one);
				var outm = o.Materials[i];
				// Submeshes past the part's material count, or with no material, are left out.
				for (var s = 0; s < mesh.subMeshCount && s < outm.Length; s++)
				{
					// Submesh s of the result uses mats[s]: materials go in the order first met,
					// the order MeshMaterials keeps.
					if (!outm[s]) continue;
					if (!subs.TryGetValue(outm[s], out var list))
					{
						subs[outm[s]] = list = new List<CombineInstance>();
						mats.Add(outm[s]);
					}
					list.Add(new CombineInstance { mesh = mesh, subMeshIndex = s, transform = m });
				}
			}
			// The triangles of each material, over the merged vertices.
			var order = new List<List<int>>();
			var verts = new List<Vector3>();
			var normals = new List<Vector3>();
			var tangents = new List<Vector4>();
			var uvs = new[] { new List<Vector2>(), new List<Vector2>(), new List<Vector2>(), new List<Vector2>() };
			var tmpV = new List<Vector3>();
			var tmpT = new List<Vector4>();
			var tmpUV = new List<Vector2>();
			var tris = new List<int>();
			foreach (var mat in mats)
			{
				var t = new List<int>();
				foreach (var ci in subs[mat])
				{
					// Triangle indices are shifted by the vertices already merged: with 100
					// vertices before this piece, its index 3 becomes 103.
					var n0 = verts.Count;
					// Each submesh copies all of its part's vertices, so a part with two materials
					// appears twice over.
					var count = ci.mesh.vertexCount;
					ci.mesh.GetVertices(tmpV);
					foreach (var v in tmpV) verts.Add(ci.transform.MultiplyPoint3x4(v));
					ci.mesh.GetNormals(tmpV);
					// Parts without normals or tangents get up and (1,0,0,1), and missing UVs get
					// zero, so every list stays as long as the vertex list.
					for (var i = 0; i < count; i++) normals.Add(i < tmpV.Count ? ci.transform.MultiplyVector(tmpV[i]) : Vector3.up);
					ci.mesh.GetTangents(tmpT);
					for (var i = 0; i < count; i++) if (i < tmpT.Count) { var d = ci.transform.MultiplyVector(tmpT[i]); tangents.Add(new Vector4(d.x, d.y, d.z, tmpT[i].w)); } else tangents.Add(new Vector4(1, 0, 0, 1));
					for (var ch = 0; ch < uvs.Length; ch++)
					{
						ci.mesh.GetUVs(ch, tmpUV);
						for (var i = 0; i < count; i++) uvs[ch].Add(i < tmpUV.Count ? tmpUV[i] : Vector2.zero);
					}
					ci.mesh.GetTriangles(tris, ci.subMeshIndex);
					foreach (var i in tris) t.Add(n0 + i);
				}
				order.Add(t);
			}
			var m2 = new Mesh { name = "helmsman outfit " + index };
			// Meshes over 65000 vertices switch to 32-bit indices, since 16-bit indices reach only
			// 65535.
			if (verts.Count > 65000) m2.indexFormat = IndexFormat.UInt32;
			m2.SetVertices(verts);
			m2.SetNormals(normals);
			m2.SetTangents(tangents);
			// UV channels that are zero throughout are left unset.
			for (var ch = 0; ch < uvs.Length; ch++) if (uvs[ch].Any(u => u != Vector2.zero)) m2.SetUVs(ch, uvs[ch]);
			m2.subMeshCount = order.Count;
			for (var s = 0; s < order.Count; s++) m2.SetTriangles(order[s], s);
			foreach (var baked2 in baked) Object.DestroyImmediate(baked2);
			o.Mesh = m2;
			o.MeshMaterials = mats.ToArray();
			BakeMsMax = Math.Max(BakeMsMax, sw.Elapsed.TotalMilliseconds);
			Plugin.Log?.LogInfo("Visible traders: outfit " + index + " (from " + o.From + ") made one mesh in " + sw.Elapsed.TotalMilliseconds.ToString("F2") + " ms: " + o.Parts.Length + " parts, " + m2.vertexCount + " vertices, " + mats.Count + " materials.");
		}

		private static GameObject Visual(GameObject prefab)
		{
			var go = Object.Instantiate(prefab, holder.transform, false);
			// Components other components require stay until those are gone, so strip in passes
			// until a pass destroys nothing.
			for (var pass = 0; pass < 6; pass++)
			{
				var left = 0;
				foreach (var c in go.GetComponentsInChildren<Component>(true))
				{
					if (!c || c is Transform || c is MeshFilter || c is Renderer || c is Light || c is ParticleSystem || c is LODGroup || Required(c)) continue;
					// A destroyed component compares as null, so left counts what went.
					try { Object.DestroyImmediate(c); if (!c) left++; } catch { }
				}
				if (left == 0) break;
			}
			go.transform.localPosition = Vector3.zero; // keep the prefab's own rotation
			return go;
		}

		// The box around a model's visible meshes, in its own space rotated and scaled the way it
		// sits in its parent.
		private static Bounds ItemBounds(GameObject g)
		{
			// Position is left out, so the box is measured about the model's own origin.
			var inv = Matrix4x4.TRS(Vector3.zero, g.transform.localRotation, g.transform.localScale) * g.transform.worldToLocalMatrix;
			var b = default(Bounds); var any = false;
			foreach (var f in g.GetComponentsInChildren<MeshFilter>(true))
			{
				var r = f.GetComponent<Renderer>();
				if (!f.sharedMesh || !r || !r.enabled || !ActiveUnder(f.transform, g.transform)) continue;
				var mb = f.sharedMesh.bounds;
				var m = inv * f.transform.localToWorldMatrix;
				for (var i = 0; i < 8; i++)
				{
					// Bit 0, 1 and 2 of i pick the sign on x, y and z: i = 5 gives (+x, -y, +z).
					var p = m.MultiplyPoint3x4(mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
					if (!any) { b = new Bounds(p, Vector3.zero); any = true; } else b.Encapsulate(p);
				}
			}
			// With no visible mesh this is a zero box at the origin.
			return b;
		}
	}
}
