// Stand-in for DirectShow: the playback graph with its codecs (DShowPlayer) and the capture device
// (DShowCapture). The player reads what the RIFF headers of an uncompressed AVI or a WAVE file
// say and hands on their PCM; it decodes no picture and has no DXVA. The capture device is one
// camera and one microphone that give black YUY2 frames and silence. Not the real DirectShow.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace melvimex
{
	/// <summary>What the graph reports of a stream.</summary>
	public struct GrabInfo
	{
		public int Width, Height;
		public double FrameRate;
		public long Duration;
		public ColorFmt Format;
		public bool Interlaced, HasAudio;
		public AudioSetting Audio;
	}

	public class DXVAScheduleHelper { }

	/// <summary>Writes the RIFF files that the stand-in player reads.</summary>
	public static class RiffFile
	{
		static byte[] chunk(string id, params byte[][] parts)
		{
			MemoryStream body = new MemoryStream();
			foreach (byte[] p in parts) body.Write(p, 0, p.Length);
			MemoryStream m = new MemoryStream();
			BinaryWriter w = new BinaryWriter(m);
			w.Write(Encoding.ASCII.GetBytes(id));
			w.Write((int)body.Length);
			w.Write(body.ToArray());
			if (body.Length % 2 == 1) w.Write((byte)0);
			return m.ToArray();
		}

		static byte[] ints(params int[] values)
		{
			byte[] b = new byte[values.Length * 4];
			Buffer.BlockCopy(values, 0, b, 0, b.Length);
			return b;
		}

		static byte[] waveFormat(AudioSetting a)
		{
			int block = a.Channels * a.BitsPerSample / 8;
			return ints(1 | a.Channels << 16, a.SampleRate, a.SampleRate * block, block | a.BitsPerSample << 16);
		}

		static byte[] list(string type, params byte[][] parts)
		{
			byte[][] all = new byte[parts.Length + 1][];
			all[0] = Encoding.ASCII.GetBytes(type);
			Array.Copy(parts, 0, all, 1, parts.Length);
			return chunk(type == "AVI " || type == "WAVE" ? "RIFF" : "LIST", all);
		}

		/// <summary>An AVI of uncompressed frames in the FourCC's layout, with PCM beside them where pcm is not null.</summary>
		public static void WriteAvi(string path, int width, int height, string fourcc, double rate, int fieldsPerFrame, byte[][] frames, AudioSetting audio, byte[] pcm)
		{
			int fcc = BitConverter.ToInt32(Encoding.ASCII.GetBytes(fourcc), 0);
			List<byte[]> hdrl = new List<byte[]> {
				chunk("avih", ints((int)(1e6 / rate), 0, 0, 0, frames.Length, 0, pcm == null ? 1 : 2, 0, width, height, 0, 0, 0, 0)),
				list("strl", chunk("strh", Encoding.ASCII.GetBytes("vids"), ints(fcc, 0, 0, 0, 1000, (int)(rate * 1000), 0, frames.Length, 0, 0, 0, 0, 0)),
					chunk("strf", ints(40, width, height, 1 | 12 << 16, fcc, width * height * 3 / 2, 0, 0, 0, 0)),
					chunk("vprp", ints(0, 0, (int)rate, width, height, 0, width, height, fieldsPerFrame))) };
			List<byte[]> movi = new List<byte[]>();
			foreach (byte[] f in frames) movi.Add(chunk("00dc", f));
			if (pcm != null)
			{
				int block = audio.Channels * audio.BitsPerSample / 8;
				hdrl.Add(list("strl", chunk("strh", Encoding.ASCII.GetBytes("auds"), ints(0, 0, 0, 0, block, audio.SampleRate * block, 0, pcm.Length / block, 0, 0, block, 0, 0)),
					chunk("strf", waveFormat(audio))));
				movi.Add(chunk("01wb", pcm));
			}
			File.WriteAllBytes(path, list("AVI ", list("hdrl", hdrl.ToArray()), list("movi", movi.ToArray())));
		}

		public static void WriteWave(string path, AudioSetting audio, byte[] pcm)
		{
			File.WriteAllBytes(path, list("WAVE", chunk("fmt ", waveFormat(audio)), chunk("data", pcm)));
		}
	}

	public class DShowPlayer : IDisposable
	{
		public int Width { get; private set; }
		public int Height { get; private set; }
		public ColorFmt mediaFormat { get; private set; }
		/// <summary>
		/// DXVA is always off in this stub, whereas DirectShow can decode through DXVA hardware
		/// when the decoder supports it.
		/// </summary>
		public bool isDXVAMode { get { return false; } }
		public bool isVideoBusy { get { return false; } }
		public bool isAudioBusy { get { return false; } }
		public GrabInfo grabInfo { get { return info; } }

		GrabInfo info;
		byte[] file;
		string streamType;
		int videoScale = 1, videoRate, videoLength, byteRate, blockAlign;
		MemoryStream pcm = new MemoryStream();
		long audioPosition;

		public DShowPlayer(string path, bool? useIntegratedCodec)
		{
			if (!File.Exists(path))
				throw new NotSupportedFileException(MessageTable.get("textFileNotFound") + ": " + path);
			file = File.ReadAllBytes(path);
			string form = file.Length >= 12 && ascii(0) == "RIFF" ? ascii(8) : null;
			if (form != "AVI " && form != "WAVE")
				throw new NotSupportedFileException(MessageTable.get("textNotSupportedFile") + ": " + path);
			walk(12, file.Length);
			if (videoRate > 0)
			{
				info.FrameRate = (double)videoRate / videoScale;
				info.Duration = (long)(videoLength * 1e9 / info.FrameRate);
			}
			else if (byteRate > 0)
				info.Duration = (long)(pcm.Length * 1e9 / byteRate);
			info.HasAudio = byteRate > 0;
			file = null;
		}

		string ascii(int pos) { return Encoding.ASCII.GetString(file, pos, 4); }
		int int32(int pos) { return BitConverter.ToInt32(file, pos); }
		int int16(int pos) { return BitConverter.ToUInt16(file, pos); }

		void walk(int pos, int end)
		{
			while (pos + 8 <= end)
			{
				string id = ascii(pos);
				int size = int32(pos + 4), body = pos + 8;
				if (id == "LIST") walk(body + 4, Math.Min(body + size, end));
				else if (id == "strh")
				{
					streamType = ascii(body);
					if (streamType == "vids")
					{
						videoScale = int32(body + 20); videoRate = int32(body + 24); videoLength = int32(body + 32);
					}
				}
				else if (id == "strf" && streamType == "vids")
				{
					Width = info.Width = int32(body + 4);
					Height = info.Height = Math.Abs(int32(body + 8));
					mediaFormat = info.Format = format(ascii(body + 16));
				}
				else if (id == "fmt " || id == "strf" && streamType == "auds")
				{
					info.Audio = new AudioSetting { Channels = int16(body + 2), SampleRate = int32(body + 4), BitsPerSample = int16(body + 14) };
					byteRate = int32(body + 8); blockAlign = int16(body + 12);
				}
				else if (id == "vprp") info.Interlaced = int32(body + 32) == 2;
				else if (id == "data" || id.EndsWith("wb")) pcm.Write(file, body, Math.Min(size, end - body));
				pos = body + size + (size & 1);
			}
		}

		static ColorFmt format(string fourcc)
		{
			switch (fourcc)
			{
				case "YV12": return ColorFmt.YV12;
				case "IYUV": case "I420": return ColorFmt.IYUV;
				case "NV12": return ColorFmt.NV12;
				case "YUY2": case "YUYV": return ColorFmt.YUY2;
				case "\0\0\0\0": return ColorFmt.RGB32;
			}
			throw new NotSupportedFileException(MessageTable.get("textNoCodec") + ": " + fourcc);
		}

		public bool hasAudio() { return info.HasAudio; }

		/// <summary>Takes the host's request; a seek moves the sound to the render time.</summary>
		public void schedule(bool isSeeked, bool playing, bool timeRemapState, long renderTime)
		{
			if (isSeeked && byteRate > 0)
				audioPosition = (long)(renderTime / 1e9 * byteRate) / blockAlign * blockAlign;
		}

		/// <summary>The next thirtieth of a second of PCM, or null at the end.</summary>
		public AudioPacket getAudioPacket()
		{
			if (!info.HasAudio || audioPosition >= pcm.Length) return null;
			int size = (int)Math.Min(Math.Max(blockAlign, byteRate / 30 / blockAlign * blockAlign), pcm.Length - audioPosition);
			byte[] data = new byte[size];
			Array.Copy(pcm.GetBuffer(), audioPosition, data, 0, size);
			audioPosition += size;
			return new AudioPacket { Data = data, SampleRate = info.Audio.SampleRate, Channels = info.Audio.Channels, BitsPerSample = info.Audio.BitsPerSample };
		}

		public bool bltDXVAOutput(TargetTexture output, long referenceTime) { return false; }

		public void Dispose() { pcm = null; }
	}

	public class DShowCapture : IDisposable
	{
		const int width = 320, height = 240;
		static readonly AudioSetting audio = new AudioSetting { SampleRate = 48000, Channels = 2, BitsPerSample = 16 };

		/// <summary>
		/// Each list holds one fixed entry in this stub, whereas DirectShow enumerates the capture
		/// devices actually connected.
		/// </summary>
		public readonly SortedList<string, string> ConnectedVideoDevicesNameList = new SortedList<string, string> { { "Stand-in camera", "video:0" } };
		public readonly SortedList<string, string> ConnectedAudioDevicesNameList = new SortedList<string, string> { { "Stand-in microphone", "audio:0" } };

		public event Action<bool, bool> OnAnalyzed;
		public event Action OnRenderedVideoData;
		public event Action OnRenderedAudioData;
		public event Action<int, int> OnResolutionChangedEvt;
		public event Action<Exception> OnRenderingErrorEvt;

		string videoDevice, audioDevice;
		CaptureDeviceMode mode = CaptureDeviceMode.Stop;
		Texture outputTexture;
		AudioPacket outputPacket;

		public bool ChooseDevice(string video_device, string audio_device)
		{
			if (!ConnectedVideoDevicesNameList.ContainsKey(video_device) || !ConnectedAudioDevicesNameList.ContainsKey(audio_device))
				return false;
			videoDevice = video_device;
			audioDevice = audio_device;
			OnResolutionChangedEvt?.Invoke(width, height);
			OnAnalyzed?.Invoke(true, true);
			return true;
		}

		public void TransferDeviceCommand(CaptureDeviceMode cmd) { mode = cmd; }
		public bool HasInterfaceToDevices() { return true; }
		public bool HasDeviceController() { return videoDevice != null; }
		public CaptureDeviceMode GetCaptureDeviceMode() { return mode; }
		public ColorFmt GetColorFmt() { return ColorFmt.YUY2; }
		public CaptureOutputFormat GetOutputFormat() { return CaptureOutputFormat.avi; }
		public CapturePreviewVideoRenderFormat GetPreviewVideoRenderFormat() { return CapturePreviewVideoRenderFormat.YUY2; }
		public void SetOutputTexture(Texture texture) { outputTexture = texture; }
		public void SetOutputAudioPacket(AudioPacket packet) { outputPacket = packet; }
		public unsafe void GetAudioSetting(AudioSetting* setting) { *setting = audio; }

		public ValueType GetGrabInfo()
		{
			if (videoDevice == null) return null;
			return new GrabInfo { Width = width, Height = height, FrameRate = 30, Format = ColorFmt.YUY2, HasAudio = audioDevice != null, Audio = audio };
		}

		public void WriteDeviceToFile(string file_path, string audio_device, int bitrate_index) { WriteDeviceToFile(file_path); }

		/// <summary>Records one frame and its thirtieth of a second of sound into an AVI at the path.</summary>
		public unsafe void WriteDeviceToFile(string file_path)
		{
			if (videoDevice == null)
			{
				OnRenderingErrorEvt?.Invoke(new InvalidOperationException("no device chosen"));
				return;
			}
			mode = CaptureDeviceMode.Record;
			byte[] frame = new byte[width * height * 2];
			for (int i = 0; i < frame.Length; i++) frame[i] = (byte)(i % 2 == 0 ? 16 : 128);
			byte[] pcm = new byte[audio.SampleRate / 30 * audio.Channels * audio.BitsPerSample / 8];
			RiffFile.WriteAvi(file_path, width, height, "YUY2", 30, 1, new[] { frame }, audio, pcm);
			DynamicTexture texture = outputTexture as DynamicTexture;
			if (texture != null)
				fixed (byte* p = frame) texture.Transfer((IntPtr)p, width * 2, height);
			OnRenderedVideoData?.Invoke();
			if (outputPacket != null)
			{
				outputPacket.Data = pcm;
				outputPacket.SampleRate = audio.SampleRate; outputPacket.Channels = audio.Channels; outputPacket.BitsPerSample = audio.BitsPerSample;
			}
			OnRenderedAudioData?.Invoke();
			mode = CaptureDeviceMode.Stop;
		}

		/// <summary>Plays a file out to the device's deck.</summary>
		public void WriteFileToDevice(string file_path)
		{
			if (!File.Exists(file_path)) throw new FileNotFoundException(file_path);
			mode = CaptureDeviceMode.Play;
		}

		public void CancelWriting() { mode = CaptureDeviceMode.Stop; }

		public void Dispose() { videoDevice = audioDevice = null; }
	}
}
