/*
 * Loads generated PNGs through WICDecoder and checks the reported size and the drawn texture. For
 * a 3000-wide image it also checks the proxy file, which a second load reuses without rewriting. A
 * file that is not an image fails when media info is read.
 */
using System.IO;
using melvimex;
using Xunit;

public class WICDecoderTests
{
	[Fact]
	public void AnImageLoadsAndDrawsATextureOfItsSize()
	{
		using (WICDecoder source = Host.Load(new WICDecoder(), Host.Image(64, 48)))
		{
			Assert.Equal(64, source.Width);
			Assert.Equal(48, source.Height);
			DrawArg arg = Host.Draw(source, 64, 48);
			Assert.Equal(64, arg.Texture0.Width);
			Assert.Equal(48, arg.Texture0.Height);
			Assert.Equal("StraightToPremul", arg.Effect.Technique);
			// A 32x24 target, half the image size, is drawn with linear filtering.
			Assert.Equal(TextureFiltering.Linear, Host.Draw(source, 32, 24).TextureFilter);
		}
	}

	[Fact]
	public void AnImageOver2048LoadsThroughTheCachedCopyAndKeepsItsSize()
	{
		string path = Host.Image(3000, 100);
		string cached;
		using (WICDecoder source = Host.Load(new WICDecoder(), path))
		{
			Assert.Equal(3000, source.Width);
			Assert.Equal(100, source.Height);
			cached = source.proxyFileUri;
			Assert.True(File.Exists(cached));
			Texture texture = Host.Draw(source, 3000, 100).Texture0;
			// The source keeps 3000x100, while the drawn texture is Engine.ResolutionMaxWidth wide
			// and 64 high.
			Assert.Equal(Engine.ResolutionMaxWidth, texture.Width);
			Assert.Equal(64, texture.Height);
		}

		var written = File.GetLastWriteTimeUtc(cached);
		using (WICDecoder again = Host.Load(new WICDecoder(), path))
		{
			Assert.Equal(cached, again.proxyFileUri);
			Assert.Equal(3000, again.Width);
		}
		// An unchanged write time shows that the second load reused the proxy rather than writing
		// it again.
		Assert.Equal(written, File.GetLastWriteTimeUtc(cached));
	}

	[Fact]
	public void AFileThatIsNotAnImageFailsWithTheLibrarysError()
	{
		string path = Host.TempFile(".png");
		File.WriteAllText(path, "not an image");
		WICDecoder source = new WICDecoder();
		source.fileUri = path;
		Assert.Throws<NotSupportedFileException>(() => source.initMediaInfo(true));
	}
}
