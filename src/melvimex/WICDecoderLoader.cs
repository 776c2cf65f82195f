using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace melvimex
{
	//! @brief 描画元 WIC: 画像の読み込み
	unsafe public sealed partial class WICDecoder
	{
		/// <summary>
		/// Reads the image's size for the media info. Past 2048 pixels on a side it throws
		/// TooBigSizeException, so that initMediaInfo turns to the cached copy; with an original
		/// size given, the probe reads that copy and the media info keeps the original size.
		/// </summary>
		void  makeCachedFile( bool force_init, int originalWidth, int originalHeight )
		{
			if ( !force_init && cachedMediaInfo != null ) {
				return;
			}

			string uri = ( originalWidth != 0 ) ? this.proxyFileUri : this.fileUri;
			int  width = 0;
			int  height = 0;
			bool  uses_another_format = false;

			bool  readable;
			try {
				readable = render_squeeze_image( uri, &width, &height, &uses_another_format );
			}
			catch ( TooBigSizeException ) {
				throw;
			}
			catch ( Exception e ) {
				// As in render_squeeze_image_nonsafe, a probe that fails, WIC itself not at hand
				// included, means the file cannot be read.
				Debug.Print( e.Message );
				readable = false;
			}

			if ( !readable || width == 0 || height == 0 ) {
				throw new NotSupportedFileException( MessageTable.get( "textNotSupportedFile" ) + ": " + uri );
			}

			if ( width > 2048 || height > 2048 ) {
				throw new TooBigSizeException( "above 2048 image", width, height );
			}

			if ( originalWidth != 0 ) {
				width = originalWidth;
				height = originalHeight;
			}

			this.Width = width;
			this.Height = height;
			if ( this.Duration == 0 ) {
				this.Duration = SourceElement.UnBoundedDefaultDuration;
				this.setInPoint( 0 );
				this.setOutPoint( this.Duration );
			}
			cachedMediaInfo = new System.Drawing.Size( width, height );
		}


		/// <summary>
		/// Loads job.sourcePath into job.textures and job.vertex. The renderer reads the file
		/// itself, unless the probe needed WIC (downscaleNeeded), which decodes every frame. A
		/// frame over 2048 pixels on a side throws TooBigSizeException, so that jobThreadStartFunc
		/// falls back to the cached copy.
		/// </summary>
		private static void  jobThreadFunc( CreateResourceRequest job )
		{
			job.succeeded = false;
			// A retry starts over, so textures of an earlier try are dropped.
			foreach ( var tex in job.textures ) {
				tex.Dispose();
			}
			job.textures.Clear();

			if ( job.downscaleNeeded == true ) {
				decodeFrames( job );
			}
			else {
				using ( TextureHolder holder = new TextureHolder() ) {
					holder.SetTexture( new TextureFromFile( job.sourcePath, false ) );

					Texture tex = holder.GetTexture();
					if ( tex.Width > 2048 || tex.Height > 2048 ) {
						throw new TooBigSizeException( "above 2048 image", tex.Width, tex.Height );
					}
					job.textures.Add( holder.TakeTexture() );
				}
			}

			if ( job.textures.Count == 0 ) {
				throw new NotSupportedFileException( MessageTable.get( "textNotSupportedFile" ) + ": " + job.sourcePath );
			}

			job.vertex = Drawing.CreateRectVertex( 1, job.textures[0].Width, job.textures[0].Height, false );
			job.succeeded = true;
		}


		/// <summary>
		/// Decodes every frame through WIC into a texture of its own, as 32-bit BGRA.
		/// </summary>
		private static void  decodeFrames( CreateResourceRequest job )
		{
			using ( StreamHolder stream = new StreamHolder( new FileStream( job.sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read ) ) ) {
				BitmapDecoder decoder = BitmapDecoder.Create( stream.GetStream(), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad );

				foreach ( BitmapFrame frame in decoder.Frames ) {
					if ( job.isCancelled ) {
						throw new CreateResourceAbortException( "canceled createResource" );
					}
					if ( frame.PixelWidth > 2048 || frame.PixelHeight > 2048 ) {
						throw new TooBigSizeException( "above 2048 image", frame.PixelWidth, frame.PixelHeight );
					}

					FormatConvertedBitmap bgra = new FormatConvertedBitmap( frame, PixelFormats.Bgra32, null, 0.0 );
					int pitch = bgra.PixelWidth * 4;
					byte[] pixels = new byte[pitch * bgra.PixelHeight];
					bgra.CopyPixels( pixels, pitch, 0 );

					using ( TextureHolder holder = new TextureHolder() ) {
						DynamicTexture tex = new DynamicTexture( bgra.PixelWidth, bgra.PixelHeight, ColorFmt.A8R8G8B8 );
						holder.SetTexture( tex );
						fixed ( byte* p = pixels ) {
							tex.Transfer( (IntPtr)p, pitch, bgra.PixelHeight );
						}
						job.textures.Add( holder.TakeTexture() );
					}
				}
			}
		}
	}
}
