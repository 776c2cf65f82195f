/*
 * Manages a text source whose rendering result, a vertex plus a dynamic texture, is built either
 * on a background thread or inline from onPreDraw, and then drawn. The resource state moves from
 * NONE to CREATING to CREATED. In CREATING, isResourceReady polls a TextCreateState: it takes that
 * state's vertex and texture once they are created, or rethrows its error. While a rendering
 * thread exists, graphicCreateResourceLock guards the vertex, the texture and lastLockReq, and
 * OnDraw, deepCopy and onPreDraw take that lock. Releasing joins the thread before it disposes the
 * vertex, the texture and the native pixel buffer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace melvimex
{
	//! @brief 描画元 テキスト
	unsafe public sealed partial class SourceText : TextSourceElement
	{
		private class GeometryStyle
		{
			public GeometryStyle( Brush brush, Pen pen, Geometry geometry ) {
				this.brush = brush;
				this.pen = pen;
				this.geometry = geometry;
			}
			public Brush     brush;
			public Pen       pen;
			public Geometry  geometry;
		}

		/// <summary>
		/// Result slot handed from the creation job to isResourceReady. While isPending is set, the
		/// source stays in CREATING. isCreated means vertex and texture may be taken over;
		/// otherwise error (or a generic failure) is thrown. isAbandoned is set by
		/// release_render_result when the source is not in CREATED.
		/// </summary>
		private class TextCreateState
		{
			public int  width   = 0;     // 元のテキストサイズ
			public int  height  = 0;     // 元のテキストサイズ

			public Vertex          vertex    = null;  // 描画に使う頂点
			public DynamicTexture  texture   = null;  // 描画に使うテクスチャ

			public Exception  error = null;  // ジョブが例外で終了した場合Exceptionが返る

			public bool   isCreated = false;   // 描画可能になっているか
			public bool   isPending = false;
			public bool   isAbandoned = false; // Dispose中

			public TextCreateState()
			{
			}
		}


		/// <summary>
		/// Monitor.Enter throws ArgumentNullException on null, so both lock helpers need this set;
		/// OnClearInstanceResource and deepCopy reset it to null.
		/// </summary>
		private object  graphicCreateResourceLock;  // グラフィック作成時のロック

		private TextCreateState  geometryGenerator = null;  // ジオメトリ作成用の構造体

		private Vertex          vertex = null;
		private DynamicTexture  texture = null;
		/// <summary>
		/// Native memory freed only by release_render_result, through DestructPixelBuffer followed
		/// by NativeHeap.Delete.
		/// </summary>
		private PixelBuffer*    pixelBuffer = null;

		private bool  isDrawable = false;
		/// <summary>
		/// When set, OnDraw returns without drawing anything.
		/// </summary>
		private bool  isDrawSkipped = false;

		private BaseTextProperty  textProperty = null;

		private List<FlowDocumentHelper.DrawFormattedTextGeometryInfo>  geomInfoList = null;      // ジオメトリリスト
		private Rect  wholeRenderingRect;     // 領域

		/// <summary>
		/// Its Y minus wholeRenderingRect.Y gives the scroll offset that OnDraw applies for
		/// scrolling text.
		/// </summary>
		private Rect  visibleRenderingRect;   // ジオメトリ上に可視可能な範囲
		private Rect  invisibleRenderingRect; // ジオメトリ上に不可視範囲
		private bool  isOneTimeUnusedRect;

		private int  originalWidth  = 0;     // 元のテキストサイズ
		private int  originalHeight = 0;     // 元のテキストサイズ

		private int  textureWidth  = 0;      // 作ろうとしている橋渡しTextureサイズ
		private int  textureHeight = 0;      // 作ろうとしている橋渡しTextureサイズ

		private bool  isGlobalAbort = false; // spf終了時のアボート
		private BitmapSource  bitmap = null;

		private double  remainderTime;        // まだジオメトリを作っていない残り時間
		/// <summary>
		/// Set by FinishRenderingThread just before Join and cleared by CreateRenderingThread
		/// before a new thread starts.
		/// </summary>
		private bool  isKill = false;
		private Thread  thread = null;        // 描画生成スレッド

		/// <summary>
		/// Latest schedule recorded under the lock by onPreDraw and isResourceReady; FrameRate
		/// reads it, and it is cleared when the thread is joined.
		/// </summary>
		private DrawSchedule  lastLockReq = null;


		private void LockGraphicResource()
		{
			Monitor.Enter( graphicCreateResourceLock );
		}

		private void UnlockGraphicResource()
		{
			Monitor.Exit( graphicCreateResourceLock );
		}


		/// <summary>
		/// Any state other than NONE joins the thread first; the second join in CREATED finds
		/// thread null and does nothing. Only in CREATED does the instance own vertex and texture
		/// and dispose them. In other states only the pending TextCreateState is flagged abandoned.
		/// The pixel buffer is freed in every state, and the state always ends as NONE.
		/// </summary>
		private void release_render_result()
		{
			if ( this.InstanceResourceState != ResourceState.NONE ) {
				FinishRenderingThread();
			}

			if ( this.InstanceResourceState == ResourceState.CREATED ) {
				FinishRenderingThread();

				if ( vertex != null ) {
					vertex.Dispose();
					vertex = null;
				}

				if ( texture != null ) {
					texture.Dispose();
					texture = null;
				}
			}
			else {
				if ( geometryGenerator != null ) {
					geometryGenerator.isAbandoned = true;
				}
			}

			// Contents are destructed before the memory is deleted; nulling the pointer keeps a
			// repeated release from freeing it twice.
			if ( pixelBuffer != null ) {
				NativeHeap.DestructPixelBuffer( pixelBuffer );
				NativeHeap.Delete( (void*)pixelBuffer );
				pixelBuffer = null;
			}

			this.InstanceResourceState = ResourceState.NONE;
		}


		//
		// グラフィック描画
		//
		private void CreateRenderingThread()
		{
			// Only one rendering thread may exist; isKill is cleared so that a flag left by an
			// earlier FinishRenderingThread is not carried over. As a background thread it does
			// not keep the process alive.
			Debug.Assert( thread == null );
			isKill = false;
			thread = new Thread( new ParameterizedThreadStart( renderingThreadEntry ) );
			thread.IsBackground = true;
			thread.Priority = ThreadPriority.BelowNormal;
			thread.Start( this );
		}
		private void FinishRenderingThread()
		{
			// Join blocks until the thread exits after seeing isKill; with no thread this is a
			// no-op.
			if ( thread != null )
			{
				// 生成中を強制的に終わらせる
				isKill = true;

				thread.Join();
				thread = null;
				lastLockReq = null;
			}
		}

		/// <summary>
		/// Pivot is the centre (w/2, h/2), with scale 1 and no rotation, translated by (x, y); e.g.
		/// a 1920x1080 output with a scrollY of 300 gets y = 300 - 1080 = -780.
		/// </summary>
		private Matrix44  GetVertexMatrix( float w, float h, float x, float y )
		{
			Vector2 center = new Vector2( w/2, h/2 );
			Vector2 scale = new Vector2( 1.0f, 1.0f );
			Vector2 offset = new Vector2( x, y );

			Matrix44  mtx = new Matrix44();
			mtx.SetTransform2D( center, scale, 0.0f, offset );
			return mtx;
		}



		/// <summary>
		/// A non-Exception argument yields null; an Exception is wrapped in NormalError and thrown.
		/// </summary>
		private static object renderingThreadError( object obj )
		{
			Exception ex = obj as Exception;
			if ( ex == null ) {
				return null;
			}

			throw new NormalError( "Error in SourceText::renderingThreadFunc", ex );
		}

		/// <summary>
		/// Static adapter taking the instance as object; it passes false, whereas onPreDraw's
		/// inline call passes true.
		/// </summary>
		private static object renderingThreadFunc( object obj )
		{
			SourceText source = ( obj as SourceText );
			source._renderingThreadFunc( false );

			return null;
		}


		public SourceText()
		{
			// If any Info assignment throws, the base is disposed before the exception leaves the
			// constructor.
			bool isSucceeded = false;
			try {
				this.Info.Name = "SourceText";
				this.Info.Auth = "DravoNia inc.";
				this.Info.DetailInfo = "picture source created by SourceText";
				this.Info.CharCode = "DravoNia.SourceText";
				this.Info.MajorVersion = 1;
				this.Info.MinorVersion = 1;
				this.Info.BuildVersion = 0;

				isSucceeded = true;
			}
			finally {
				if ( !isSucceeded ) {
					base.Dispose( true );
				}
			}
		}


		void  clear_members()
		{
			this.OnClearInstanceResource();
		}


		/// <summary>
		/// While a thread runs, the base copy is taken under the lock so it is not interleaved with
		/// locked updates; the early return still unlocks through finally. The copy then drops
		/// every per-instance resource, so it shares no vertex, texture, native buffer, thread or
		/// lock with the original.
		/// </summary>
		public sealed override object  deepCopy()
		{
			SourceText copied = null;

			if ( thread != null ) {
				LockGraphicResource();
				try {
					copied = base.deepCopy() as SourceText;
					if ( copied == null ) {
						return null;
					}
				}
				finally {
					UnlockGraphicResource();
				}
			}
			else {
				copied = base.deepCopy() as SourceText;
				if ( copied == null ) {
					return null;
				}
			}

			copied.graphicCreateResourceLock = null;
			copied.geometryGenerator = null;
			copied.vertex = null;
			copied.texture = null;
			copied.textProperty = null;
			copied.geomInfoList = null;
			copied.bitmap = null;
			copied.thread = null;
			copied.lastLockReq = null;
			copied.pixelBuffer = null;
			return copied;
		}


		public sealed override void  initMediaInfo()
		{
			// Only a zero duration is replaced: it becomes the unbounded default, with in point 0
			// and out point equal to that duration.
			if ( this.Duration == 0 ) {
				this.Duration = SourceElement.UnBoundedDefaultDuration;
				this.setInPoint( 0 );
				this.setOutPoint( this.Duration );
			}
		}


		public sealed override PluginResource  CreatePluginResource()
		{
			return null;
		}


		public sealed override void  SetPluginResource( PluginResource res )
		{
		}


		public sealed override void  OnDraw( TargetTexture output, DrawSchedule info )
		{
			Debug.Assert( this.InstanceResourceState == ResourceState.CREATED );

			if ( isDrawSkipped ) {
				return;
			}

			// Vertex and texture are read under the lock. The scroll matrix is applied only for
			// Scroll text with a live thread; otherwise the DrawArg keeps its default matrix.
			LockGraphicResource();
			try {
				DrawArg p = new DrawArg();

				p.Vertex = this.vertex;
				p.RenderingTarget = output;
				p.Texture0 = this.texture;

				if ( textProperty.textType == BaseTextProperty.TextType.Scroll && thread != null ) {
					double scrollY = visibleRenderingRect.Y - wholeRenderingRect.Y;
					p.LocalWorldMatrix = GetVertexMatrix( (float)output.Width, (float)output.Height, 0.0f, (float)( scrollY - output.Height ) );
				}

				Drawing.Draw( p );
			}
			finally {
				UnlockGraphicResource();
			}
		}


		public sealed override void  OnClearInstanceResource()
		{
			// Release runs first so the thread is joined before textProperty and the geometry list
			// it may use are dropped.
			this.release_render_result();
			this.geometryGenerator = null;
			this.textProperty = null;

			if ( geomInfoList != null ) {
				geomInfoList.Clear();
			}

			geomInfoList = null;
			bitmap = null;
			graphicCreateResourceLock = null;
		}


		public sealed override bool  isReadyToDraw( DrawSchedule schd )
		{
			Debug.Assert( this.InstanceResourceState == ResourceState.CREATED );

			return isDrawable;
		}


		//
		// Resourceの作成状況を見て、作成し終わったら次の状態に遷移させる。
		//
		public sealed override bool  isResourceReady( DrawSchedule schd )
		{
			// While the job is pending, a schedule outside play time and without a start trigger
			// defers to the base; otherwise false makes the caller wait.
			if ( this.InstanceResourceState == ResourceState.CREATING )
			{
				Debug.Assert( this.geometryGenerator != null );

				TextCreateState  state = this.geometryGenerator;
				if ( state.isPending ) {
					if ( !this.isPlayTime( schd ) && !schd.isStartTrigger ) {
						return base.isResourceReady( schd );
					}
					return false;
				}

				if ( state.isCreated ) {
					// Ownership of vertex and texture moves from the job state to this instance,
					// and the finished state is dropped.
					this.vertex = state.vertex;
					this.texture = state.texture;
					this.InstanceResourceState = ResourceState.CREATED;
					this.lastLockReq = schd;
					this.geometryGenerator = null;
				}
				else {
					// Called while still CREATING, so only the generator is flagged abandoned; the
					// field stays set so its error can be read next.
					this.release_render_result();

					TextCreateState  failed = this.geometryGenerator;
					if ( failed.error != null ) {
						throw failed.error;
					}
					throw new CouldNotPlayException( "source text create resource failed." );
				}
			}

			return base.isResourceReady( schd );
		}


		public sealed override void  onPreDraw( DrawSchedule next_schedule )
		{
			// With no thread, rendering runs synchronously when this schedule requires it; with a
			// thread, only the schedule is recorded under the lock.
			if ( thread == null ) {
				if ( this.isRenderingRequired( next_schedule ) ) {
					this._renderingThreadFunc( true );
				}
			}
			else {
				LockGraphicResource();
				try {
					lastLockReq = next_schedule;
				}
				finally {
					UnlockGraphicResource();
				}
			}
		}


		public sealed override void  saveOptionalData( Dictionary<string, string> table )
		{
		}


		public sealed override void  setOptionalData( Dictionary<string, string> table )
		{
		}


		//
		// プロパティ
		//
		public override double  FrameRate
		{
			get {
				// Typing text drops to 10 fps when the last recorded schedule is not strict; every
				// other case gives 30 fps.
				if ( base.getProperty().textType == BaseTextProperty.TextType.Typing ) {
					DrawSchedule schd = lastLockReq;
					if ( schd != null && !schd.isStrictMode ) {
						return 10.0;
					}
				}
				return 30.0;
			}
		}


		protected sealed override void  Dispose( bool disposing )
		{
			// disposing=true goes straight to the base; the finalizer path clears instance
			// resources first, with the base call guaranteed by finally.
			if ( disposing ) {
				base.Dispose( true );
				return;
			}

			try {
				this.clear_members();
			}
			finally {
				base.Dispose( false );
			}
		}


		private static double  sourceTextSupplyInternal   = 2.0f;  // x秒ごとに描画元は作られるものとする。
	}
}
