// Stand-in for the video editor host's engine: its shared renderer resources (shaders, colour
// conversion constants), its settings and its cache folder. The real host is not here.
using System;
using System.Collections.Generic;
using System.IO;

namespace melvimex
{
	public class EngineResource
	{
		public readonly DrawingEffect alphaModeEffect = new DrawingEffect("alphaMode");
		public readonly PixelShader psYV12toRGB = new PixelShader("psYV12toRGB");
		public readonly PixelShader psYV12toRGBInterlace = new PixelShader("psYV12toRGBInterlace");
		public readonly PixelShader psNV12toRGB = new PixelShader("psNV12toRGB");
		public readonly PixelShader psYUY2toRGB = new PixelShader("psYUY2toRGB");
		/// <summary>Masks a YUY2 texel read as RGBA into (y0, cb0, y1, cr0).</summary>
		public readonly StaticTexture psYUY2toRGBMask = new StaticTexture(2, 1, ColorFmt.A8R8G8B8);

		// Rows R, G, B of limited-range YUV to RGB: (Y, U, V, offset).
		public readonly List<Vector4> psYV12toRGBConstantsBT601, psNV12toRGBConstantsBT601, psYUY2toRGBConstantsBT601;
		public readonly List<Vector4> psYV12toRGBConstantsBT709, psNV12toRGBConstantsBT709, psYUY2toRGBConstantsBT709;

		public EngineResource()
		{
			psYV12toRGBConstantsBT601 = psNV12toRGBConstantsBT601 = psYUY2toRGBConstantsBT601 = new List<Vector4> {
				new Vector4(1.164f, 0.0f, 1.596f, -0.871f), new Vector4(1.164f, -0.392f, -0.813f, 0.530f), new Vector4(1.164f, 2.017f, 0.0f, -1.081f) };
			psYV12toRGBConstantsBT709 = psNV12toRGBConstantsBT709 = psYUY2toRGBConstantsBT709 = new List<Vector4> {
				new Vector4(1.164f, 0.0f, 1.793f, -0.970f), new Vector4(1.164f, -0.213f, -0.533f, 0.300f), new Vector4(1.164f, 2.112f, 0.0f, -1.129f) };
		}
	}

	public static class Engine
	{
		public static readonly EngineResource resource = new EngineResource();
		public static bool IsDravoNiaFit = false;
		public static InternalResolutionSetting DefaultPreviewResolutionSetting = InternalResolutionSetting.Resolution_1920x1080;
		public static int ResolutionMaxWidth = 1920, ResolutionMaxHeight = 1080;
		public static string CacheFolder = Path.Combine(Path.GetTempPath(), "melvimex-cache");

		/// <summary>The cache file that stands for a source file: one name for each full path.</summary>
		public static string getCashFilePath(string uri)
		{
			Directory.CreateDirectory(CacheFolder);
			string full = Path.GetFullPath(uri);
			return Path.Combine(CacheFolder, Path.GetFileNameWithoutExtension(full) + "-" + full.GetHashCode().ToString("x8") + ".png");
		}
	}
}
