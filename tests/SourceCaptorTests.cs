/*
 * Drives SourceCaptor against the devices it lists, taking the first video and audio name each
 * time, and counts how often its analysed and rendered events fire. A pair of devices is chosen
 * before anything is written to a file. After the device interface is shut down, choosing is
 * refused.
 */
using System.IO;
using melvimex;
using Xunit;

public class SourceCaptorTests
{
	[Fact]
	public void ChoosingAListedDeviceRaisesTheAnalysedEventAndAnUnknownNameIsRefused()
	{
		using (SourceCaptor captor = new SourceCaptor())
		{
			int analysed = 0;
			captor.OnAnalyzed += (video, audio) => analysed++;
			var videos = captor.GetConnectedVideoDevicesNameList();
			var audios = captor.GetConnectedAudioDevicesNameList();
			Assert.Equal(ResourceState.LoadedEnable, captor.InstanceResourceState);

			// An unlisted video name is refused before the analysed event can fire.
			Assert.False(captor.ChooseDevice("no such camera", audios.Keys[0]));
			Assert.Equal(0, analysed);
			Assert.True(captor.ChooseDevice(videos.Keys[0], audios.Keys[0]));
			Assert.Equal(1, analysed);
			Assert.Equal(320, ((GrabInfo)captor.getMediaInfo()).Width);
		}
	}

	[Fact]
	public void WritingToAFileRaisesTheRenderedEventsAndLeavesTheFile()
	{
		using (SourceCaptor captor = new SourceCaptor())
		{
			captor.SetPluginResource(captor.CreatePluginResource());
			// Assert.Same requires the engine's shared shader instance itself, not an equal
			// object.
			Assert.Same(Engine.resource.psYUY2toRGB, captor.GetYUY2ToRGBPixelShader());
			int video = 0, audio = 0;
			captor.OnRenderedVideoData += () => video++;
			captor.OnRenderedAudioData += () => audio++;
			captor.ChooseDevice(captor.GetConnectedVideoDevicesNameList().Keys[0], captor.GetConnectedAudioDevicesNameList().Keys[0]);
			DynamicTexture frame = new DynamicTexture(320, 240, captor.GetColorFmt());
			captor.SetOutputTexture(frame);

			string path = Host.TempFile(".avi");
			captor.WriteDeviceToFile(path);
			Assert.Equal(1, video);
			Assert.Equal(1, audio);
			Assert.True(File.Exists(path));
			// 320 x 240 at two bytes per pixel gives 153600 bytes.
			Assert.Equal(320 * 240 * 2, frame.Pixels.Length);
		}
	}

	[Fact]
	public void ShuttingDownDetachesAndChoosingWithoutAnInterfaceAnswersFalse()
	{
		using (SourceCaptor captor = new SourceCaptor())
		{
			int analysed = 0;
			captor.OnAnalyzed += (video, audio) => analysed++;
			string camera = captor.GetConnectedVideoDevicesNameList().Keys[0];
			string microphone = captor.GetConnectedAudioDevicesNameList().Keys[0];
			captor.ShutDownInterfaceToDevices();
			Assert.Equal(ResourceState.Unloaded, captor.InstanceResourceState);
			Assert.False(captor.ChooseDevice(camera, microphone));
			Assert.Equal(0, analysed);
			// The output format still reports avi after shutdown.
			Assert.Equal(CaptureOutputFormat.avi, captor.GetOutputFormat());
		}
	}
}
