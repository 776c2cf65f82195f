/*
 * Exposes a DirectShow capture device to the host as a capture source by wrapping one DShowCapture
 * object held in m_capture. SetUpInterfaceToDevices creates that object and subscribes its five
 * events, whose handlers re-raise them through the base class; ShutDownInterfaceToDevices undoes
 * this, disposes the object and marks the instance Unloaded. The device-list queries and
 * HasInterfaceToDevices create the object on demand, while most other device calls assert that it
 * already exists and then pass straight through to it. Drawing and audio rendering do nothing
 * here; the YUY2 shader and mask come from the SourceCaptorResource the host sets.
 */
using System;
using Microsoft.VisualC;
using System.Runtime.InteropServices;

using System.Collections.Generic;

namespace melvimex
{
	//! @brief SourceCaptor
	public sealed class SourceCaptor: CaptureSourceElement
	{
		/// <summary>
		/// Null until SetUpInterfaceToDevices runs and again after ShutDownInterfaceToDevices;
		/// callers must set up the interface, directly or through a device-list query, before using
		/// the pass-through device calls.
		/// </summary>
		private	DShowCapture					m_capture = null;
		/// <summary>
		/// Read through a local copy by the shader and mask getters, which return null while it is
		/// unset.
		/// </summary>
		private SourceCaptorResource			m_res;

		public SourceCaptor()
		{
			bool initialized = false;
			try
			{
				Info.Name			= "SourceCaptor";
				Info.Auth			= "DravoNia inc.";
				Info.DetailInfo	= "source captor";
				Info.CharCode		= "DravoNia.SourceCaptor";
				Info.MajorVersion	= 1;
				Info.MinorVersion	= 0;
				Info.BuildVersion	= 0;

				initialized	= true;
			}
			finally
			{
				if (!initialized)
				{
					base.Dispose(true);
				}
			}
		}

		/// <summary>
		/// Teardown used by Dispose(true): releases the capture object together with its event
		/// subscriptions.
		/// </summary>
		private void SafeDispose()
		{
			ShutDownInterfaceToDevices();
		}

		public sealed override PluginResource CreatePluginResource()
		{
			return new SourceCaptorResource();
		}
		public sealed override void SetPluginResource(PluginResource res)
		{
			m_res							= (SourceCaptorResource)res;
		}

		
		/// <summary>
		/// Draws nothing itself; this class only passes an output texture on to the capture object
		/// through SetOutputTexture.
		/// </summary>
		public sealed override void	OnDraw(TargetTexture output, DrawSchedule info)
		{
		}
		
		public sealed override void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting)
		{
		}

		public sealed override void OnClearInstanceResource()
		{
		}


		/// <summary>
		/// The capture source never waits for loading: both readiness checks report true on every
		/// call.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public sealed override bool isReadyToDraw(DrawSchedule schd)
		{
			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public sealed override bool isResourceReady(DrawSchedule schd)
		{
			return true;
		}
		
		
		//! @return null if there is no wave data
		public sealed override AudioPacket onRenderAudio(DrawSchedule info)
		{
			return null;
		}

		public sealed override ValueType getMediaInfo()
		{
			// When no capture object exists, the last value stored in mediaInfo is returned
			// without a refresh.
			if (m_capture!=null)
			{
				mediaInfo = m_capture.GetGrabInfo();
			}

			return mediaInfo;
		}

		// CaptureSourceElement
		
		public sealed override void SetUpInterfaceToDevices()
		{
			// Setup shuts down a capture object made before, then subscribes every capture event
			// and marks the resource LoadedEnable. ShutDownInterfaceToDevices unsubscribes the
			// same five handlers.
			ShutDownInterfaceToDevices();
			m_capture = new DShowCapture();

			m_capture.OnAnalyzed += OnAnalyzedGrabInfo;
			m_capture.OnRenderedVideoData += OnRenderedSampleVideoData;
			m_capture.OnRenderedAudioData += OnRenderedSampleAudioData;
			m_capture.OnResolutionChangedEvt += OnResolutionChanged;
			m_capture.OnRenderingErrorEvt += OnRenderingError;
			this.InstanceResourceState = ResourceState.LoadedEnable;
		}
		
		public sealed override void ShutDownInterfaceToDevices()
		{
			if (m_capture != null) {
				m_capture.OnAnalyzed -= OnAnalyzedGrabInfo;
				m_capture.OnRenderedVideoData -= OnRenderedSampleVideoData;
				m_capture.OnRenderedAudioData -= OnRenderedSampleAudioData;
				m_capture.OnResolutionChangedEvt -= OnResolutionChanged;
				m_capture.OnRenderingErrorEvt -= OnRenderingError;
				
				m_capture.Dispose();
			}
			// Assigned even when it was already null, so calling shutdown twice just sets the same
			// null and Unloaded state again.
			m_capture = null;

			this.InstanceResourceState = ResourceState.Unloaded;
		}


		public sealed override SortedList<string, string> GetConnectedVideoDevicesNameList()
		{
			// Lazily sets up the device interface so the lists can be read before any explicit
			// setup; this also sets InstanceResourceState to LoadedEnable.
			if (m_capture == null)
			{
				SetUpInterfaceToDevices();
			}

			return m_capture.ConnectedVideoDevicesNameList;
		}
		public sealed override SortedList<string, string> GetConnectedAudioDevicesNameList()
		{
			if(m_capture == null)
			{
				SetUpInterfaceToDevices();
			}

			return m_capture.ConnectedAudioDevicesNameList;
		}
		[return: MarshalAs(UnmanagedType.U1)]
		public sealed override bool ChooseDevice(string video_device, string audio_device)
		{
			// Returns false without trying when no capture object exists; unlike the list queries,
			// this does not create one.
			if(m_capture != null)
			{
				return m_capture.ChooseDevice(video_device, audio_device);
			}
			return false;
		}
		public sealed override void TransferDeviceCommand(CaptureDeviceMode cmd)
		{
			// Precondition: SetUpInterfaceToDevices has run; the same holds for every other
			// pass-through call that asserts on m_capture.
			Debug.DebugAssert(m_capture!=null);
			m_capture.TransferDeviceCommand(cmd);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public sealed override bool HasInterfaceToDevices()
		{
			if (m_capture == null)
			{
				SetUpInterfaceToDevices();
			}

			return m_capture.HasInterfaceToDevices();
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public sealed override bool HasDeviceController()
		{
			Debug.DebugAssert(m_capture!=null);
			return m_capture.HasDeviceController();
		}

		public sealed override void WriteDeviceToFile(string file_path, string audio_device, int bitrate_index)
		{
			Debug.DebugAssert(m_capture!=null);
			m_capture.WriteDeviceToFile(file_path,audio_device,bitrate_index);
		}
		public sealed override void WriteDeviceToFile(string file_path)
		{
			Debug.DebugAssert(m_capture!=null);
			m_capture.WriteDeviceToFile(file_path);
		}
		public sealed override void WriteFileToDevice(string file_path)
		{
			Debug.DebugAssert(m_capture!=null);
			m_capture.WriteFileToDevice(file_path);
		}
		public sealed override void CancelWriting()
		{
			Debug.DebugAssert(m_capture!=null);
			m_capture.CancelWriting();
		}

		public sealed override CaptureDeviceMode GetCaptureDeviceMode()
		{
			Debug.DebugAssert(m_capture!=null);
			return m_capture.GetCaptureDeviceMode();
		}

		/// <summary>
		/// Subscribed to the capture object's OnAnalyzed event; re-raises it to the host with the
		/// same video and audio flags.
		/// </summary>
		public sealed override void OnAnalyzedGrabInfo([MarshalAs(UnmanagedType.U1)] bool isVideo, [MarshalAs(UnmanagedType.U1)] bool isAudio)
		{
			base.raise_OnAnalyzed(isVideo, isAudio);
		}

		// DShowCapture
		public sealed override ColorFmt GetColorFmt()
		{
			Debug.DebugAssert(m_capture!=null);
			return m_capture.GetColorFmt();
		}
		public sealed override void SetOutputTexture(Texture texture)
		{
			// Needs an existing capture object, which receives the texture as its output.
			m_capture.SetOutputTexture(texture);
		}

		public sealed override void OnRenderedSampleVideoData()
		{
			base.raise_OnRenderedVideoData();
		}

		/// <summary>
		/// Passes the caller's pointer straight through; the pointer must stay valid for the
		/// duration of the call.
		/// </summary>
		public sealed unsafe override void GetAudioSetting(AudioSetting* setting)
		{
			m_capture.GetAudioSetting(setting);
		}
		public sealed override void SetOutputAudioPacket(AudioPacket packet)
		{
			m_capture.SetOutputAudioPacket(packet);
		}
		public sealed override void OnRenderedSampleAudioData()
		{
			base.raise_OnRenderedAudioData();
		}

		// SourceCaptor
		public sealed override PixelShader GetYUY2ToRGBPixelShader()
		{
			// Copied to a local so the null check and the read use the same reference even if
			// SetPluginResource replaces it in between.
			SourceCaptorResource				resource = m_res;
			if (resource != null)
			{
				return resource.YUY2ToRGBPixelShader;
			}

			return null;
		}
		public sealed override StaticTexture GetMaskTexture()
		{
			SourceCaptorResource				resource = m_res;
			if (resource != null)
			{
				return resource.MaskTexture;
			}

			return null;
		}

		/// <summary>
		/// Without a capture object, avi is reported as the output format;
		/// GetPreviewVideoRenderFormat likewise falls back to X264.
		/// </summary>
		public sealed override CaptureOutputFormat GetOutputFormat()
		{
			if (m_capture != null)
			{
				return m_capture.GetOutputFormat();
			}
			return CaptureOutputFormat.avi;
		}

		public sealed override CapturePreviewVideoRenderFormat GetPreviewVideoRenderFormat()
		{
			if (m_capture != null)
			{
				return m_capture.GetPreviewVideoRenderFormat();
			}
			return CapturePreviewVideoRenderFormat.X264;
		}

		/// <summary>
		/// Handlers for the capture object's resolution and error events; they forward the width,
		/// height and exception to the base events unchanged.
		/// </summary>
		public sealed override void OnResolutionChanged(int width, int height)
		{
			raise_OnResolutionChangedEvt(width, height);
		}

		public sealed override void OnRenderingError(Exception exception)
		{
			raise_OnRenderingErrorEvt(exception);
		}

		protected sealed override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Only the disposing path tears down the capture object; the finalizer path goes
			// straight to the base class.
			if (disposing)
			{
				try
				{
					SafeDispose();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				try
				{
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}

	}
}

namespace melvimex
{
	//! @brief The capture source's shared resource: the host's YUY2 shader and its mask texture.
	public sealed class SourceCaptorResource : PluginResource
	{
		/// <summary>
		/// Both fields are read from Engine.resource once, when the resource object is constructed,
		/// so later changes there are not seen by an existing resource.
		/// </summary>
		public readonly PixelShader YUY2ToRGBPixelShader = Engine.resource.psYUY2toRGB;
		public readonly StaticTexture MaskTexture = Engine.resource.psYUY2toRGBMask;
	}
}
