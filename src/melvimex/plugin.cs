/*
 * Plays local media files through DirectShow: DirectShowDecoder reads file metadata, decodes
 * frames and audio through a DShowPlayer and draws each frame to the host's target.
 * OnCreateInstanceResource queues createDecoder on the thread pool with a DeferredState, and
 * isResourceReady adopts the built player, vertex and textures once the worker clears
 * HasPendingWork, moving from LoadingQueued to LoadedEnable. deinitDecoder reverses this, passing
 * loaded objects in a ReleaseBundle to deleteObj on the thread pool, or marking an unfinished load
 * cancelled so the worker frees what it built. OnDraw picks a shader path by DXVA mode and pixel
 * format.
 */
using System;
using Microsoft.VisualC;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace melvimex
{
	//! @class DirectShowDecoderResource
	public sealed class DirectShowDecoderResource : PluginResource
	{
		public DirectShowDecoderResource()
		{
		}
	}

	//! @class DirectShowDecoder
	//! @brief DirectShowDecoder
	public sealed class DirectShowDecoder: LocalFileSourceElement, IForceIntegratedCodecState
	{
		/// <summary>
		/// The fields from here to m_lastFieldUVTexture are filled only by isResourceReady from a
		/// finished load and set back to null by deinitDecoder; which textures are non-null depends
		/// on the pixel format chosen in createDecoder.
		/// </summary>
		private Vertex									m_renderingVertex;
		private DynamicTexture							m_dynTexture;
		private DShowPlayer								m_player;
		private PlanerYUVTextureSetYV					m_planeYV;
		private PlanerYUVTextureSetNV					m_planeNV;
		private StaticTexture							m_lastFieldYTexture;
		private StaticTexture							m_lastFieldUVTexture;
		private TargetTexture							m_dxvaTextureRGB;
		private DirectShowDecoderResource				m_decodeRes;
		private bool									m_acquiredIntegratedCodec;
		/// <summary>
		/// Cached metadata from initMediaInfo or a finished load; while it is null, initMediaInfo
		/// reopens the file, and resetMediaInfo forces that.
		/// </summary>
		private ValueType								m_grabInfo;
		/// <summary>
		/// The load in flight, or null once it has been adopted or cleared; deinitDecoder marks it
		/// cancelled when unloading before adoption.
		/// </summary>
		private DeferredState							m_instanceHelper;
		/// <summary>
		/// Carries a seek across audio calls that produced no packet, until a packet can be flagged
		/// for reset.
		/// </summary>
		private bool									m_seekedAudio;
		private bool									m_hadDecodeError;

		/// <summary>
		/// Handoff between the host-side calls and the thread-pool worker: the worker fills the
		/// object fields and Error, then clears HasPendingWork.
		/// </summary>
		private class DeferredState
		{
			public DShowPlayer								Player;
			public Vertex									VertexBuffer;
			public DynamicTexture							DynamicFrame;
			public PlanerYUVTextureSetYV					YvTextures;
			public PlanerYUVTextureSetNV					NvTextures;
			public StaticTexture							FieldTextureA;
			public StaticTexture							FieldTextureB;
			public Exception								Error;
			public bool										HasPendingWork;
			public ValueType								MediaInfo;
			public long										TimestampTicks;
			public TargetTexture							OutputTarget;
			public bool										IsRenderBusy;
			public bool										IsSeekPending;
			public bool										IsStopRequested;
			public bool										IsDrainDone;
			public bool										IsReady;
			public DXVAScheduleHelper						ScheduleHelper;
			public bool										IsCancelled;
			public bool?									UseIntegratedCodecOverride;
		}
		/// <summary>
		/// Holds the disposable objects to release together, so the instance fields can all be
		/// nulled at once while disposal runs elsewhere.
		/// </summary>
		private class ReleaseBundle
		{
			public DShowPlayer 								Player;
			public Vertex 									VertexBuffer;
			public DynamicTexture 							DynamicFrame;
			public PlanerYUVTextureSetYV					YvTextures;
			public PlanerYUVTextureSetNV					NvTextures;
			public StaticTexture							FieldTextureA;
			public StaticTexture							FieldTextureB;
			public TargetTexture							OutputTarget;
		}
		private void deinitDecoder()
		{
			// Only a fully loaded instance owns objects to release; they are detached from the
			// fields first so later calls see null, then disposed on a pool thread.
			if (this.InstanceResourceState == ResourceState.LoadedEnable)
			{
				ReleaseBundle bundle;
				bundle = new  ReleaseBundle();
				bundle.Player = m_player;
				bundle.VertexBuffer = m_renderingVertex;
				bundle.DynamicFrame = m_dynTexture;
				bundle.OutputTarget=m_dxvaTextureRGB;
				bundle.YvTextures = m_planeYV;
				bundle.NvTextures = m_planeNV;
				bundle.FieldTextureB = m_lastFieldUVTexture;
				bundle.FieldTextureA = m_lastFieldYTexture;
				
				m_player = null;
				m_renderingVertex = null;
				m_dynTexture = null;
				m_dxvaTextureRGB=null;
				m_planeNV = null;
				m_planeYV = null;
				m_lastFieldUVTexture = null;
				m_lastFieldYTexture = null;
				
				System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(deleteObj), bundle);
			}
			else
			{
				// A queued load still belongs to its worker; setting IsCancelled makes
				// createDecoder free what it built once it finishes.
				if (m_instanceHelper != null)
				{
					m_instanceHelper.IsCancelled = true;
				}
			}
			// Balances the checkInVideo made in OnCreateInstanceResource, which happens for queued
			// loads as well as loaded ones.
			if (this.InstanceResourceState == ResourceState.LoadingQueued || this.InstanceResourceState == ResourceState.LoadedEnable)
			{
				if (hasVisual)
				{
					PerformanceManager.checkOutVideo(performanceKeyObject);
				}
			}
			// Reset so that a later load starts without a pending audio reset or an earlier decode
			// error.
			m_seekedAudio = false;
			m_hadDecodeError = false;
			this.InstanceResourceState = ResourceState.Unloaded;
		}

		private static void deleteObj(object arg)
		{
			// Each object is disposed only if it is set, starting with the player; textures that
			// the chosen pixel format never created are skipped.
			ReleaseBundle						help = (ReleaseBundle)arg;

			if (help.Player != null)
			{
				help.Player.Dispose();
				help.Player = null;
			}
			if (help.VertexBuffer != null)
			{
				help.VertexBuffer.Dispose();
				help.VertexBuffer = null;
			}
			if (help.DynamicFrame != null)
			{
				help.DynamicFrame.Dispose();
				help.DynamicFrame = null;
			}
			if (help.OutputTarget != null)
			{
				help.OutputTarget.Dispose();
				help.OutputTarget = null;
			}
			if (help.YvTextures != null)
			{
				help.YvTextures.Dispose();
				help.YvTextures = null;
			}
			if (help.NvTextures != null)
			{
				help.NvTextures.Dispose();
				help.NvTextures = null;
			}
			if (help.FieldTextureA != null)
			{
				help.FieldTextureA.Dispose();
				help.FieldTextureA = null;
			}
			if (help.FieldTextureB != null)
			{
				help.FieldTextureB.Dispose();
				help.FieldTextureB = null;
			}
		}

		public DirectShowDecoder()
		{
			m_hadDecodeError = false;
			bool initialized = false;
			try
			{
				Info.Name			= "DirectShowDecoder";
				Info.Auth			= "DravoNia inc.";
				Info.DetailInfo	= "decode video by DirectShow";
				Info.CharCode		= "DravoNia.DirectShowDecoder";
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

		private void SafeDispose()
		{
			// Logs a timestamp, then runs OnClearInstanceResource; Dispose calls this on both the
			// disposing and the finalizer path.
			DateTime							dt = System.DateTime.Now;
			Debug.Print("Finalize : DShow Decoder " + dt.ToString());

			OnClearInstanceResource();
		}

		#region IForceIntegratedCodecState
		public override int integratedCodecPriority { get { return 1000; } }
		public override int defaultPriority { get { return 10; } }
		#endregion//IForceIntegratedCodecState 

		#region SourceElement override

		public sealed override List<string> CreateExtList()
		{
			// Builds a new list on each call, so callers may change it; extensions are lowercase
			// and have no leading dot.
			List<string>						ext_list = new List<string>();

			ext_list.Add("avi");
			ext_list.Add("mpg");
			ext_list.Add("mpeg");
			ext_list.Add("divx");
			ext_list.Add("wmv");
			ext_list.Add("mxf");
			ext_list.Add("flv");
			ext_list.Add("wma");
			ext_list.Add("m2ts");
			ext_list.Add("mts");
			ext_list.Add("m2t");
			ext_list.Add("ts");
			ext_list.Add("mp3");
			ext_list.Add("wav");
			ext_list.Add("mxf");
			ext_list.Add("mov");
			ext_list.Add("mp4");
			ext_list.Add("m4v");
			ext_list.Add("m4a");
			ext_list.Add("f4v");
			ext_list.Add("mkv");
			ext_list.Add("vob");
			ext_list.Add("ifo");
			ext_list.Add("mod");
			ext_list.Add("tod");
			ext_list.Add("flac");
			ext_list.Add("ogm");	// Ogg Media.
			ext_list.Add("ogv");	// Ogg Video.
			ext_list.Add("ogg");	// Ogg Audio.
			ext_list.Add("oga");	// Ogg Audio.
			ext_list.Add("vp6");	// ON2 video codec.
			ext_list.Add("rmvb");	// RealNetworks.
			ext_list.Add("amv");
			ext_list.Add("ra");		// RealNetworks.
			ext_list.Add("rm");		// RealNetworks.
			ext_list.Add("ram");	// RealNetworks.
			ext_list.Add("swf");	// Macromedia.
			ext_list.Add("smk");	// RAD Game Tools.
			ext_list.Add("bik");	// RAD Game Tools.
			ext_list.Add("asf");	// Microsoft.
			ext_list.Add("mka");	// Matroska .

			ext_list.Add("lfjts");

			return ext_list;
		}

		public sealed override PluginResource CreatePluginResource()
		{
			return new DirectShowDecoderResource();
		}

		public sealed override void SetPluginResource(PluginResource res)
		{
			m_decodeRes = (DirectShowDecoderResource)res;
		}

		#endregion//SourceElement override

		#region FileSourceElement override

		/// <summary>
		/// Opens the file through the player only to read its size, rate, length, interlace and
		/// audio; the player that draws is built by OnCreateInstanceResource.
		/// </summary>
		public sealed override void initMediaInfo(bool force_init)
		{
			// Returns early when metadata is cached, unless force_init asks for the file to be
			// reopened.
			if (!force_init && m_grabInfo != null)
			{
				return;
			}

			// Uses m_UseIntegratedCodec, the same value that OnCreateInstanceResource later hands
			// to the worker.
			using (DShowPlayer player = new DShowPlayer(fileUri, m_UseIntegratedCodec))
			{
				GrabInfo						info = player.grabInfo;

				m_grabInfo = info;
				// A file counts as visual only when both dimensions are positive; for example, an
				// audio-only file reporting 0×0 sets hasVisual false, which also skips the
				// performance check-in.
				hasVisual = info.Width > 0 && info.Height > 0;
				hasAudio = info.HasAudio;
				Width = info.Width;
				Height = info.Height;
				Duration = info.Duration;
				// A frame rate that is not positive leaves the earlier FrameRate value in place.
				if (info.FrameRate > 0)
				{
					FrameRate = info.FrameRate;
				}
				// The in and out points are reset to cover the whole file, from 0 to Duration.
				setInPoint(0);
				setOutPoint(Duration);
			}
		}

		/// <summary>
		/// The player, vertex and textures are built on a thread-pool worker; isResourceReady adopts
		/// them once the worker is done.
		/// </summary>
		public sealed override void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting)
		{
			DeferredState						state = new DeferredState();

			// The codec choice is captured now, so changing UseIntegratedCodec while the worker
			// runs does not affect this load.
			state.UseIntegratedCodecOverride = m_UseIntegratedCodec;
			state.HasPendingWork = true;
			m_instanceHelper = state;

			// Checked in when the load is queued: deinitDecoder checks out a queued load too.
			if (hasVisual)
			{
				PerformanceManager.checkInVideo(performanceKeyObject);
			}
			// Set before queuing so that deinitDecoder, if called while the worker runs, sees
			// LoadingQueued and cancels instead of releasing fields that were never adopted.
			this.InstanceResourceState = ResourceState.LoadingQueued;
			System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(createDecoder), state);
		}

		/// <summary>
		/// Runs on a pool thread and writes only the DeferredState, never the instance fields; the
		/// objects stay unseen until isResourceReady adopts them.
		/// </summary>
		private void createDecoder(object arg)
		{
			DeferredState						state = (DeferredState)arg;

			try
			{
				DShowPlayer						player = new DShowPlayer(fileUri, state.UseIntegratedCodecOverride);
				state.Player = player;
				state.MediaInfo = player.grabInfo;

				int								width = player.Width;
				int								height = player.Height;
				// Zero-sized media, such as audio-only files, gets no vertex and no textures.
				if (width > 0 && height > 0)
				{
					state.VertexBuffer = Drawing.CreateRectVertex(1, width, height, false);
					// At most one texture set is built: an RGB target for DXVA, planar YV textures
					// for YV12 or IYUV, an NV set for NV12, and otherwise a dynamic texture in the
					// player's own format.
					if (player.isDXVAMode)
					{
						state.OutputTarget = new TargetTexture(width, height, width, height, ColorFmt.A8R8G8B8);
					}
					else if (player.mediaFormat == ColorFmt.YV12 || player.mediaFormat == ColorFmt.IYUV)
					{
						state.YvTextures = new PlanerYUVTextureSetYV(width, height);
						if (isInterlacedOutput)
						{
							// Field textures hold half the lines: for 1920×1080, A (later
							// m_lastFieldYTexture) is 1920×540 L8 and B (later
							// m_lastFieldUVTexture) is 960×540 A8L8.
							state.FieldTextureA = new StaticTexture(width, height / 2, ColorFmt.L8);
							state.FieldTextureB = new StaticTexture(width / 2, height / 2, ColorFmt.A8L8);
						}
					}
					else if (player.mediaFormat == ColorFmt.NV12)
					{
						state.NvTextures = new PlanerYUVTextureSetNV(width, height);
					}
					else
					{
						state.DynamicFrame = new DynamicTexture(width, height, player.mediaFormat);
					}
				}
			}
			catch (Exception e)
			{
				// The exception is kept for isResourceReady to rethrow on the calling thread
				// instead of escaping the pool thread.
				state.Error = e;
			}

			// Cleared only after every field, including Error, has been set; a load cancelled
			// before this point is freed here by the worker itself.
			state.HasPendingWork = false;
			if (state.IsCancelled)
			{
				releaseDeferred(state);
			}
		}

		/// <summary>
		/// Hands what a load built, and nobody adopted, to deleteObj.
		/// </summary>
		private static void releaseDeferred(DeferredState state)
		{
			ReleaseBundle						bundle = new ReleaseBundle();
			bundle.Player = state.Player;
			bundle.VertexBuffer = state.VertexBuffer;
			bundle.DynamicFrame = state.DynamicFrame;
			bundle.OutputTarget = state.OutputTarget;
			bundle.YvTextures = state.YvTextures;
			bundle.NvTextures = state.NvTextures;
			bundle.FieldTextureA = state.FieldTextureA;
			bundle.FieldTextureB = state.FieldTextureB;
			deleteObj(bundle);
		}

		//
		// Resourceの作成状況を見て、作成し終わったら次の状態に遷移させる。
		//
		[return: MarshalAs(UnmanagedType.U1)]
		public sealed override bool isResourceReady(DrawSchedule schd)
		{
			// Adoption happens only here, on the first readiness check after the worker finishes.
			if (this.InstanceResourceState == ResourceState.LoadingQueued)
			{
				DeferredState					state = m_instanceHelper;
				if (state.HasPendingWork)
				{
					// While the worker is busy, a schedule that is neither at play time nor a
					// start trigger defers to the base answer; otherwise the load must finish
					// first, so false is returned.
					if (!this.isPlayTime(schd) && !schd.isStartTrigger)
					{
						return base.isResourceReady(schd);
					}
					return false;
				}

				// A failed load frees whatever the worker did build, unloads the instance and
				// rethrows the worker's exception to the caller.
				if (state.Error != null)
				{
					releaseDeferred(state);
					OnClearInstanceResource();
					throw state.Error;
				}

				m_player = state.Player;
				m_renderingVertex = state.VertexBuffer;
				m_dynTexture = state.DynamicFrame;
				m_dxvaTextureRGB = state.OutputTarget;
				m_planeYV = state.YvTextures;
				m_planeNV = state.NvTextures;
				m_lastFieldYTexture = state.FieldTextureA;
				m_lastFieldUVTexture = state.FieldTextureB;
				m_grabInfo = state.MediaInfo;
				// Dropping the helper marks the load as adopted; from here on, deinitDecoder
				// releases the objects through the instance fields.
				m_instanceHelper = null;
				this.InstanceResourceState = ResourceState.LoadedEnable;
			}

			return base.isResourceReady(schd);
		}

		public sealed override void onPreDraw(DrawSchedule next_schedule)
		{
			// Callable only after isResourceReady has adopted a load, since m_player is used
			// directly.
			Debug.Assert(this.InstanceResourceState == ResourceState.LoadedEnable);

			bool										play_state;
			// Only the Playing state counts as playing; every other state is passed to the player
			// as not playing.
			play_state = (next_schedule.state == PlayState.Playing);
			m_player.schedule(
				next_schedule.isSeeked,
				play_state,
				next_schedule.timeRemapState,
				next_schedule.renderTime);
		}

		public sealed override void OnDraw(TargetTexture output, DrawSchedule info)
		{
			Debug.Assert(this.InstanceResourceState == ResourceState.LoadedEnable);
			// DXVA
			if (m_player.isDXVAMode)
			{
				// The player copies the frame for the render time, converted to a reference time,
				// into the RGB target; on failure the instance unloads, records the decode error
				// and draws nothing this frame.
				if (!m_player.bltDXVAOutput(m_dxvaTextureRGB, NanoClock.toREFERENCE_TIME(info.renderTime)))
				{
					Debug.Print("DXVA Error @ DirectShowDecoder::OnDraw");
					OnClearInstanceResource();
					m_hadDecodeError = true;
					return;
				}
				else
				{
					DrawArg							darg = new DrawArg();

					darg.Vertex = m_renderingVertex;
					darg.RenderingTarget = output;
					
					darg.Texture0 = m_dxvaTextureRGB;
					Drawing.Draw(darg);
		
					return;
				}
			}
			if (m_player.mediaFormat == ColorFmt.NV12)
			{
				DrawArg							darg = new DrawArg();

				// Picks the colour matrix by source height: 480 or 576 lines get the BT.601
				// constants, while 720 or 1080 lines get BT.709.
				if (Height < 720)
				{
					darg.PixelShaderConstant = Engine.resource.psNV12toRGBConstantsBT601;
				}
				else
				{
					darg.PixelShaderConstant = Engine.resource.psNV12toRGBConstantsBT709;
				}

				darg.Vertex = m_renderingVertex;
				darg.RenderingTarget = output;

				// Same-size output uses point filtering for an exact pixel copy; any scaling uses
				// bilinear, and the other branches choose the same way.
				if (m_player.Width == output.Width && m_player.Height == output.Height)
				{
					darg.TextureFilter = TextureFiltering.Point;
				}
				else
				{
					darg.TextureFilter = TextureFiltering.Bilinear;
				}
				
				PlanerYUVTextureSetNV						planenv;
				planenv = m_planeNV;
				darg.Texture0 = planenv.texY;
				darg.Texture1 = planenv.texUV;
				darg.PixelShader = Engine.resource.psNV12toRGB;

				Drawing.Draw(darg);

				return;
			}
			if (m_player.mediaFormat != ColorFmt.YV12 && m_player.mediaFormat != ColorFmt.IYUV)
			{
				// YUY2 goes through the mask shader only when the device cannot sample YUY2
				// textures; otherwise YUY2 and every other packed format are drawn directly.
				if (m_player.mediaFormat == ColorFmt.YUY2 && !DrawingCaps.canUseYUY2Texture())
				{
					//! @note   YUY2(y0 cb0 y1 cr0)は RGBAにすると (r, g, b, a)=(y0 cr0 y1 cb0)となる
					//          さらにY値が重要なので、pixel shaderでマスクを掛けて (r, g, b, a) = (y0, cb0, y1, cr0)とする

					DrawArg							darg = new DrawArg();

					if (Height < 720)
					{
						darg.PixelShaderConstant = Engine.resource.psYUY2toRGBConstantsBT601;
					}
					else
					{
						darg.PixelShaderConstant = Engine.resource.psYUY2toRGBConstantsBT709;
					}

					darg.Vertex = m_renderingVertex;
					darg.RenderingTarget = output;

					if (m_player.Width == output.Width && m_player.Height == output.Height)
					{
						darg.TextureFilter = TextureFiltering.Point;
					}
					else
					{
						darg.TextureFilter = TextureFiltering.Bilinear;
					}
					
					darg.Texture0 = m_dynTexture;
					darg.Texture1 = Engine.resource.psYUY2toRGBMask;

					darg.PixelShader = Engine.resource.psYUY2toRGB;

					Drawing.Draw(darg);
				}
				else
				{
					DrawArg							darg = new DrawArg();

					darg.Vertex = m_renderingVertex;
					darg.RenderingTarget = output;
					
					darg.Texture0 = m_dynTexture;

					if (m_player.Width == output.Width && m_player.Height == output.Height)
					{
						darg.TextureFilter = TextureFiltering.Point;
					}
					else
					{
						darg.TextureFilter = TextureFiltering.Bilinear;
					}
					
					// The direct path converts the texture from straight to premultiplied alpha
					// through the shared alpha effect, whose technique is set before drawing.
					DrawingEffect						alpha = Engine.resource.alphaModeEffect;
					darg.Effect			= alpha;
					alpha.setTechnique("StraightToPremul");

					Drawing.Draw(darg);
				}
			}
			else
			{
				DrawArg							darg = new DrawArg();

				if (Height < 720)
				{
					// The constants are copied into a new list because the interlaced path appends
					// one more vector, which would otherwise grow the shared engine list on every
					// frame.
					darg.PixelShaderConstant = new List<Vector4>(Engine.resource.psYV12toRGBConstantsBT601);
				}
				else
				{
					darg.PixelShaderConstant = new List<Vector4>(Engine.resource.psYV12toRGBConstantsBT709);
				}

				darg.Vertex = m_renderingVertex;
				darg.RenderingTarget = output;

				PlanerYUVTextureSetYV						planeyv;

				if (m_player.Width == output.Width && m_player.Height == output.Height)
				{
					darg.TextureFilter = TextureFiltering.Point;
				}
				else
				{
					darg.TextureFilter = TextureFiltering.Bilinear;
				}

				// Interlaced output samples the stored field textures together with the current Y,
				// U and V planes, five textures in all.
				if (isInterlacedOutput)
				{
					darg.Texture0 = m_lastFieldYTexture;
					darg.Texture1 = m_lastFieldUVTexture;

					planeyv = m_planeYV;

					darg.Texture2=planeyv.texY;
					darg.Texture3=planeyv.texU;
					darg.Texture4=planeyv.texV;

					darg.PixelShader = Engine.resource.psYV12toRGBInterlace;
					float								line_size;
					line_size = 0;
					// line_size is one source line in texture coordinates, for example 1/1080 ≈
					// 0.000926 for 1080 lines; a zero height keeps it at 0 instead of dividing by
					// zero.
					if (m_player.Height != 0)
					{
						line_size = 1.0f / m_player.Height;
					}
					darg.PixelShaderConstant.Add(new Vector4(0, line_size, 0, 0));
				}
				else
				{
					planeyv = m_planeYV;
					darg.Texture0 = planeyv.texY;
					darg.Texture1 = planeyv.texU;
					darg.Texture2 = planeyv.texV;
					darg.PixelShader = Engine.resource.psYV12toRGB;
				}
				Drawing.Draw(darg);
			}
		}

        public sealed override void OnClearInstanceResource()
        {
            // Also drops a queued load's helper after deinitDecoder has flagged it cancelled, so a
            // later isResourceReady cannot adopt it.
            deinitDecoder();
            m_instanceHelper = null;
        }

		[return: MarshalAs(UnmanagedType.U1)]
		public sealed override bool isReadyToDraw(DrawSchedule schd)
		{
			// Beyond the base checks, the player must be busy with neither video nor audio.
			if (!base.isReadyToDraw(schd))
			{
				return false;
			}

			return m_player.isVideoBusy == false && m_player.isAudioBusy == false;
		}

		#endregion//FileSourceElement override

		#region MovieSourceElement override

		public sealed override AudioPacket onRenderAudio(DrawSchedule info)
		{
			// Returns null before a load has been adopted, so no packet is produced while loading.
			if (this.InstanceResourceState != ResourceState.LoadedEnable)
			{
				Debug.Print("### ERROR ! in RenderAudio");
				return null;
			}

			if (m_player.hasAudio())
			{
				AudioPacket							packet = m_player.getAudioPacket();
				//! @note	リセットしたか？
				m_seekedAudio		|= info.isSeeked;
				if (packet != null)
				{
					// For example, a seek on a call with no packet, followed by a packet on the
					// next call, gives that packet needReset and then clears the flag.
					if (m_seekedAudio)
					{
						packet.needReset = true;
						m_seekedAudio = false;
					}
					return packet;
				}
			}

			return null;
		}

		public override bool isMovieSource
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get {return true;}
		}
		public override bool hasAnotherViewMode
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get {return false;}
		}

		/// <summary>
		/// getMediaInfo may return null until initMediaInfo or a load fills the cache;
		/// resetMediaInfo empties it so the next initMediaInfo reopens the file.
		/// </summary>
		public sealed override System.ValueType getMediaInfo() { return m_grabInfo; }
		public sealed override void resetMediaInfo() { m_grabInfo = null; }

		/// <summary>
		/// Passed as is to DShowPlayer by initMediaInfo and by each load; a change affects only
		/// later calls.
		/// </summary>
		private Nullable<bool> m_UseIntegratedCodec;
		public Nullable<bool> UseIntegratedCodec
		{
			get { return m_UseIntegratedCodec; }
			set { m_UseIntegratedCodec = value; }
		}

		#endregion//MovieSourceElement override

		protected sealed override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Both paths run SafeDispose before the base class, so even the finalizer path unloads
			// the decoder.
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
					SafeDispose();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}
	}
}
