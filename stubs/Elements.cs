// Stand-in for the video editor host's element classes: the bases that its plug-ins derive from,
// their parameters and attributes. Called members only; the real host is not here.
using System;
using System.Collections.Generic;

namespace melvimex
{
	public enum ResourceState
	{
		Uncreated = 0, NotCreated = 0, NONE = 0,
		Creating = 1, CREATING = 1,
		Created = 2, CREATED = 2,
		LoadingQueued = 3, LoadedEnable = 4, Unloaded = 5,
	}

	public class Info
	{
		public string Name, Auth, DetailInfo, CharCode, GroupName;
		public int MajorVersion, MinorVersion, BuildVersion;
	}

	public class PluginResource { }

	public class ParticleEffectElementResource : PluginResource { }

	public interface IForceIntegratedCodecState
	{
		bool? UseIntegratedCodec { get; set; }
	}

	/// <summary>What every element of the host has: its info, its parameters and its resource state.</summary>
	public abstract class PluginObject : IDisposable
	{
		public Info Info { get; } = new Info();
		public ParamList ParamList { get; set; } = new ParamList();
		public ResourceState InstanceResourceState { get; set; }

		public ParamList paramDeepCopy()
		{
			ParamList copy = new ParamList();
			foreach (Param p in ParamList)
				copy.Add(p.Copy());
			return copy;
		}

		public Param findParam(string name)
		{
			return ParamList.Find(p => p.Name == name);
		}

		public virtual object deepCopy()
		{
			PluginObject copy = (PluginObject)MemberwiseClone();
			copy.ParamList = paramDeepCopy();
			return copy;
		}

		public virtual PluginResource CreatePluginResource() { return null; }
		public virtual void SetPluginResource(PluginResource res) { }
		public virtual void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting) { }
		public virtual void OnClearInstanceResource() { }
		public virtual bool isResourceReady(DrawSchedule schd) { return true; }
		public virtual bool isReadyToDraw(DrawSchedule schd) { return true; }
		public virtual void onPreDraw(DrawSchedule next_schedule) { }

		protected virtual void Dispose(bool disposing) { }

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	public abstract class EffectElement : PluginObject
	{
		/// <summary>The source the effect is applied to.</summary>
		public SourceElement SourceElement { get; set; }

		protected virtual void onSourceResized(int width, int height) { }
		public abstract bool OnDraw(Texture input, TargetTexture output, DrawSchedule info);
		public abstract System.Windows.UIElement CreateIcon();
	}

	public abstract class ParticleEffectElement : EffectElement
	{
		Vertex particleVertex;

		protected void initialize(bool withMask) { }

		public override PluginResource CreatePluginResource()
		{
			ParticleEffectElementResource res = new ParticleEffectElementResource();
			createParticleEffectPluginResource(res);
			return res;
		}

		protected void createParticleEffectPluginResource(ParticleEffectElementResource res) { }

		protected void setParticleEffectPluginResource(ParticleEffectElementResource res, bool withMask) { }

		/// <summary>Draws the element's particles over the input (or alone, with no input) into the output.</summary>
		protected void procAndRender(Texture input, TargetTexture output, DrawSchedule info, DrawArg.DestColorOp op, bool withInput)
		{
			if (particleVertex == null || particleVertex.Width != output.Width || particleVertex.Height != output.Height)
				particleVertex = Drawing.CreateRectVertex(1, output.Width, output.Height, false);
			DrawArg arg = new DrawArg();
			arg.Vertex = particleVertex;
			arg.RenderingTarget = output;
			arg.Texture0 = withInput ? input : null;
			arg.destColorOp = op;
			Drawing.Draw(arg);
		}
	}

	public abstract class CustomParticleEffectElement : ParticleEffectElement
	{
		/// <summary>Adds the pen mask's switches after the element's own parameters.</summary>
		protected void initialize()
		{
			ParamList.Add(new ParamCheckBox(MessageTable.get("textEffectPen"), "EffectPenSwitch", false, ""));
			ParamList.Add(new ParamCheckBox(MessageTable.get("textInvertMask"), "InvertMask", false, ""));
			initialize(true);
		}

		public override void SetPluginResource(PluginResource res)
		{
			setParticleEffectPluginResource((ParticleEffectElementResource)res, true);
		}

		/// <summary>Draws the pen mask into the output.</summary>
		protected void procAndRender(Texture input, TargetTexture output, DrawSchedule info, DrawArg.DestColorOp op)
		{
			procAndRender(input, output, info, op, input != null);
		}
	}

	public abstract class SourceElement : PluginObject
	{
		public const long UnBoundedDefaultDuration = 3600L * 1000 * 1000 * 1000;

		public int Width { get; protected set; }
		public int Height { get; protected set; }
		public long Duration { get; set; }
		public long InPoint { get; private set; }
		public long OutPoint { get; private set; }
		public bool hasVisual { get; protected set; } = true;
		public virtual double FrameRate { get; protected set; } = 30.0;
		public virtual long OneFrameTime { get { return (long)(1e9 / FrameRate); } }
		public virtual bool hasAudio { get; protected set; }
		public virtual bool isMovieSource { get { return false; } }
		public virtual bool hasAnotherViewMode { get { return false; } }
		/// <summary>The host's key for this source in the PerformanceManager.</summary>
		protected object performanceKeyObject { get { return this; } }

		public void setInPoint(long time) { InPoint = time; }
		public void setOutPoint(long time) { OutPoint = time; }

		public virtual bool isPlayTime(DrawSchedule schd) { return schd.renderTime >= InPoint && schd.renderTime < OutPoint; }
		public abstract void OnDraw(TargetTexture output, DrawSchedule info);
		public virtual AudioPacket onRenderAudio(DrawSchedule info) { return null; }
		public virtual AudioPacket renderAudio(DrawSchedule info) { return onRenderAudio(info); }
		public virtual ValueType getMediaInfo() { return null; }
		public virtual void resetMediaInfo() { }
	}

	public abstract class LocalFileSourceElement : SourceElement
	{
		/// <summary>The file the host hands the element, and the downscaled copy that stands for it.</summary>
		public string fileUri { get; set; }
		public string proxyFileUri { get; set; }
		/// <summary>The host's output is interlaced.</summary>
		public bool isInterlacedOutput { get; set; }
		public virtual int integratedCodecPriority { get { return 0; } }
		public virtual int defaultPriority { get { return 0; } }

		public abstract List<string> CreateExtList();
		public abstract void initMediaInfo(bool force_init);
	}

	public abstract class TextSourceElement : SourceElement
	{
		BaseTextProperty property = new BaseTextProperty();

		public BaseTextProperty getProperty() { return property; }
		public abstract void initMediaInfo();
		public virtual void saveOptionalData(Dictionary<string, string> table) { }
		public virtual void setOptionalData(Dictionary<string, string> table) { }
	}

	public abstract class CaptureSourceElement : SourceElement
	{
		protected ValueType mediaInfo;

		public event Action<bool, bool> OnAnalyzed;
		public event Action OnRenderedVideoData;
		public event Action OnRenderedAudioData;
		public event Action<int, int> OnResolutionChangedEvt;
		public event Action<Exception> OnRenderingErrorEvt;

		protected void raise_OnAnalyzed(bool isVideo, bool isAudio) { OnAnalyzed?.Invoke(isVideo, isAudio); }
		protected void raise_OnRenderedVideoData() { OnRenderedVideoData?.Invoke(); }
		protected void raise_OnRenderedAudioData() { OnRenderedAudioData?.Invoke(); }
		protected void raise_OnResolutionChangedEvt(int width, int height) { OnResolutionChangedEvt?.Invoke(width, height); }
		protected void raise_OnRenderingErrorEvt(Exception exception) { OnRenderingErrorEvt?.Invoke(exception); }

		public abstract void SetUpInterfaceToDevices();
		public abstract void ShutDownInterfaceToDevices();
		public abstract SortedList<string, string> GetConnectedVideoDevicesNameList();
		public abstract SortedList<string, string> GetConnectedAudioDevicesNameList();
		public abstract bool ChooseDevice(string video_device, string audio_device);
		public abstract void TransferDeviceCommand(CaptureDeviceMode cmd);
		public abstract bool HasInterfaceToDevices();
		public abstract bool HasDeviceController();
		public abstract void WriteDeviceToFile(string file_path, string audio_device, int bitrate_index);
		public abstract void WriteDeviceToFile(string file_path);
		public abstract void WriteFileToDevice(string file_path);
		public abstract void CancelWriting();
		public abstract CaptureDeviceMode GetCaptureDeviceMode();
		public abstract void OnAnalyzedGrabInfo(bool isVideo, bool isAudio);
		public abstract ColorFmt GetColorFmt();
		public abstract void SetOutputTexture(Texture texture);
		public abstract void OnRenderedSampleVideoData();
		public abstract unsafe void GetAudioSetting(AudioSetting* setting);
		public abstract void SetOutputAudioPacket(AudioPacket packet);
		public abstract void OnRenderedSampleAudioData();
		public abstract PixelShader GetYUY2ToRGBPixelShader();
		public abstract StaticTexture GetMaskTexture();
		public abstract CaptureOutputFormat GetOutputFormat();
		public abstract CapturePreviewVideoRenderFormat GetPreviewVideoRenderFormat();
		public abstract void OnResolutionChanged(int width, int height);
		public abstract void OnRenderingError(Exception exception);
	}

	public enum EffectElementCategoryKey { None, Basics }

	[AttributeUsage(AttributeTargets.Class)]
	public class EffectElementPriorityAttribute : Attribute
	{
		public readonly double Priority;
		public EffectElementPriorityAttribute(double priority) { Priority = priority; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class EffectElementCategoryAttribute : Attribute
	{
		public readonly EffectElementCategoryKey Category;
		public EffectElementCategoryAttribute(EffectElementCategoryKey category) { Category = category; }
	}

	public class ParamList : List<Param> { }

	public abstract class Param
	{
		public readonly string Title, Name;
		protected Param(string title, string name) { Title = title; Name = name; }
		public Param Copy() { return (Param)MemberwiseClone(); }
	}

	public class ParamDouble : Param
	{
		public double Value, Min, Max;
		public bool AnimationIsEnable, isPercentValue;
		public ParamDouble(string title, string name, double value, double min, double max) : base(title, name)
		{
			Value = value; Min = min; Max = max;
		}

		public double GetValue(long time) { return Value; }
	}

	public class ParamCheckBox : Param
	{
		public bool ValueNotAnimated;
		public readonly string Group;
		public ParamCheckBox(string title, string name, bool value, string group) : base(title, name)
		{
			ValueNotAnimated = value; Group = group;
		}
	}
}
