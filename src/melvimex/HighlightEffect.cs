/*
 * Draws ink strokes, taken from the effect's parameters, over the input frame.
 * OnCreateInstanceResource allocates the lock and a native pixel buffer, builds two rectangle
 * vertices on a thread-pool worker for isResourceReady to collect, and outside strict mode starts
 * a background task. onPreDraw either gathers and renders strokes at once or hands the schedule to
 * that task, which polls it every 33 ms. Both routes end in drawStroke, which rasterises the
 * strokes through WPF into a texture. OnDraw copies the input and multiplies that texture over it
 * under the same lock, and clearResourceCore stops the task and frees everything.
 */
#pragma warning disable 1591

using System;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace melvimex {
    [EffectElementPriority(100.0)]
    [EffectElementCategory(EffectElementCategoryKey.None)]
    public sealed class DigitalInkEffect : EffectElement {
        /// <summary>
        /// Guards the vertices, the texture, stroke preparation and the task's schedule and
        /// exception between the render thread and the background task. It is created in
        /// OnCreateInstanceResource and nulled on clear.
        /// </summary>
        private object mLock;

        /// <summary> 表示用のリソース </summary>
        private Vertex mSharedVertex;
        private Vertex mSharedVertexRev;
        private Texture mDrawTexture = null;

        /// <summary>
        /// Native buffer that receives the bitmap's pixels before they are transferred to the
        /// texture; allocated on creation and freed in clearResourceCore.
        /// </summary>
        private unsafe PixelBuffer* mTextureBuffer;
        /// <summary>
        /// One RenderTargetBitmap per managed thread id. drawStroke runs either on the caller's
        /// thread or on the background task, and WPF objects belong to the thread that created
        /// them.
        /// </summary>
        private readonly Dictionary<int, RenderTargetBitmap> mDrawVisualMap = new Dictionary<int, RenderTargetBitmap>();
        private readonly object mDrawVisualMapLock = new object();

        /// <summary> 作成中のリソース </summary>
        private PendingResource mResourceThreadArgument;

        /// <summary> ペイントデータ </summary>
        private DigitalInkProperty mProperty;

        /// <summary> 非同期処理のためのフィールド </summary>
        private DrawSchedule mNextSchedule;
        /// <summary>
        /// Set by cancelClairvoyantTask so the task's loop ends after its current pass; the task
        /// reads it without taking the lock.
        /// </summary>
        private bool mAbortClairvoyantTask = false;
        /// <summary>
        /// Exception caught on the task, held under mLock until onPreDraw rethrows it on the
        /// caller's thread.
        /// </summary>
        private Exception mClairvoyantTaskException = null;
        private System.Threading.Thread mClairvoyantTask = null;
        /// <summary>
        /// False until strokes have been drawn once; while it is false, prepareStrokeCollection
        /// forces a full redraw.
        /// </summary>
        private bool mFirstDraw = false;
        /// <summary>
        /// True while pixels are being moved into the texture; isReadyToDraw reports not ready
        /// during that time.
        /// </summary>
        private bool mTransferring = false;

        // リソースを作る
        //
        // バックバッファのサイズと同じサイズの頂点と
        // テスクチャー座標を持つ長方形を作る
        //
        protected sealed override void onSourceResized(int width, int height) {
            // The old pair is disposed before the fields are overwritten with a pair at the new
            // size.
            clearResourceSizeDependence();               // サイズ依存のリソースは一旦クリアー
            createResourceSizeDependence(width, height); // リソースを再作成

            base.onSourceResized(width, height);
        }
        private void createResourceSizeDependence(int width, int height) {
            mSharedVertex = Drawing.CreateRectVertex(1, width, height, false);
            mSharedVertexRev = Drawing.CreateRectVertex(1, width, height, true);
        }
        private void clearResourceSizeDependence() {
            if (mSharedVertex != null) {
                mSharedVertex.Dispose();
                mSharedVertex = null;
            }
            if (mSharedVertexRev != null) {
                mSharedVertexRev.Dispose();
                mSharedVertexRev = null;
            }
        }
        private void lockResource() {
            System.Threading.Monitor.Enter(mLock);
        }
        private void unlockResource() {
            System.Threading.Monitor.Exit(mLock);
        }

        private RenderTargetBitmap getThreadDrawVisual() {
            using (new LockHolder(mDrawVisualMapLock)) {
                RenderTargetBitmap visual;
                mDrawVisualMap.TryGetValue(Thread.CurrentThread.ManagedThreadId, out visual);
                return visual;
            }
        }
        private void setThreadDrawVisual(RenderTargetBitmap visual) {
            using (new LockHolder(mDrawVisualMapLock)) {
                mDrawVisualMap[Thread.CurrentThread.ManagedThreadId] = visual;
            }
        }
        /// <summary>
        /// Clears the entries of every thread, not only the caller's.
        /// </summary>
        private void removeThreadDrawVisual() {
            using (new LockHolder(mDrawVisualMapLock)) {
                mDrawVisualMap.Clear();
            }
        }

        /// <summary>
        /// Runs on a thread-pool worker. isFailed stays true unless both vertices were built, so
        /// after an exception isResourceReady keeps returning false and never takes a half-built
        /// result.
        /// </summary>
        private static void create_resource_thread_func(object obj) {
            var arg = (PendingResource)obj;
            try {
                arg.normalVertex = Drawing.CreateRectVertex(1, arg.width, arg.height, false);
                arg.flippedVertex = Drawing.CreateRectVertex(1, arg.width, arg.height, true);
                arg.isConsumed = true;
                arg.isFailed = false;
            } catch (Exception ex) {
                Debug.Print("CreateResourceThreadFunc Error\n" + ex.Message);
                Debug.DebugAssert(false);
            }
        }

        /// <summary>
        /// 描画するストロークを集めます。再描画が必要ならtrueを返します。
        /// </summary>
        private bool prepareStrokeCollection(DrawSchedule schedule) {
            Debug.Assert(InstanceResourceState == ResourceState.Created);
            var current = (DigitalInkProperty)null;
            {
                // Captured before mProperty is replaced, so a change of restrictRendering can be
                // detected.
                var isPrevRestrict = mProperty != null ? mProperty.restrictRendering : false;
                current = (DigitalInkProperty)DigitalInkPropertySetting.getSetting(ParamList, SourceElement, schedule.renderTime);
                mProperty = current;

                // 初回、前回と状態が切り替わった場合、またはシークが発生したら再描画して文脈を反映させる
                var forceRendering = !mFirstDraw || isPrevRestrict != current.restrictRendering || schedule.isSeeked;

                // Example: on the first call mFirstDraw is false, so the whole collection is read.
                // If it holds any stroke, the method returns true even though nothing changed.
                DigitalInkPropertySetting.readStrokeCollection(ParamList, mProperty, forceRendering, schedule.renderTime, SourceElement);

                // 再描画時に描くストロークがあれば更新
                var updated = forceRendering && mProperty.viewStrokeCollection.Any();

                // Without a forced read, a redraw is needed only when the collection obtained
                // since the last call reports an update.
                return updated || mProperty.obtainedStrokeCollectionIsUpdated;
            }
        }

        private void startClairvoyantTask() {
            // Must not run while a task exists; cancelClairvoyantTask resets the field to null.
            Debug.Assert(mClairvoyantTask == null);
            mAbortClairvoyantTask = false;
            mClairvoyantTaskException = null;
            var task = new System.Threading.Thread(new ParameterizedThreadStart(clairvoyant_task_func));
            mClairvoyantTask = task;
            task.IsBackground = true;
            mClairvoyantTask.Priority = ThreadPriority.BelowNormal;
            // The effect itself is the thread argument, and the loop reads its fields directly.
            mClairvoyantTask.Start(this);
        }

        /// <summary>
        /// Interrupt wakes the task out of Sleep or a lock wait, and Join blocks until it has left
        /// its loop, so clearResourceCore can free what the task touches. The schedule and any
        /// stored exception are dropped so that a later task starts afresh.
        /// </summary>
        private void cancelClairvoyantTask() {
            if (mClairvoyantTask != null) {
                mAbortClairvoyantTask = true;
                mClairvoyantTask.Interrupt();   // 起きるまで待つ
                mClairvoyantTask.Join();
                mClairvoyantTask = null;

                mNextSchedule = null;
                mClairvoyantTaskException = null;
            }
        }

        // 非同期スレッドで次の描画を準備する
        private static void clairvoyant_task_func(object obj) {
            var effect = obj as DigitalInkEffect;
            if (effect == null) {
                return;
            }
            try {
                // Each pass uses the latest schedule onPreDraw stored; a pass with no schedule or
                // no source only sleeps.
                while (!effect.mAbortClairvoyantTask) {
                    bool updated = false;
                    effect.lockResource();
                    try {
                        if (effect.mNextSchedule != null && effect.SourceElement != null) {
                            updated = effect.prepareStrokeCollection(effect.mNextSchedule);
                        }
                    } finally {
                        effect.unlockResource();
                    }
                    try {
                        // drawStroke runs outside the lock because it takes mLock itself around
                        // the texture swap and the transfer.
                        if (updated) {
                            effect.drawStroke(false);
                            effect.mFirstDraw = true;
                        }
                    } catch (ThreadInterruptedException) {
                        break;
                    } catch (Exception ex) {
                        // Other errors do not end the loop; the latest one is stored for onPreDraw
                        // to rethrow.
                        Debug.DebugAssert(false);
                        effect.lockResource();
                        try {
                            effect.mClairvoyantTaskException = ex;
                        } finally {
                            effect.unlockResource();
                        }
                    }
                    try {
                        // About 33 ms between passes, roughly 30 passes a second.
                        Thread.Sleep(33);
                    } catch (ThreadInterruptedException) {
                        break;
                    }
                }
            } catch (ThreadInterruptedException) {
                // cancelClairvoyantTask's Interrupt may land in any wait of the loop, the lock's
                // included: the task ends.
            }
        }

        // ストロークをテクスチャーに描画する
        //
        // 描画解像度は設定に応じて縮小する
        //
        private unsafe void drawStroke([MarshalAs(UnmanagedType.U1)] bool restrict_rendering) {
            // scale starts at 1.0, so a source already within the limit keeps its size.
            double dpi, width = SourceElement.Width, height = SourceElement.Height, scale = 1.0f;
            // In this mode the preview resolution picks the target length. Example: a 1920x1080
            // source with the 1280x720 setting gives min(720/1920, 720/1080) = 0.375, which is
            // 720x405 and becomes 720x404 after alignment.
            if (Engine.IsDravoNiaFit) {
                double internalWidth = 1024.0f;
                if (Engine.DefaultPreviewResolutionSetting == InternalResolutionSetting.Resolution_1920x1080) {
                    internalWidth = 960.0f;
                } else if (Engine.DefaultPreviewResolutionSetting == InternalResolutionSetting.Resolution_1280x720) {
                    internalWidth = 720.0f;
                } else if (Engine.DefaultPreviewResolutionSetting == InternalResolutionSetting.Resolution_720x480) {
                    internalWidth = 512.0f;
                }
                var scaleToLength = Math.Min(internalWidth / width, internalWidth / height);
                if (scaleToLength <= 1.0d) {
                    scale = scaleToLength;
                }
            } else if (restrict_rendering) {
                scale = 1.0f;
            } else {
                // Otherwise the longer side is capped at 1024. Example: 2048x1024 gives scale 0.5,
                // a 1024x512 bitmap, a pitch of 4096 bytes, a buffer of 2097152 bytes and 48 dpi.
                var scaleTo1M = Math.Min(1024.0f / width, 1024.0f / height);
                if (scaleTo1M <= 1.0d) {
                    scale = scaleTo1M;
                }
            }
            var scaledWidth = (int)(scale * width);
            var scaledHeight = (int)(scale * height);

            // align by 4pix
            scaledWidth -= scaledWidth % 4;
            scaledHeight -= scaledHeight % 4;

            // Four bytes per Pbgra32 pixel, so the row pitch is the width shifted left by two.
            var pitch = scaledWidth << 2;
            var bufferLength = pitch * scaledHeight;

            // Scaling the dpi along with the size makes WPF render the strokes, laid out at 96
            // dpi, shrunk into the smaller bitmap.
            dpi = scale * 96.0;

            // update
            lockResource();
            try {
                var buffer = mDrawTexture;
                // The texture is replaced only when its size changes. The swap happens under
                // mLock, so OnDraw, which holds the same lock, does not draw a disposed texture.
                if (buffer == null || buffer.Width != scaledWidth || buffer.Height != scaledHeight) {
                    if (buffer != null) buffer.Dispose();
                    mDrawTexture = new DynamicTexture(scaledWidth, scaledHeight, ColorFmt.ARGB32);
                }
            } finally {
                unlockResource();
            }

            // Strokes are recorded into a DrawingVisual and then rendered into the bitmap in one
            // call.
            System.Windows.Media.DrawingVisual dv = new System.Windows.Media.DrawingVisual();
            System.Windows.Media.DrawingContext dc = dv.RenderOpen();
            foreach (var i in mProperty.viewStrokeCollection.ConvertToStrokeCollection()) {
                i.Draw(dc);
            }
            dc.Close();

            RenderTargetBitmap bitmap = getThreadDrawVisual();
            // Each thread's bitmap is rebuilt only on a size change; Clear wipes the previous
            // strokes before Render.
            if (bitmap == null || bitmap.PixelWidth != scaledWidth || bitmap.PixelHeight != scaledHeight) {
                var pixelFormat = System.Windows.Media.PixelFormats.Pbgra32;
                bitmap = new RenderTargetBitmap(scaledWidth, scaledHeight, dpi, dpi, pixelFormat);
                setThreadDrawVisual(bitmap);
            }

            bitmap.Clear();
            bitmap.Render(dv);

            // バッファのサイズを合わせる
            Module1.fh(mTextureBuffer, (uint)bufferLength, (sbyte)0);

            var pixels = mTextureBuffer;
            // The test holds only when the two int fields at offsets 16 and 12 of the buffer are
            // equal, since an unsigned value is at most zero only when it is zero.
            if (0u >= (uint)(*(int*)((byte*)pixels + 16) - *(int*)((byte*)pixels + 12))) {
                Module1.fj();
            }
            // The int at offset 12 serves as the destination address for CopyPixels, and an empty
            // rect copies the whole bitmap.
            IntPtr ptr = new IntPtr(*(int*)((byte*)pixels + 12));
            var rect = Int32Rect.Empty;
            bitmap.CopyPixels(rect, ptr, bufferLength, pitch);
            lockResource();
            // mTransferring is set under mLock and cleared only after the lock is released, so
            // isReadyToDraw reports false for the whole transfer.
            mTransferring = true;
            try {
                // The texture can be null here after clearResourceCore, and then the copied pixels
                // go unused.
                if (mDrawTexture != null) ((DynamicTexture)mDrawTexture).Transfer(Module1.fh(mTextureBuffer, 0u), pitch, scaledHeight);
            } finally {
                unlockResource();
                mTransferring = false;
            }
        }

        public DigitalInkEffect() {
            // Fills the plugin's descriptive info and builds the parameter list from a default
            // property. On any failure the base is disposed and the exception is rethrown.
            try {
                Info.Name = DigitalInkPropertySetting.TextTitle;
                Info.Auth = "Example Works";
                Info.DetailInfo = "DigitalInk Effect Plugin";
                Info.CharCode = DigitalInkPropertySetting.CharCode;
                Info.MajorVersion = 0;
                Info.MinorVersion = 1;
                Info.BuildVersion = 0;
                Info.GroupName = MessageTable.get("textMenuEffect");

                // Paramリスト作成
                DigitalInkPropertySetting.createParamList(ParamList, new DigitalInkProperty());
            } catch {
                base.Dispose(true);
                throw;
            }
        }

        // @note Do not call this from Finalize method.
        private void clearManageObject() {
            clearNonManageObject();
        }

        // @note Finalize method call this method.
        private void clearNonManageObject() {
            clearResourceCore();
        }

        /// <summary>
        /// The copy receives a deep copy of the parameters only; its lock, buffer and vertices stay
        /// unset until its own OnCreateInstanceResource runs.
        /// </summary>
        public sealed override object deepCopy() {
            DigitalInkEffect ret = new DigitalInkEffect();
            ret.ParamList = paramDeepCopy();
            return ret;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public sealed override bool OnDraw(Texture input, TargetTexture output, DrawSchedule info) {
            // サーフェスを描画する
            lockResource();
            try {
                // The first pass copies the input to the output through the flipped rectangle with
                // point filtering.
                if (mSharedVertexRev != null) {
                    DrawArg desc = new DrawArg();
                    desc.RenderingTarget = output;
                    desc.TextureFilter = TextureFiltering.Point;
                    desc.Vertex = mSharedVertexRev;
                    desc.Texture0 = input;
                    Drawing.Draw(desc);
                }

                // The second pass multiplies the stroke texture into the output, with linear
                // filtering stretching the possibly downscaled texture. It is skipped before any
                // property has been read and while restrictRendering is set.
                if (mDrawTexture != null) {
                    var vertex = mSharedVertex;
                    if (vertex != null) {
                        var property = mProperty;
                        if (property != null && !property.restrictRendering) {
                            DrawArg desc = new DrawArg();
                            desc.RenderingTarget = output;
                            desc.TextureFilter = TextureFiltering.Linear;
                            desc.Vertex = vertex;
                            desc.destColorOp = DrawArg.DestColorOp.MulColor;
                            desc.Texture0 = mDrawTexture;
                            {
                                Drawing.Draw(desc);
                            }
                        }
                    }
                }
            } finally {
                unlockResource();
            }

            // Returns true in every case, including when nothing was drawn.
            return true;
        }

        // InstanceResourceを作る
        //
        // 頂点はスレッドで作り、isResourceReadyで受け取る
        //
        public sealed override unsafe void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting) {
            // Members that lock must run only after this call, since mLock is null before it and
            // again after OnClearInstanceResource.
            mLock = new object();
            mTextureBuffer = (PixelBuffer*)Module1.mv(sizeof(PixelBuffer));
            mFirstDraw = false;

            var arg = new PendingResource();
            arg.isEnabled = true;
            arg.width = SourceElement.Width;
            arg.height = SourceElement.Height;
            arg.property = mProperty;
            // isResourceReady waits until the thread has built the vertices and cleared this.
            arg.isFailed = true;
            mResourceThreadArgument = arg;
            // The state stays Creating until isResourceReady collects the worker's vertices.
            this.InstanceResourceState = ResourceState.Creating;
            ThreadPool.QueueUserWorkItem(new WaitCallback(create_resource_thread_func), arg);

            // The final render draws on the caller's thread at full size; a preview draws ahead
            // on the background task.
            if (!schd.isStrictMode) {
                startClairvoyantTask();
            }
        }

        // InstanceResourceをクリアーする
        public sealed override void OnClearInstanceResource() {
            // clearResourceCore joins the task before the lock and schedule are dropped.
            clearResourceCore();
            mNextSchedule = null;
            mLock = null;
        }

        // InstanceResourceの用意はできているか？
        [return: MarshalAs(UnmanagedType.U1)]
        public sealed override bool isResourceReady(DrawSchedule schd) {
            // Example: while the worker is still running, isFailed is still true, so this returns
            // false and the caller asks again. After success the vertices move into the fields,
            // and later calls return true at once.
            if (this.InstanceResourceState == ResourceState.Creating) {
                Debug.Assert(mResourceThreadArgument != null);
                if (mResourceThreadArgument.isFailed) {
                    return false; // リソースに問題が発生したら作り直し
                }
                mResourceThreadArgument.isConsumed = true;
                this.InstanceResourceState = ResourceState.Created;

                var arg = mResourceThreadArgument;
                mSharedVertex = arg.normalVertex;
                mSharedVertexRev = arg.flippedVertex;
                mResourceThreadArgument = null;
            }
            return true;
        }

        // 描画の前処理
        public sealed override void onPreDraw(DrawSchedule next_schedule) {
            // Without a background task, strokes are gathered and drawn on the caller's thread
            // before this returns, with restrict_rendering set.
            if (mClairvoyantTask == null) {
                if (prepareStrokeCollection(next_schedule)) {
                    drawStroke(true);
                    mFirstDraw = true;
                }
                return;
            }

            // With a task, this only records the schedule for its next pass, after first
            // rethrowing any exception the task stored.
            lockResource();
            try {
                var ex = mClairvoyantTaskException;
                if (ex != null) {
                    throw ex;
                }
                mNextSchedule = next_schedule;
            } finally {
                unlockResource();
            }
        }

        // 描画準備が完了したか？
        [return: MarshalAs(UnmanagedType.U1)]
        public sealed override bool isReadyToDraw(DrawSchedule schd) {
            // Drawing waits only on a transfer in progress, not on the task having caught up with
            // the newest schedule.
            Debug.Assert(InstanceResourceState == ResourceState.Created);

            return !mTransferring;
        }

        // CreateIcon
        public sealed override System.Windows.UIElement CreateIcon() {
            // The XAML root becomes the icon, and an element named image, if present, gets the PNG
            // resource as its source. Any failure is logged and rethrown.
            try {
                var assembly = Assembly.GetExecutingAssembly();

                // XaMLデータをロードする
                var r = new System.IO.StreamReader(assembly.GetManifestResourceStream("DigitalInk.xaml"), Encoding.UTF8);
                var elm = (FrameworkElement)System.Windows.Markup.XamlReader.Load(r.BaseStream);
                r.Dispose();
                var image = (Image)elm.FindName("image");
                if (image != null) {
                    var bitmap = BitmapFrame.Create(assembly.GetManifestResourceStream("deccopen.png"));
                    image.Source = bitmap;
                }
                return elm;
            } catch (Exception ex) {
                Debug.Log("Error accessing resources!" + ex.Message);
                Debug.DebugAssert(false);
                throw;
            }
        }

        // ResourceManager to call clear from Finalize method.
        public unsafe void clearResourceCore() {
            // The task is stopped before anything it uses is freed. While the state is still
            // Creating, the vertices sit in the pending argument, so only a Created instance
            // disposes vertices and texture here.
            if (this.InstanceResourceState != ResourceState.Uncreated) { cancelClairvoyantTask(); }
            if (this.InstanceResourceState == ResourceState.Created) {
                clearResourceSizeDependence();
                if (mDrawTexture != null) {
                    mDrawTexture.Dispose();
                    mDrawTexture = null;
                }
            }
            {
                // The buffer goes through Module1.fh and Module1.fd, and the field is nulled so a
                // second call skips it.
                var held = mTextureBuffer;
                if (held != null) {
                    var v = held;
                    Module1.fh(v);
                    Module1.fd((void*)v);
                    mTextureBuffer = null;
                }
            }
            // Drops every thread's bitmap; the next drawStroke on any thread builds a new one.
            removeThreadDrawVisual();

            this.InstanceResourceState = ResourceState.Uncreated;
        }

        protected sealed override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
            // Both paths reach clearResourceCore, and base.Dispose runs in finally even if
            // clearing throws.
            if (disposing) {
                try {
                    clearManageObject();
                } finally {
                    base.Dispose(disposing);
                }
            } else {
                try {
                    clearNonManageObject();
                } finally {
                    base.Dispose(disposing);
                }
            }
        }

        /// <summary>
        /// Shared between isResourceReady and the thread-pool worker: the worker fills the vertices
        /// and clears isFailed, and isResourceReady takes them only once isFailed is false.
        /// </summary>
        private class PendingResource {
            public bool isEnabled;
            public int width;
            public int height;
            public Vertex normalVertex;
            public Vertex flippedVertex;
            public bool isFailed;
            public bool isConsumed;
            public bool isPrepared;
            public DigitalInkProperty property;
        }
    }
}

namespace melvimex {
    // For mono dependent resource.
    public sealed class MonoChromeResource : ParticleEffectElementResource {
        // Pixel shader for drawing. Without mask.
        public PixelShader monoWithoutMask;
        /// <summary>
        /// Shaders for the masked and inverted-mask cases, kept beside monoWithoutMask.
        /// </summary>
        public PixelShader monoWithMask;
        public PixelShader monoWithInvMask;
    }
}
