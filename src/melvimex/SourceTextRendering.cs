using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;


namespace melvimex
{
	//! @brief 描画元 テキスト: ジオメトリの作成と描画
	unsafe public sealed partial class SourceText
	{
		//
		// テキストをジオメトリにして、最初の絵を作る
		//
		public sealed override void  OnCreateInstanceResource( DrawSchedule schd, AudioSetting setting )
		{
			graphicCreateResourceLock = new object();
			textProperty = base.getProperty();
			isDrawable = false;
			isDrawSkipped = false;
			isGlobalAbort = false;

			geometryGenerator = new TextCreateState();
			geometryGenerator.isPending = true;
			pixelBuffer = (PixelBuffer*)Module1.mv( sizeof( PixelBuffer ) );
			this.InstanceResourceState = ResourceState.CREATING;

			try {
				geomInfoList = FlowDocumentHelper.DrawFormattedTextGeometry( textProperty, this.Width > 0 ? this.Width : double.PositiveInfinity );

				wholeRenderingRect = Rect.Empty;
				foreach ( var info in geomInfoList ) {
					wholeRenderingRect.Union( info.Geometry.Bounds );
				}
				if ( wholeRenderingRect.IsEmpty ) {
					wholeRenderingRect = new Rect( 0, 0, 0, 0 );
				}

				originalWidth = (int)Math.Ceiling( wholeRenderingRect.Width );
				originalHeight = (int)Math.Ceiling( wholeRenderingRect.Height );
				textureWidth = Math.Max( 1, Math.Min( originalWidth, 4096 ) );
				textureHeight = Math.Max( 1, Math.Min( originalHeight, 4096 ) );
				geometryGenerator.width = originalWidth;
				geometryGenerator.height = originalHeight;

				// The first render happens even though no rect has been shown yet.
				isOneTimeUnusedRect = true;
				isRenderingRequired( schd );
				_renderingThreadFunc( true );
			}
			catch ( Exception ex ) {
				geometryGenerator.error = ex;
				geometryGenerator.isPending = false;
				return;
			}

			// Moving text renders on its own thread as time goes on.
			if ( textProperty.textType != BaseTextProperty.TextType.Normal ) {
				CreateRenderingThread();
			}
		}


		/// <summary>
		/// Works out which part of the text shows at the schedule's time and keeps it in
		/// invisibleRenderingRect until it is rendered. Scroll text moves up one frame height
		/// every sourceTextSupplyInternal seconds; typing text reveals one line in that time.
		/// remainderTime is the seconds left until all of it has been shown.
		/// </summary>
		private bool  isRenderingRequired( DrawSchedule schd )
		{
			if ( schd == null || geomInfoList == null ) {
				return false;
			}

			double seconds = Math.Max( 0.0, schd.renderTime / 1e9 );
			Rect next = wholeRenderingRect;

			if ( textProperty.textType == BaseTextProperty.TextType.Scroll ) {
				double frameHeight = this.Height > 0 ? this.Height : wholeRenderingRect.Height;
				double travel = wholeRenderingRect.Height + frameHeight;
				double moved = Math.Min( travel, frameHeight * seconds / sourceTextSupplyInternal );
				next = new Rect( wholeRenderingRect.X, wholeRenderingRect.Y + moved, wholeRenderingRect.Width, frameHeight );
				remainderTime = frameHeight > 0 ? ( travel - moved ) / frameHeight * sourceTextSupplyInternal : 0.0;
			}
			else if ( textProperty.textType == BaseTextProperty.TextType.Typing ) {
				int lines = Math.Min( geomInfoList.Count, (int)( seconds / sourceTextSupplyInternal ) + 1 );
				next = Rect.Empty;
				for ( int i = 0; i < lines; ++i ) {
					next.Union( geomInfoList[i].Geometry.Bounds );
				}
				remainderTime = ( geomInfoList.Count - lines ) * sourceTextSupplyInternal;
			}
			else {
				remainderTime = 0.0;
			}

			invisibleRenderingRect = next;
			return isOneTimeUnusedRect || next != visibleRenderingRect;
		}


		/// <summary>
		/// Renders the text into the bitmap, copies it through pixelBuffer into the texture and
		/// shows invisibleRenderingRect. Scroll text is rendered whole once and moved by OnDraw;
		/// typing text is clipped to what has been revealed.
		/// </summary>
		private void  _renderingThreadFunc( bool isInline )
		{
			Rect next = invisibleRenderingRect;
			bool isScroll = ( textProperty.textType == BaseTextProperty.TextType.Scroll );

			if ( !isScroll || isOneTimeUnusedRect ) {
				DrawingVisual dv = new DrawingVisual();
				using ( DrawingContext dc = dv.RenderOpen() ) {
					dc.PushTransform( new TranslateTransform( -wholeRenderingRect.X, -wholeRenderingRect.Y ) );
					if ( !isScroll ) {
						dc.PushClip( new RectangleGeometry( next.IsEmpty ? new Rect( 0, 0, 0, 0 ) : next ) );
					}
					foreach ( var info in geomInfoList ) {
						if ( isKill || isGlobalAbort ) {
							return;
						}
						GeometryStyle style = new GeometryStyle( info.Fill, info.Stroke, info.Geometry );
						dc.DrawGeometry( style.brush, style.pen, style.geometry );
					}
				}

				RenderTargetBitmap rendered = new RenderTargetBitmap( textureWidth, textureHeight, 96.0, 96.0, PixelFormats.Pbgra32 );
				rendered.Render( dv );
				rendered.Freeze();

				int pitch = textureWidth * 4;
				int length = pitch * textureHeight;
				Module1.fh( pixelBuffer, (uint)length, (sbyte)0 );
				IntPtr pixels = Module1.fh( pixelBuffer, 0u );
				rendered.CopyPixels( Int32Rect.Empty, pixels, length, pitch );

				LockGraphicResource();
				try {
					bitmap = rendered;
					TextCreateState state = geometryGenerator;
					DynamicTexture target = texture ?? ( state != null ? state.texture : null );
					if ( target != null ) {
						target.Transfer( pixels, pitch, textureHeight );
					}
					else if ( state != null ) {
						// The first texture goes to isResourceReady through the generator.
						state.texture = new DynamicTexture( textureWidth, textureHeight, ColorFmt.ARGB32 );
						state.texture.Transfer( pixels, pitch, textureHeight );
						state.vertex = Drawing.CreateRectVertex( 1, textureWidth, textureHeight, false );
						state.isCreated = true;
						state.isPending = false;
					}
				}
				finally {
					UnlockGraphicResource();
				}
			}

			LockGraphicResource();
			try {
				visibleRenderingRect = next;
				isOneTimeUnusedRect = false;
				isDrawSkipped = !next.IntersectsWith( wholeRenderingRect );
				isDrawable = true;
			}
			finally {
				UnlockGraphicResource();
			}
		}


		/// <summary>
		/// The rendering thread: renders for the latest schedule that onPreDraw handed over, until
		/// it is killed. An error stops it and is handed to the host's dispatcher, where
		/// renderingThreadError throws it.
		/// </summary>
		private static void  renderingThreadEntry( object obj )
		{
			SourceText source = (SourceText)obj;
			Dispatcher dispatcher = ( Application.Current != null ) ? Application.Current.Dispatcher : null;

			while ( !source.isKill && !source.isGlobalAbort ) {
				try {
					DrawSchedule schd;
					source.LockGraphicResource();
					try {
						schd = source.lastLockReq;
					}
					finally {
						source.UnlockGraphicResource();
					}

					if ( source.isRenderingRequired( schd ) ) {
						renderingThreadFunc( source );
					}
				}
				catch ( Exception ex ) {
					source.isGlobalAbort = true;
					if ( dispatcher != null ) {
						dispatcher.BeginInvoke( new DispatcherOperationCallback( renderingThreadError ), ex );
					}
					break;
				}

				Thread.Sleep( (int)( 1000.0 / source.FrameRate ) );
			}
		}
	}
}
