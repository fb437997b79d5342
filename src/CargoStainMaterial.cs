/*
 * Holds the cargo stain rendering resources: cached shader property IDs, a shader taken from an
 * embedded asset bundle, and a shared 3D detail noise texture. Load must run before Shader or
 * Noise is used, and it does nothing once the shader is set. Crack rendering draws on three
 * helpers: a grain value read from mesh names, a crack texture borrowed from the game's hull
 * damage renderers, and a crack colour with a built-in fallback.
 */
using System; using System.IO; using UnityEngine; using UnityEngine.Rendering;
namespace EconomyOverhaul
{
	internal static class CargoStainMaterial
	{
		internal static readonly int HistoryId = Shader.PropertyToID("_CargoHistory");
		internal static readonly int NoiseId = Shader.PropertyToID("_StainNoise");
		internal static readonly int MatrixId = Shader.PropertyToID("_RendererToCargo");
		internal static readonly int MinId = Shader.PropertyToID("_CargoMin");
		internal static readonly int InvSizeId = Shader.PropertyToID("_CargoInvSize");
		internal static readonly int VisibleId = Shader.PropertyToID("_StainVisible");
		internal static readonly int CrackId = Shader.PropertyToID("_CrackMask");
		internal static readonly int CrackCutId = Shader.PropertyToID("_CrackCut");
		internal static readonly int CrackGrainId = Shader.PropertyToID("_CrackGrain");
		internal static readonly int CrackSeedId = Shader.PropertyToID("_CrackSeed");
		internal static readonly int CrackColorId = Shader.PropertyToID("_CrackColor");
		internal static Shader Shader;
		internal static Texture3D Noise;
		private static Texture crackTexture;
		/// <summary>
		/// Starting at -10 makes the first CrackTexture call search at once, since unscaled time is
		/// never negative.
		/// </summary>
		private static float crackSearched = -10f;
		internal static int CrackGrain(MeshRenderer[] sources)
		{ foreach (MeshRenderer r in sources) { var f = r ? r.GetComponent<MeshFilter>() : null; var m = f ? f.sharedMesh : null; int n = m ? Rules.CrackGrain(m.name) : -1; if (n >= 0) return n; } return -1; }
		internal static Texture CrackTexture()
		{ if (crackTexture || Time.unscaledTime - crackSearched < 5f) return crackTexture; crackSearched = Time.unscaledTime;
			foreach (HullDamageTexture h in Resources.FindObjectsOfTypeAll<HullDamageTexture>())
			{ Renderer r = h ? h.GetComponent<Renderer>() : null; Texture t = r && r.sharedMaterial ? r.sharedMaterial.mainTexture : null; if (t) return crackTexture = t; } return null; }
		internal static Color CrackColor()
		{ return RefsDirectory.instance ? RefsDirectory.instance.damageColor : new Color(.177f, .204f, .208f); }
		internal static void Load()
		{
			if (Shader) return;
			using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("EconomyOverhaul.Data.cargo-stain.bundle"))
			using (MemoryStream raw = new MemoryStream())
			{
				// The bundle is read fully into memory first because AssetBundle.LoadFromMemory
				// needs a byte array.
				if (stream == null) throw new InvalidDataException("Missing embedded cargo stain shader");
				stream.CopyTo(raw);
				AssetBundle b = AssetBundle.LoadFromMemory(raw.ToArray()); if (!b) throw new InvalidDataException("Cannot load cargo stain shader bundle");
				// Unload(false) frees the bundle but keeps the loaded shader alive.
				Shader = b.LoadAsset<Shader>("Assets/CargoStain.shader"); b.Unload(false);
				// Any throw here leaves Noise null, because the noise texture is only built after
				// the shader check passes.
				if (!Shader || !Shader.isSupported) throw new NotSupportedException("Cargo stain shader unsupported on this graphics device");
			}
			Noise = new Texture3D(24, 24, 24, TextureFormat.RGBA32, false) { name = "Shared soft cargo stain detail" };
			Noise.wrapMode = TextureWrapMode.Repeat; Noise.filterMode = FilterMode.Bilinear;
			Color32[] pixels = new Color32[24 * 24 * 24];
			for (int z = 0; z < 24; z++) for (int y = 0; y < 24; y++) for (int x = 0; x < 24; x++)
				{
					// Each value is the mean of three 2D Perlin planes (xy, yz, zx) at scale 0.18,
					// mapped to 0–255 grey, so a 24-texel run covers about 4.3 noise units.
					byte v = (byte)Mathf.RoundToInt((Mathf.PerlinNoise(x * .18f, y * .18f) + Mathf.PerlinNoise(y * .18f, z * .18f) + Mathf.PerlinNoise(z * .18f, x * .18f)) / 3f * 255f);
					// x varies fastest, then y, then z, which is the order SetPixels32 uses for a
					// Texture3D.
					pixels[x + 24 * (y + 24 * z)] = new Color32(v, v, v, 255);
				}
			// No mipmaps are built, and the CPU copy is released, so the texture cannot be read
			// back afterwards.
			Noise.SetPixels32(pixels); Noise.Apply(false, true);
		}
	}
}
