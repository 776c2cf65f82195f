/*
 * Helpers that build throwaway input files, a playing schedule and a one-frame draw. A source is
 * loaded in this order: plugin resource, file path, media info, then instance resource, and the
 * helper then polls until the source reports ready.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using melvimex;
using Xunit;

/// <summary>Does the editor's part for a source, as the example does, on files a test makes.</summary>
static class Host
{
	public static string TempFile(string extension)
	{
		// The "N" Guid format gives 32 hex digits without hyphens, so each call names a new file.
		return Path.Combine(Path.GetTempPath(), "melvimex-test-" + Guid.NewGuid().ToString("N") + extension);
	}

	public static string Image(int width, int height)
	{
		string path = TempFile(".png");
		using (Bitmap bitmap = new Bitmap(width, height))
			bitmap.Save(path, ImageFormat.Png);
		return path;
	}

	public static string Avi(int width, int height, string fourcc, int fieldsPerFrame = 1)
	{
		string path = TempFile(".avi");
		// Writes one frame of width*height*3/2 bytes; for example, 64x48 gives 4608 bytes.
		RiffFile.WriteAvi(path, width, height, fourcc, 25, fieldsPerFrame, new[] { new byte[width * height * 3 / 2] }, new AudioSetting(), null);
		return path;
	}

	public static DrawSchedule Schedule(long time = 0)
	{
		return new DrawSchedule { renderTime = time, state = PlayState.Playing, isSeeked = true, isStartTrigger = true, isParentPlayTime = true };
	}

	public static T Load<T>(T element, string path, bool interlacedOutput = false) where T : LocalFileSourceElement
	{
		element.SetPluginResource(element.CreatePluginResource());
		element.fileUri = path;
		element.isInterlacedOutput = interlacedOutput;
		element.initMediaInfo(true);
		element.OnCreateInstanceResource(Schedule(), new AudioSetting());
		// Polls for up to 10000 ms, and the assertion fails the test if the source never becomes
		// ready.
		Assert.True(SpinWait.SpinUntil(() => element.isResourceReady(Schedule()), 10000));
		return element;
	}

	public static DrawArg Draw(SourceElement element, int width, int height)
	{
		TargetTexture target = new TargetTexture(width, height, width, height, ColorFmt.A8R8G8B8);
		element.onPreDraw(Schedule());
		element.OnDraw(target, Schedule());
		// Fails unless the draw recorded exactly one DrawArg, which is then returned.
		return Assert.Single(target.Draws);
	}
}
