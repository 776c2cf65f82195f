// Does the editor's part for the plug-in sources: picks the source for a file, loads it, draws a
// frame into a target of the media's size and takes its sound, or drives the capture source.
using System;
using System.IO;
using System.Threading;
using melvimex;

static class Program
{
	static int Main(string[] args)
	{
		// Because && binds tighter than ||, this shows the usage line both when there are no
		// arguments and when "capture" comes without an output path. Exit code 2 is kept for this
		// case, 1 for a failure and 0 for success.
		if (args.Length == 0 || args[0] == "capture" && args.Length < 2)
		{
			Console.Error.WriteLine("usage: example FILE | example capture OUTPUT");
			return 2;
		}
		try
		{
			if (args[0] == "capture")
				Capture(args[1]);
			else
				Play(args[0]);
			return 0;
		}
		catch (Exception e)
		{
			// Any exception from Play or Capture ends here. This includes the
			// NotSupportedFileException from SourceFor and an error from a list with no devices.
			// Only its message is printed, and the program exits with 1.
			Console.Error.WriteLine("error: " + e.Message);
			return 1;
		}
	}

	/// <summary>
	/// The extension is lowercased and its dot is dropped, so "Clip.AVI" is matched as "avi".
	/// WICDecoder is tried before DirectShowDecoder, so the first source whose extension list holds
	/// it wins.
	/// </summary>
	static LocalFileSourceElement SourceFor(string path)
	{
		string ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
		foreach (Func<LocalFileSourceElement> create in new Func<LocalFileSourceElement>[] { () => new WICDecoder(), () => new DirectShowDecoder() })
		{
			LocalFileSourceElement element = create();
			if (element.CreateExtList().Contains(ext))
				return element;
			// A candidate that does not take the extension is disposed at once, so the caller's
			// using only has to dispose the one returned.
			element.Dispose();
		}
		throw new NotSupportedFileException("no source reads ." + ext);
	}

	static void Play(string path)
	{
		using (LocalFileSourceElement element = SourceFor(path))
		{
			element.SetPluginResource(element.CreatePluginResource());
			element.fileUri = Path.GetFullPath(path);
			element.initMediaInfo(true);
			// Duration is in nanoseconds, so dividing by 1e9 gives seconds. For example,
			// 2,500,000,000 is printed as 2.5 s.
			Console.WriteLine("{0}: {1}x{2}, {3:0.###} s, {4:0.##} fps, audio {5}", element.Info.Name, element.Width, element.Height,
				element.Duration / 1e9, element.FrameRate, element.hasAudio);

			// One schedule marked as playing, just seeked and start-triggered is passed to every
			// later call, so a single frame at the start is asked for.
			DrawSchedule schedule = new DrawSchedule { state = PlayState.Playing, isSeeked = true, isStartTrigger = true, isParentPlayTime = true };
			element.OnCreateInstanceResource(schedule, new AudioSetting { SampleRate = 48000, Channels = 2, BitsPerSample = 16 });
			// The source may build its resources on another thread, so this polls in 10 ms steps
			// until it reports them ready.
			while (!element.isResourceReady(schedule))
				Thread.Sleep(10);
			element.onPreDraw(schedule);
			if (element.hasVisual && element.isReadyToDraw(schedule))
			{
				// The target is sized to the media, with the same width and height given for both
				// size pairs. Its Draws list then records each draw the source issued, and these
				// are printed.
				TargetTexture target = new TargetTexture(element.Width, element.Height, element.Width, element.Height, ColorFmt.A8R8G8B8);
				element.OnDraw(target, schedule);
				foreach (DrawArg arg in target.Draws)
					Print(arg);
			}
			if (element.isMovieSource)
			{
				// A null packet means the source had no sound to give.
				AudioPacket packet = element.onRenderAudio(schedule);
				Console.WriteLine(packet == null ? "sound: none" : string.Format("sound: {0} bytes, {1} Hz, {2} channels, {3} bits, needReset {4}",
					packet.Data.Length, packet.SampleRate, packet.Channels, packet.BitsPerSample, packet.needReset));
			}
			// Instance resources are cleared here, before the using block disposes the element.
			element.OnClearInstanceResource();
		}
	}

	static void Print(DrawArg arg)
	{
		Console.WriteLine("draw into {0}", arg.RenderingTarget);
		Console.WriteLine("  shader: {0}", arg.PixelShader == null ? "none" : arg.PixelShader.Source);
		if (arg.Effect != null)
			Console.WriteLine("  effect: {0} {1}", arg.Effect.Name, arg.Effect.Technique);
		// Gathering the five slots into an array keeps each printed index equal to its slot
		// number, and empty slots are skipped.
		Texture[] textures = { arg.Texture0, arg.Texture1, arg.Texture2, arg.Texture3, arg.Texture4 };
		for (int i = 0; i < textures.Length; i++)
			if (textures[i] != null)
				Console.WriteLine("  texture{0}: {1}", i, textures[i]);
		Console.WriteLine("  vertex: {0}x{1}, filter: {2}", arg.Vertex.Width, arg.Vertex.Height, arg.TextureFilter);
		if (arg.PixelShaderConstant != null)
			Console.WriteLine("  constants: {0}", string.Join(" ", arg.PixelShaderConstant));
	}

	/// <summary>
	/// The method is unsafe because GetAudioSetting fills the setting through a pointer to a local
	/// struct.
	/// </summary>
	static unsafe void Capture(string output)
	{
		using (SourceCaptor captor = new SourceCaptor())
		{
			captor.SetPluginResource(captor.CreatePluginResource());
			captor.OnAnalyzed += (video, audio) => Console.WriteLine("event: analyzed, video {0}, audio {1}", video, audio);
			captor.OnResolutionChangedEvt += (width, height) => Console.WriteLine("event: resolution {0}x{1}", width, height);
			captor.OnRenderedVideoData += () => Console.WriteLine("event: video data");
			captor.OnRenderedAudioData += () => Console.WriteLine("event: audio data");
			captor.OnRenderingErrorEvt += e => Console.WriteLine("event: error " + e.Message);

			var videos = captor.GetConnectedVideoDevicesNameList();
			var audios = captor.GetConnectedAudioDevicesNameList();
			Console.WriteLine("video devices: " + string.Join(", ", videos.Keys));
			Console.WriteLine("audio devices: " + string.Join(", ", audios.Keys));
			// SortedList keys are in sorted order, so this picks the alphabetically first camera
			// and microphone. An empty list throws here, and Main reports it.
			Console.WriteLine("chosen: " + captor.ChooseDevice(videos.Keys[0], audios.Keys[0]));

			GrabInfo info = (GrabInfo)captor.getMediaInfo();
			DynamicTexture texture = new DynamicTexture(info.Width, info.Height, captor.GetColorFmt());
			AudioPacket packet = new AudioPacket();
			AudioSetting setting;
			captor.GetAudioSetting(&setting);
			// The texture and packet are handed over before WriteDeviceToFile, since the recording
			// fills them. The file length is read only after it is written.
			captor.SetOutputTexture(texture);
			captor.SetOutputAudioPacket(packet);
			captor.WriteDeviceToFile(output);

			Console.WriteLine("formats: colour {0}, output {1}, preview {2}, mode {3}", captor.GetColorFmt(), captor.GetOutputFormat(),
				captor.GetPreviewVideoRenderFormat(), captor.GetCaptureDeviceMode());
			Console.WriteLine("audio setting: {0} Hz, {1} channels, {2} bits", setting.SampleRate, setting.Channels, setting.BitsPerSample);
			Console.WriteLine("shader {0}, mask {1}", captor.GetYUY2ToRGBPixelShader().Source, captor.GetMaskTexture());
			Console.WriteLine("frame: {0}, {1} bytes; sound: {2} bytes; file {3}: {4} bytes", texture, texture.Pixels.Length,
				packet.Data.Length, output, new FileInfo(output).Length);
			// The device interfaces are shut down before the using block disposes the captor.
			captor.ShutDownInterfaceToDevices();
		}
	}
}
