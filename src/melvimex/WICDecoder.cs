/*
 * Loads still images, possibly multi-frame, as textures on a thread-pool job and cycles through
 * the frames when drawing. OnCreateInstanceResource fills a CreateResourceRequest, queues
 * jobThreadStartFunc and enters CREATING. isResourceReady polls isRunning; once the job ends, it
 * adopts the job's vertex and textures and enters CREATED. Failed proxy loads and
 * TooBigSizeException are retried through downscaled cache files from getCachedFileUri, which
 * serializes all cache work on one static lock. TextureHolder and StreamHolder are small
 * disposable owners of a single texture or file stream.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Media.Imaging;


namespace melvimex
{
	//! @brief 描画元 WIC
	unsafe public sealed partial class WICDecoder : LocalFileSourceElement
	{
		/// <summary>
		/// Hand-off object between the queued job and its owner. The job clears isRunning when it
		/// ends and rewrites sourcePath and proxyPath on each retry. release_render_result sets
		/// isCancelled, and isResourceReady copies the final proxyPath back.
		/// </summary>
		private class CreateResourceRequest
		{
			public Vertex      vertex    = null;  // 画面に橋渡しするVertex
			public List<Texture>  textures = null; // 画面に橋渡しするTexture

			public Exception  error = null;  // ジョブが例外で終了した場合Exceptionが返る
			public bool       succeeded  = false; // 成功した

			public bool  isPending = false;
			public string  sourcePath;
			public string  proxyPath;
			public bool?   downscaleNeeded;
			public bool  isRunning = false;
			public bool  isCancelled = false;
	  }


		/// <summary>
		/// With a proxy, the proxy is tried first; on failure a forced downscale is made and tried.
		/// Without a proxy, the original is tried; only a TooBigSizeException leads to the cached
		/// copy (reused when fresh) and then a forced downscale. Retry failures only clear
		/// succeeded. Any other exception from the first attempt reaches the outer catch and is
		/// stored in error.
		/// </summary>
		private static void  jobThreadStartFunc( object jobObj  )
		{
			CreateResourceRequest  job = (CreateResourceRequest) jobObj;

			try{
				// Checked before any work, so a request cancelled before it starts loads nothing.
				if ( job.isCancelled ) {
					throw new CreateResourceAbortException( "canceled createResource" );
				}
				string uri = job.sourcePath;

				if ( job.proxyPath != null ) {
					try {
						job.sourcePath = job.proxyPath;
						jobThreadFunc( job );
					}
					catch ( Exception e ) {
						job.succeeded = false;
					}

					if ( !job.succeeded ) {
						// When downscaling fails, getCachedFileUri returns null, and that null
						// becomes the path for the retry.
						string hogeUri = getCachedFileUri( uri, true );  // 縮小したら読める形式に変換
						job.proxyPath = hogeUri;
						job.sourcePath = hogeUri;

						try {
							jobThreadFunc( job );
						} catch ( Exception e ) {
							job.succeeded = false;
						}
					}
				}
				else {
					try{
						jobThreadFunc( job );
					} catch ( TooBigSizeException e ) {
						string hogeUri = getCachedFileUri( uri, false );  // 縮小したらjpegで読める形式に変換
						job.proxyPath = hogeUri;
						job.sourcePath = hogeUri;

						try {
							jobThreadFunc( job );
						} catch ( Exception ex ) {
							job.succeeded = false;
						}

						if ( !job.succeeded ) {
							string hogeUri_ = getCachedFileUri( uri, true );  // 縮小したら読ませる感じの形式に変換
							job.proxyPath = hogeUri_;
							job.sourcePath = hogeUri_;

							try {
								jobThreadFunc( job );
							} catch ( Exception ex ) {
								job.succeeded = false;
							}
						}
					}
				}

				// Cancellation seen after all attempts routes into the abort handler below, which
				// discards whatever was loaded.
				if ( job.isCancelled ) {
					throw new CreateResourceAbortException( "canceled createResource" );
				}
			}
			catch ( CreateResourceAbortException exp ) {
				Debug.Print( "(dispose)create resource thread exception : " + exp.Message );
				// On cancel, partial results are released and dropped so the owner never takes them.
				foreach ( var tex in job.textures ) {
					tex.Dispose();
				}
				job.textures.Clear();
				if ( job.vertex != null ) {
					job.vertex.Dispose();
				}
				job.vertex = null;
				job.error = exp;
				job.succeeded = false;
			}
			catch ( ThreadAbortException e ) {
				Debug.Print( "create resource thread thread abort!" );
				Debug.Assert( false );  // アボートは起こるはずが無い
			}
			catch ( Exception ex ) {
				Debug.Print( "create resource thread exception : " + ex.Message );
				job.error = ex;
				job.succeeded = false;
			}

			// Cleared last, after results or error are written, because isResourceReady adopts the
			// job as soon as it sees this false.
			job.isRunning = false;  // 終了
		}

    /// <summary>
    /// In CREATED the instance owns the vertex and textures and disposes them. Otherwise a job may
    /// still be running and holds its own results, so it is only flagged cancelled. The state
    /// always ends as NONE.
    /// </summary>
    private void  release_render_result()
    {
			// creationJobはバックグラウンドの可能性がある
      if ( this.InstanceResourceState == ResourceState.CREATED )
      {
				if ( textureVertex != null ) {
					textureVertex.Dispose();
					textureVertex = null;
				}

				if ( textures != null ) {
					foreach ( var tex in textures )
					{
						if ( tex != null ) {
							tex.Dispose();
						}
					}
					textures.Clear();
				}
      }
      else
      {
				if ( creationJob != null ) {
					creationJob.isCancelled = true;
				}
      }

      this.InstanceResourceState = ResourceState.NONE;
    }


		/// <summary>
		/// Reads the whole file into memory and decodes it with WIC. The outputs get the first
		/// frame's size, and any frame over 2048 on either side throws TooBigSizeException, which
		/// is rethrown. Frames are summed at 4 bytes per pixel: 10 frames of 640x480 give
		/// 12,288,000 bytes, within the 16 MiB limit, so uses_another_format is set. Any other
		/// exception sets it false and returns false. An empty file returns true with no output
		/// written.
		/// </summary>
		bool  render_squeeze_image_nonsafe( string fileUri, int* originalWidth, int* originalHeight, bool* uses_another_format )
		{
			FileStream  fs = null;
			bool  isSucceeded = false;

			try {
				fs = new FileStream( fileUri, FileMode.Open, FileAccess.Read, FileShare.Read );

				if ( fs != null && fs.Length != 0 ) {
					byte[] bytes = new byte[(int)fs.Length];
					fs.Read( bytes, 0, (int)fs.Length );

					var decoder = BitmapDecoder.Create(
									new MemoryStream( bytes ),
									BitmapCreateOptions.PreservePixelFormat,
									BitmapCacheOption.None );

					if ( decoder.Frames.Count > 0 ) {
						*originalWidth = decoder.Frames[0].PixelWidth;
						*originalHeight = decoder.Frames[0].PixelHeight;

						long  prepared_memory = 0;

						for ( int i = 0; i < decoder.Frames.Count; ++i ) {
							int w = decoder.Frames[i].PixelWidth;
							int h = decoder.Frames[i].PixelHeight;

							if ( w > 2048 || h > 2048 ) {
								throw new TooBigSizeException( "above 2048 image", w, h );
							}

							// Each frame is at most 2048x2048x4 = 16,777,216 bytes, so the int
							// product cannot overflow before it is widened.
							prepared_memory += ( ( h * w ) * 4 );
						}

						if ( prepared_memory <= ( 1024 * 1024 * 16 ) ) {
							*uses_another_format = true;
						}
					}
				}

				isSucceeded = true;
			}
			catch ( TooBigSizeException ) {
				throw;
			}
			catch ( Exception ) {
				*uses_another_format = false;
			}
			finally {
				if ( fs != null ) {
					fs.Dispose();
				}
			}

			return isSucceeded;
		}


		/// <summary>
		/// Within 2048 on both sides, the size is reported and true returned; a larger texture is
		/// disposed before TooBigSizeException is thrown. Only NotSupportedFileException becomes
		/// false; other exceptions propagate.
		/// </summary>
		bool  render_squeeze_image_texture_from_file( string fileUri, int* originalWidth, int* originalHeight, bool* uses_another_format )
		{
			try {
				TextureFromFile tex_from_file = new TextureFromFile( fileUri, true );

				if ( tex_from_file.Width <= 2048 && tex_from_file.Height <= 2048 ) {
					*originalWidth = tex_from_file.Width;
					*originalHeight = tex_from_file.Height;

					tex_from_file.Dispose();
					tex_from_file = null;

					*uses_another_format = true;
					return true;
				}

				int width = tex_from_file.Width;
				int height = tex_from_file.Height;
				tex_from_file.Dispose();
				throw new TooBigSizeException( "above 2048 image", width, height );
			}
			catch ( NotSupportedFileException ) {
				return false;
			}
		}


		/// <summary>
		/// Any exception from reading the media info is logged and turned into false.
		/// </summary>
		bool  render_squeeze_image_media_info( string fileUri, int* originalWidth, int* originalHeight, bool* uses_another_format )
		{
			try {
				BitmapMediaInfo media_info = BitmapMediaInfo.create( fileUri );

				*originalWidth = media_info.pixelWidth;
				*originalHeight = media_info.pixelHeight;
				*uses_another_format = true;
				return true;
			}
			catch ( Exception e ) {
				Debug.Print( e.ToString() );
				return false;
			}
		}


		/// <summary>
		/// Readers are tried from cheapest to heaviest. hasAnotherJpgViewMode is set false when the
		/// texture reader succeeds, true on fallback to the WIC decoder, and left unchanged when
		/// media info succeeds. A TooBigSizeException from the texture reader propagates to the
		/// caller.
		/// </summary>
		bool  render_squeeze_image( string fileUri, int* originalWidth, int* originalHeight, bool* uses_another_format )
		{
			if ( render_squeeze_image_media_info( fileUri, originalWidth, originalHeight, uses_another_format ) ) {
				return true;
			}

			if ( render_squeeze_image_texture_from_file( fileUri, originalWidth, originalHeight, uses_another_format ) ) {
				hasAnotherJpgViewMode = false;
				return true;
			}

			hasAnotherJpgViewMode = true;
			return render_squeeze_image_nonsafe( fileUri, originalWidth, originalHeight, uses_another_format );
		}


		/// <summary>
		/// The static lock serializes cache generation across all instances. Unless resizing is
		/// forced, an existing cache is reused when its write time is not earlier than either the
		/// source's write time or its creation time. Otherwise a new copy is downscaled to the
		/// engine's maximum resolution, with null returned when that fails.
		/// </summary>
		static  string  getCachedFileUri( string uri, bool force_resize )
		{
			System.Threading.Monitor.Enter( loadImageLock );
			try {

				string proxyUri = Engine.getCashFilePath( uri );

				// キャッシュがそこそこ新しかったら
				if ( !force_resize && File.Exists( proxyUri ) ) {
					if ( !( File.GetLastWriteTime( proxyUri ) < File.GetLastWriteTime( uri ) )
							&& !( File.GetLastWriteTime( proxyUri ) < File.GetCreationTime( uri ) ) ) {
						goto END;
					}
				}

				if ( WPFUtil.downScaleImage( uri, proxyUri, Engine.ResolutionMaxWidth, Engine.ResolutionMaxHeight ) == false ) {
					// 読めなかったら無にします
					proxyUri = null;
				}

				END:
				return proxyUri;
			}
			finally {
				System.Threading.Monitor.Exit( loadImageLock );
			}
		}


		private static object  loadImageLock = new object();

    private  CreateResourceRequest  creationJob = null;  // nullだとリソース生成中ではない
    private  Vertex  textureVertex = null;            // 画面に橋渡しするVertex
    private  List<Texture>  textures;                 // 画面に橋渡しするTexture
    /// <summary>
    /// Null until render_squeeze_image decides it; forwarded to each job as downscaleNeeded.
    /// </summary>
    private  bool?  hasAnotherJpgViewMode;
    /// <summary>
    /// Returned by getMediaInfo and cleared by resetMediaInfo.
    /// </summary>
    private  ValueType  cachedMediaInfo;


    public WICDecoder()
    {
    bool isSucceeded = false;
    try{
      this.Info.Name = "WICDecoder";
      this.Info.Auth = "DravoNia inc.";
      this.Info.DetailInfo = "picture source by WIC";
      this.Info.CharCode = "DravoNia.WICDecoder";
      this.Info.MajorVersion = 1;
      this.Info.MinorVersion = 0;
      this.Info.BuildVersion = 0;

      // The list is created once here and reused by OnDraw and isResourceReady, which clear and
      // refill it.
      textures = new List<Texture>();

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

  void  release_all()
  {
    this.clear_members();
  }

		/// <summary>
		/// Lower-case extensions without the leading dot.
		/// </summary>
		public sealed override List<string>  CreateExtList()
		{
			return new List<string>{  "jpg", "jpeg", "gif", "tiff", "tif", "bmp", "png", "tga", "dib", "dds", "hdr" };
		}


    //
    // 静止画用のメディア情報を初期化
    //
  public sealed override void  initMediaInfo( bool force_init )
  {
		// A first pass runs without known dimensions. On TooBigSizeException a downscaled cache is
		// made (a fresh one may be reused), then a forced pass runs with the original size carried
		// by the exception. With no cache file, NotSupportedFileException is thrown.
		try {
			this.makeCachedFile( force_init, 0, 0 );
		}
		catch ( TooBigSizeException ex ) {

			this.proxyFileUri = getCachedFileUri( this.fileUri, false );
			if ( this.proxyFileUri != null ) {
				makeCachedFile( true, ex.originalWidth, ex.originalHeight );
			}
			else {
				throw new NotSupportedFileException( "failed to resize image" );
			}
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
		// Nothing is drawn when the image yielded no textures.
		Debug.Assert( this.InstanceResourceState == ResourceState.CREATED );

		if ( textures.Count == 0 ) {
			return;
		}

		DrawArg p = new DrawArg();

		p.Vertex = this.textureVertex;
		p.RenderingTarget = output;

		// Strait -> PMA
		DrawingEffect effect = Engine.resource.alphaModeEffect;
		p.Effect = effect;
		effect.setTechnique( "StraightToPremul" );

		// Each texture is shown for 67,000,000 renderTime units: 200,000,000 with 3 textures gives
		// 2 % 3 = 2. C# % keeps the dividend's sign, so -100,000,000 gives -1, which is corrected
		// below to index 2.
		int img_index = (int)( info.renderTime / 67000000L % textures.Count );

		if ( img_index < 0 ) {
			img_index = textures.Count + img_index;
		}

		p.Texture0 = textures[img_index];

		Texture tex = textures[img_index];

		// Linear filtering applies only when the texture must be scaled to the output size.
		if ( tex.Width != output.Width || tex.Height != output.Height ) {
			p.TextureFilter = TextureFiltering.Linear;
		}

		Drawing.Draw( p );
	}


    //
    // 画像を読む
    //
  public sealed override void  OnCreateInstanceResource( DrawSchedule schd, AudioSetting setting )
  {
    // isRunning is set before the job is queued, so isResourceReady cannot see a finished job
    // before it has started; a proxy is passed only when non-empty.
    creationJob = new CreateResourceRequest();
    creationJob.sourcePath = this.fileUri;

		if ( !string.IsNullOrEmpty( this.proxyFileUri ) ) {
			creationJob.proxyPath = this.proxyFileUri;
    }

		creationJob.downscaleNeeded = this.hasAnotherJpgViewMode;

		creationJob.textures = new List<Texture>();
    creationJob.isPending = true;
    creationJob.isRunning = true;

    System.Threading.WaitCallback cb = new System.Threading.WaitCallback( jobThreadStartFunc );
    System.Threading.ThreadPool.QueueUserWorkItem( cb, this.creationJob );

    this.InstanceResourceState = ResourceState.CREATING;
  }


  public sealed override void  OnClearInstanceResource()
  {
		Debug.Print( "wic decoder clear! " +  this.fileUri );

		// Dropping the request is enough, because a running job keeps its own reference and
		// disposes its partial results once it sees the cancel flag.
		this.release_render_result();
    this.creationJob = null;
  }


  public sealed override bool  isReadyToDraw( DrawSchedule schd )
  {
    return base.isReadyToDraw( schd );
  }


  //
  // Resourceの作成状況を見て、作成し終わったら次の状態に遷移させる。
  //
  public sealed override bool  isResourceReady( DrawSchedule schd )
  {
    // While the job runs, a schedule outside play time and without a start trigger defers to the
    // base; otherwise false makes the caller wait. Once done, the job's vertex, proxy path and
    // textures become the instance's own, and the request is dropped.
    if ( this.InstanceResourceState == ResourceState.CREATING )
    {
      Debug.Assert( this.creationJob != null );

      if ( this.creationJob.isRunning )
      {
				if ( !this.isPlayTime( schd ) && !schd.isStartTrigger ) {
          return base.isResourceReady( schd );
        }
        return false;
      }

      this.creationJob.succeeded = true;

				this.textureVertex = this.creationJob.vertex;
				this.proxyFileUri = this.creationJob.proxyPath;

				textures.Clear();
				foreach ( var tex in this.creationJob.textures ) {
					textures.Add( tex );
				}

				this.InstanceResourceState = ResourceState.CREATED;
        this.creationJob = null; 
    }

    return base.isResourceReady( schd );
  }


  public sealed override AudioPacket  onRenderAudio( DrawSchedule info )
  {
    return null;
  }


  public sealed override AudioPacket  renderAudio( DrawSchedule info )
  {
    return null;
  }



  //
  // プロパティ
  //
  public override long  OneFrameTime
  {
    // Truncated to a whole number: at 30 fps, 1e9 / 30 gives 33,333,333.
    get { return (long)( 1000.0 * 1000 * 1000 / this.FrameRate ); }
  }

  public override double  FrameRate
  {
    get { return 30.0f; }
  }

 
  public override bool  hasAudio
  {
    get { return false; }
  }


	public override bool  isMovieSource
	{
		get { return false; }
	}


	public override bool  hasAnotherViewMode
	{
		get { return false; }
	}


  public sealed override bool  isPlayTime( DrawSchedule schd )
  {
    // Play time follows the parent's play time only.
    return schd.isParentPlayTime;
  }


  public sealed override ValueType  getMediaInfo()
  {
    return cachedMediaInfo;
  }


  public sealed override void  resetMediaInfo()
  {
    cachedMediaInfo = null;
  }


  protected sealed override void  Dispose( bool disposing )
  {
    // Both paths clear instance resources before the base dispose, which is guaranteed by finally.
    if ( disposing ) {
      try {
        this.release_all();
      }
      finally {
        base.Dispose( true );
      }
      return;
    }

    try {
      this.clear_members();
    }
    finally {
      base.Dispose( false );
    }
  }
  }
}


/// <summary>
/// Owns at most one texture. SetTexture disposes the previous one unless the same instance is set
/// again; TakeTexture hands ownership out without disposing; Dispose frees whatever is still held.
/// </summary>
internal class TextureHolder : IDisposable
{
	private melvimex.Texture texture = null;

	public TextureHolder()
	{
	}

	public melvimex.Texture GetTexture()
	{
		return texture;
	}

	public bool IsEmpty()
	{
		return texture == null;
	}

	public void SetTexture( melvimex.Texture value )
	{
		melvimex.Texture current = texture;
		if ( current != value ) {
			if ( current != null ) {
				((IDisposable)current).Dispose();
			}
			texture = value;
		}
	}

	/// <summary>
	/// After this call the caller owns the texture, and Dispose no longer touches it.
	/// </summary>
	public melvimex.Texture TakeTexture()
	{
		melvimex.Texture taken = texture;
		texture = null;
		return taken;
	}

	protected virtual void DisposeCore( bool disposing )
	{
		if ( disposing ) {
			if ( texture != null ) {
				((IDisposable)texture).Dispose();
			}
		}
	}

	public void Dispose()
	{
		DisposeCore( true );
		GC.SuppressFinalize( this );
	}
}


/// <summary>
/// Owns the stream given to the constructor. GetStream lends it without transferring ownership, and
/// Dispose closes it when set.
/// </summary>
internal class StreamHolder : IDisposable
{
	private FileStream stream;

	public StreamHolder( FileStream stream )
	{
		this.stream = stream;
	}

	public FileStream GetStream()
	{
		return stream;
	}

	protected virtual void DisposeCore( bool disposing )
	{
		if ( disposing ) {
			if ( stream != null ) {
				stream.Dispose();
			}
		}
	}

	public void Dispose()
	{
		DisposeCore( true );
		GC.SuppressFinalize( this );
	}
}
