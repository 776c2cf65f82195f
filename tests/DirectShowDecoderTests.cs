/*
 * Loads generated AVI and WAVE files into a DirectShowDecoder through Host, then checks what one
 * draw handed the stub renderer (shader, constant rows, filter, plane textures), the audio packets
 * around a seek, the PerformanceManager count, and the failure when the file vanishes before
 * loading.
 */
using System;
using System.IO;
using System.Threading;
using melvimex;
using Xunit;

public class DirectShowDecoderTests
{
	[Fact]
	public void AYV12MovieUnder720LinesDrawsWithBT601AndPointFiltering()
	{
		using (DirectShowDecoder source = Host.Load(new DirectShowDecoder(), Host.Avi(320, 240, "YV12")))
		{
			Assert.Equal(320, source.Width);
			Assert.Equal(25.0, source.FrameRate);
			DrawArg arg = Host.Draw(source, 320, 240);
			Assert.Same(Engine.resource.psYV12toRGB, arg.PixelShader);
			Assert.Equal(Engine.resource.psYV12toRGBConstantsBT601, arg.PixelShaderConstant);
			Assert.Equal(TextureFiltering.Point, arg.TextureFilter);
			Assert.Equal(320, arg.Texture0.Width);
			// The YV12 chroma planes are half the luma width: 320 / 2 = 160.
			Assert.Equal(160, arg.Texture1.Width);
			Assert.Equal(1, PerformanceManager.VideoCount);
			source.OnClearInstanceResource();
			// Clearing the instance resource checks the source out of the process-wide
			// PerformanceManager count.
			Assert.Equal(0, PerformanceManager.VideoCount);
		}
	}

	[Fact]
	public void A1080LineNV12MovieDrawsWithBT709AndBilinearFilteringIntoASmallerTarget()
	{
		using (DirectShowDecoder source = Host.Load(new DirectShowDecoder(), Host.Avi(1920, 1080, "NV12")))
		{
			DrawArg arg = Host.Draw(source, 960, 540);
			Assert.Same(Engine.resource.psNV12toRGB, arg.PixelShader);
			// Same, not Equal: the NV12 draw must carry the engine's shared BT.709 list itself,
			// not a copy of its rows.
			Assert.Same(Engine.resource.psNV12toRGBConstantsBT709, arg.PixelShaderConstant);
			Assert.Equal(TextureFiltering.Bilinear, arg.TextureFilter);
			Assert.Equal(ColorFmt.A8L8, arg.Texture1.Format);
		}
	}

	[Fact]
	public void InterlacedOutputDrawsYV12WithTheInterlaceShaderAndLineSize()
	{
		using (DirectShowDecoder source = Host.Load(new DirectShowDecoder(), Host.Avi(320, 240, "YV12", 2), true))
		{
			Assert.True(((GrabInfo)source.getMediaInfo()).Interlaced);
			DrawArg arg = Host.Draw(source, 320, 240);
			Assert.Same(Engine.resource.psYV12toRGBInterlace, arg.PixelShader);
			// Each field holds half the lines: 240 / 2 = 120.
			Assert.Equal(120, arg.Texture0.Height);
			Assert.NotNull(arg.Texture4);
			// The extra last row carries one line's height in texture units, 1 / 240.
			Assert.Equal(new Vector4(0, 1.0f / 240, 0, 0), arg.PixelShaderConstant[arg.PixelShaderConstant.Count - 1]);
			Assert.Equal(Engine.resource.psYV12toRGBConstantsBT601.Count + 1, arg.PixelShaderConstant.Count);
		}
	}

	[Fact]
	public void AWaveFileHandsOnItsPacketsAndMarksTheFirstAfterASeek()
	{
		string path = Host.TempFile(".wav");
		AudioSetting format = new AudioSetting { SampleRate = 8000, Channels = 1, BitsPerSample = 16 };
		// This is 8000 mono 16-bit samples a second, so 16000 bytes make one second, and byte k
		// holds k % 256.
		byte[] pcm = new byte[16000];
		for (int i = 0; i < pcm.Length; i++) pcm[i] = (byte)i;
		RiffFile.WriteWave(path, format, pcm);

		using (DirectShowDecoder source = Host.Load(new DirectShowDecoder(), path))
		{
			Assert.False(source.hasVisual);
			Assert.Equal(1000000000L, source.Duration);
			// Half a second in is byte 8000, so the packet must start with 8000 % 256 = 64.
			DrawSchedule seek = Host.Schedule(500000000L);
			source.onPreDraw(seek);
			AudioPacket first = source.onRenderAudio(seek);
			Assert.True(first.needReset);
			Assert.Equal(8000 % 256, first.Data[0]);
			DrawSchedule next = Host.Schedule(533333333L);
			// With isSeeked cleared, the next read continues from where the first packet ended.
			next.isSeeked = false;
			source.onPreDraw(next);
			AudioPacket second = source.onRenderAudio(next);
			Assert.False(second.needReset);
			Assert.Equal((8000 + first.Data.Length) % 256, second.Data[0]);
		}
	}

	[Fact]
	public void AMissingFileFailsTheLoad()
	{
		string path = Host.Avi(320, 240, "YV12");
		DirectShowDecoder source = new DirectShowDecoder();
		source.fileUri = path;
		source.initMediaInfo(true);
		File.Delete(path);
		source.OnCreateInstanceResource(Host.Schedule(), new AudioSetting());
		Exception error = null;
		// The load runs apart from this call, so isResourceReady is polled for up to ten seconds
		// until it throws; Record.Exception gives null while it does not.
		Assert.True(SpinWait.SpinUntil(() => (error = Record.Exception(() => source.isResourceReady(Host.Schedule()))) != null, 10000));
		Assert.IsType<NotSupportedFileException>(error);
		Assert.Contains(path, error.Message);
		Assert.Equal(ResourceState.Unloaded, source.InstanceResourceState);
	}
}
