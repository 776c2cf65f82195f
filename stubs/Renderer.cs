// Stand-in for the video editor host's renderer. It draws nothing: a texture knows its size and
// format, a shader its source, and Drawing.Draw keeps each DrawArg on its target so that a run can
// show what it was handed. The real renderer is not here.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace melvimex
{
	public enum ColorFmt { Unknown, A8R8G8B8, ARGB32, L8, A8L8, YUY2, UYVY, RGB24, RGB32, YV12, IYUV, NV12 }

	public enum TextureFiltering { Linear, Point, Bilinear }

	public enum InternalResolutionSetting { Resolution_720x480, Resolution_1280x720, Resolution_1920x1080 }

	public class Texture : IDisposable
	{
		public int Width { get; protected set; }
		public int Height { get; protected set; }
		public ColorFmt Format { get; protected set; }
		public bool IsDisposed { get; private set; }

		public Texture(int width, int height, ColorFmt format) { Width = width; Height = height; Format = format; }
		public virtual void Dispose() { IsDisposed = true; }
		public override string ToString() { return GetType().Name + " " + Width + "x" + Height + " " + Format; }
	}

	public class StaticTexture : Texture
	{
		public StaticTexture(int width, int height, ColorFmt format) : base(width, height, format) { }
	}

	public class DynamicTexture : Texture
	{
		/// <summary>The bytes of the last transfer.</summary>
		public byte[] Pixels;

		public DynamicTexture(int width, int height, ColorFmt format) : base(width, height, format) { }

		public void Transfer(IntPtr data, int pitch, int rows)
		{
			byte[] pixels = new byte[pitch * rows];
			Marshal.Copy(data, pixels, 0, pixels.Length);
			Pixels = pixels;
		}
	}

	public class TargetTexture : Texture
	{
		public readonly int actualWidth, actualHeight;
		/// <summary>What Drawing.Draw was handed for this target, in order.</summary>
		public readonly List<DrawArg> Draws = new List<DrawArg>();

		public TargetTexture(int width, int height, int actual_width, int actual_height, ColorFmt format) : base(width, height, format)
		{
			actualWidth = actual_width; actualHeight = actual_height;
		}
	}

	/// <summary>A texture read from an image file, through System.Drawing here.</summary>
	public class TextureFromFile : Texture
	{
		public TextureFromFile(string path, bool keepSize) : base(0, 0, ColorFmt.A8R8G8B8)
		{
			BitmapMediaInfo info = BitmapMediaInfo.create(path);
			Width = info.pixelWidth;
			Height = info.pixelHeight;
		}
	}

	public class Vertex : IDisposable
	{
		public readonly int Width, Height;
		public readonly bool Flipped;
		public Vertex(int width, int height, bool flipped) { Width = width; Height = height; Flipped = flipped; }
		public void Dispose() { }
	}

	public class PixelShader
	{
		public readonly string Source;
		public PixelShader(string source) { Source = source; }
	}

	public class DrawingEffect
	{
		public readonly string Name;
		public string Technique { get; private set; }
		public DrawingEffect(string name) { Name = name; }
		public void setTechnique(string technique) { Technique = technique; }
	}

	public struct Vector2
	{
		public float X, Y;
		public Vector2(float x, float y) { X = x; Y = y; }
	}

	public struct Vector4
	{
		public float X, Y, Z, W;
		public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
		public override string ToString() { return "(" + X + ", " + Y + ", " + Z + ", " + W + ")"; }
	}

	/// <summary>A row-major 2D transform in a 4x4 matrix.</summary>
	public class Matrix44
	{
		public readonly float[] M = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

		/// <summary>Scales and rotates about the centre, then moves by the offset.</summary>
		public void SetTransform2D(Vector2 center, Vector2 scale, float rotation, Vector2 offset)
		{
			float c = (float)Math.Cos(rotation), s = (float)Math.Sin(rotation);
			M[0] = c * scale.X; M[1] = s * scale.X;
			M[4] = -s * scale.Y; M[5] = c * scale.Y;
			M[12] = center.X - (M[0] * center.X + M[4] * center.Y) + offset.X;
			M[13] = center.Y - (M[1] * center.X + M[5] * center.Y) + offset.Y;
		}
	}

	public class DrawArg
	{
		public enum DestColorOp { none, Replace, MulColor }

		public Vertex Vertex;
		public TargetTexture RenderingTarget;
		public Texture Texture0, Texture1, Texture2, Texture3, Texture4;
		public PixelShader PixelShader;
		public List<Vector4> PixelShaderConstant;
		public TextureFiltering TextureFilter;
		public DrawingEffect Effect;
		public DestColorOp destColorOp;
		public Matrix44 LocalWorldMatrix;
	}

	public static class Drawing
	{
		public static void Draw(DrawArg arg)
		{
			lock (arg.RenderingTarget.Draws)
				arg.RenderingTarget.Draws.Add(arg);
		}

		public static Vertex CreateRectVertex(int count, int width, int height, bool flipped)
		{
			return new Vertex(width, height, flipped);
		}
	}

	public static class DrawingCaps
	{
		/// <summary>The stand-in device takes no YUY2 textures, so YUY2 goes through the shader.</summary>
		public static bool canUseYUY2Texture() { return false; }
	}

	/// <summary>Y, U and V planes of a planar YUV frame.</summary>
	public class PlanerYUVTextureSetYV : IDisposable
	{
		public readonly StaticTexture texY, texU, texV;
		public PlanerYUVTextureSetYV(int width, int height)
		{
			texY = new StaticTexture(width, height, ColorFmt.L8);
			texU = new StaticTexture(width / 2, height / 2, ColorFmt.L8);
			texV = new StaticTexture(width / 2, height / 2, ColorFmt.L8);
		}
		public void Dispose() { texY.Dispose(); texU.Dispose(); texV.Dispose(); }
	}

	/// <summary>Y and interleaved UV planes of an NV12 frame.</summary>
	public class PlanerYUVTextureSetNV : IDisposable
	{
		public readonly StaticTexture texY, texUV;
		public PlanerYUVTextureSetNV(int width, int height)
		{
			texY = new StaticTexture(width, height, ColorFmt.L8);
			texUV = new StaticTexture(width / 2, height / 2, ColorFmt.A8L8);
		}
		public void Dispose() { texY.Dispose(); texUV.Dispose(); }
	}
}
