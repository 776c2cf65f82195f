// Stand-in for the video editor host's schedule, audio, messages, debug output and exceptions.
// Called members only; the real host is not here.
using System;
using System.Collections.Generic;

namespace melvimex
{
	public enum PlayState { Stopped, Playing }

	/// <summary>What the host asks an element to draw: times in nanoseconds.</summary>
	public class DrawSchedule
	{
		public long renderTime;
		public PlayState state;
		public bool isSeeked, isStartTrigger, isParentPlayTime, isStrictMode, timeRemapState;
	}

	public struct AudioSetting
	{
		public int SampleRate, Channels, BitsPerSample;
	}

	public class AudioPacket
	{
		public byte[] Data;
		public int SampleRate, Channels, BitsPerSample;
		public bool needReset;
	}

	public static class NanoClock
	{
		/// <summary>Nanoseconds to DirectShow's 100-nanosecond units.</summary>
		public static long toREFERENCE_TIME(long nanoseconds) { return nanoseconds / 100; }
	}

	/// <summary>Counts the videos that are decoding at once.</summary>
	public static class PerformanceManager
	{
		static readonly HashSet<object> videos = new HashSet<object>();

		public static int VideoCount { get { lock (videos) return videos.Count; } }
		public static void checkInVideo(object key) { lock (videos) videos.Add(key); }
		public static void checkOutVideo(object key) { lock (videos) videos.Remove(key); }
	}

	public static class Debug
	{
		public static void Print(string text) { System.Diagnostics.Trace.WriteLine(text); }
		public static void Log(string text) { System.Diagnostics.Trace.WriteLine(text); }
		public static void Assert(bool condition) { if (!condition) Print("assertion failed"); }
		public static void DebugAssert(bool condition) { Assert(condition); }
	}

	/// <summary>The host's message table: here every key stands for its own text.</summary>
	public static class MessageTable
	{
		public static string get(string key) { return key; }
	}

	public class NormalError : Exception
	{
		public NormalError(string message, Exception inner) : base(message, inner) { }
	}

	public class CouldNotPlayException : Exception
	{
		public CouldNotPlayException(string message) : base(message) { }
	}

	public class NotSupportedFileException : Exception
	{
		public NotSupportedFileException(string message) : base(message) { }
	}

	public class CreateResourceAbortException : Exception
	{
		public CreateResourceAbortException(string message) : base(message) { }
	}

	public class TooBigSizeException : Exception
	{
		public readonly int originalWidth, originalHeight;
		public TooBigSizeException(string message, int width, int height) : base(message)
		{
			originalWidth = width; originalHeight = height;
		}
	}

	public enum CaptureDeviceMode { Stop, Play, Pause, Rewind, FastForward, Record }
	public enum CaptureOutputFormat { avi, m2ts }
	public enum CapturePreviewVideoRenderFormat { X264, YUY2 }
}
