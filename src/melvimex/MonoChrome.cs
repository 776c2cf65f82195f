/*
 * Applies a monochrome or sepia-tint effect to an element's input texture with Direct3D pixel
 * shaders, blended with the original by an animatable intensity. CreatePluginResource builds three
 * shaders once: no mask, mask, and inverted mask. SetPluginResource stores them, and deepCopy
 * hands the same resource to copies. The full-frame vertex `hq` is created by
 * OnCreateInstanceResource or onSourceResized and released by OnClearInstanceResource. OnDraw
 * reads the parameters, optionally renders a mask texture, then issues one Drawing.Draw into the
 * output.
 */
namespace melvimex
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Drawing;
    using System.Reflection;
    using System.Xml.Serialization;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Sealed effect element that owns the shared shader resource reference and the per-instance
    /// vertex, and exposes two parameters: Intensity at index 0 and SepiaColor.
    /// </summary>
    [EffectElementPriority(11.0)]
    [EffectElementCategory(EffectElementCategoryKey.Basics)]
        public sealed class MonoChrome : CustomParticleEffectElement
    {
        /// <summary>
        /// Shared shaders assigned through SetPluginResource. OnDraw dereferences it, so a resource
        /// must be set before drawing.
        /// </summary>
        private MonoChromeResource Resource;
        /// <summary>
        /// Per-instance rectangle vertex sized to the source image. It is null until created and is
        /// set back to null after release.
        /// </summary>
        private Vertex hq;
        /// <summary>
        /// Releasing before recreating disposes the vertex built for the old size before a new one
        /// replaces it.
        /// </summary>
        protected sealed override void onSourceResized(int img_width, int img_height)
        {
            ReleaseInstanceParam();
            CreateInstanceParam(img_width, img_height);
            base.onSourceResized(img_width, img_height);
        }

        private void CreateInstanceParam(int img_width, int img_height)
        {
            // Builds the quad used as drawArg.Vertex in both OnDraw branches, sized img_width by
            // img_height.
            hq = Drawing.CreateRectVertex(1, img_width, img_height, true);
        }

        private void ReleaseInstanceParam()
        {
	        // The null check lets this run repeatedly, or before any vertex exists, without a
	        // second Dispose.
	        if (hq != null)
	        {
		        hq.Dispose();
		        hq = null;
	        }
        }

        /// <summary>
        /// The try/finally disposes the base if any step before initialize() completes throws, so a
        /// half-built element is not left holding base resources.
        /// </summary>
        public MonoChrome()
        {
            bool bInitialized = false;
            try
            {
                Info.Name = MessageTable.get("textMonoChromeTitle");
                Info.Auth = "DravoNia inc.";
                Info.DetailInfo = "MonoChrome Effect";
                Info.CharCode = "DravoNia.MonoChrome";
                Info.MajorVersion = 1;
                Info.MinorVersion = 0;
                Info.BuildVersion = 0;
                Info.GroupName = MessageTable.get("textMenuEffect");

                // 強度
                var parOpacity = new ParamDouble(
                    MessageTable.get("textEffectIntensity"),
                    "Intensity",
                    1.0, 0.0, 1.0);
                parOpacity.AnimationIsEnable = true;
                parOpacity.isPercentValue = true;
                // OnDraw reads intensity by this position, so other parameters must be added after
                // it.
                ParamList.Add(parOpacity);    // リスト項番は [0]

                // Non-animated checkbox that OnDraw looks up by the name "SepiaColor" to pick the
                // tint colour.
                var parBool = new ParamCheckBox(MessageTable.get("textSepiaColor"), "SepiaColor", false, "");
                ParamList.Add(parBool);

                // 初期化終了
                initialize();
                bInitialized = true;
            }
            finally
            {
                // 初期化失敗時はIDisopsableパターンに従って始末する
                if (!bInitialized)
                {
                  base.Dispose(true);
                }
            }
        }

        // ダイアログ開始時
        private void OnBeforeDialog()
        {
        }

        // ダイアログ終了時
        private void OnAfterDialog()
        {
        }

        // インスタンスの複製
        public sealed override object deepCopy()
        {
            // The copy runs the full constructor, so it gets fresh parameter objects that are then
            // replaced by the copied list.
            MonoChrome newElement = new MonoChrome();

            // リソースは参照渡しでOK
            newElement.SetPluginResource(Resource);
            
            // パラメータの複製
            newElement.ParamList = this.paramDeepCopy();

            // The copy has no vertex yet; it gets one through its own instance-resource creation
            // or resize callback.
            return newElement;
        }

        // エフェクトの描画
        [return: MarshalAs(UnmanagedType.U1)]
        public sealed override bool OnDraw(Texture input, TargetTexture output, DrawSchedule info)
        {
            // `kind` is 1 minus intensity and is the weight of the original pixel in the shader
            // lrp. For example, intensity 0.25 gives kind 0.75: 75% original and 25% tinted
            // monochrome. Intensity 1 gives kind 0, which is fully monochrome.
            DrawArg drawArg = new DrawArg();
            // レンダリング開始での操作
            float kind = (float)(1.0 - ((ParamDouble)this.ParamList[0]).GetValue(info.renderTime));

            // At intensity 0 (kind 1), the output would equal the input, so the shader pass is
            // skipped.
            if(kind >= 1.0f)
            {
                // 処理をしないと変化前の画像がそのまま出力される
                return false;
            }

            // These two flags are read by name and choose between the masked shaders and the
            // unmasked shader.
            bool isChecked = ((ParamCheckBox)findParam("EffectPenSwitch")).ValueNotAnimated;
            bool isMaskInvert = ((ParamCheckBox)findParam("InvertMask")).ValueNotAnimated;

            System.Windows.Media.Color colTemp = System.Windows.Media.Colors.White;
            if( ((ParamCheckBox)findParam("SepiaColor")).ValueNotAnimated == true)
            {
                // The tint multiplies the grey value per channel. With this colour the channels
                // scale by about 0.941, 0.784 and 0.569.
                colTemp = System.Windows.Media.Color.FromRgb(240, 200, 145);
            }
            else
            {
                colTemp = System.Windows.Media.Color.FromRgb(255, 255, 255);
            }

            // マスクを要求する場所まで描く

            if(isChecked == true)
            {
                // Temporary render target matching the output size. It receives the mask and is
                // disposed after the draw.
                TargetTexture maskTex = new TargetTexture(output.Width, output.Height, output.actualWidth, output.actualHeight, ColorFmt.A8R8G8B8);
                // Renders into maskTex with Replace before it is bound as Texture1. The mask
                // shaders then read its red channel as the per-pixel weight.
                procAndRender(null, maskTex, info, DrawArg.DestColorOp.Replace);
                if(isMaskInvert == true)
                {
                    // In the inverted shader, the final lrp weights the original by the mask, so
                    // the effect shows where the mask red channel is 0.
                    drawArg.PixelShader    = Resource.monoWithInvMask;
                }
                else
                {
                    // This shader uses 1 minus the mask red channel as the original's weight, so
                    // the effect shows where the mask red channel is 1.
                    drawArg.PixelShader    = Resource.monoWithMask;
                }
                drawArg.Vertex         = hq;
                drawArg.RenderingTarget = output;
                drawArg.Texture0        = input;
                // The shaders sample Texture0 as s0 (the image) and Texture1 as s1 (the mask).
                drawArg.Texture1        = maskTex;
                
                List<Vector4> constant = new List<Vector4>();
                drawArg.PixelShaderConstant = constant;
                // c0 holds the per-channel weights that are multiplied with R, G and B and summed
                // into one grey value. For a white pixel, the sum is 0.6666667 + 0.38333333 + 0.35
                // = 1.4, which exceeds 1.0.
                constant.Add(new Vector4(0.6666667f, 0.38333333f, 0.35f, 1.0f));
                constant.Add(new Vector4((float)(colTemp.R / 255.0), (float)(colTemp.G / 255.0), (float)(colTemp.B / 255.0), 1.0f));
                // c2 is the lrp factor. Its w of 0 makes the result alpha come from the effect
                // register, which keeps the source alpha unchanged.
                constant.Add(new Vector4(kind, kind, kind, 0.0f));

                Drawing.Draw(drawArg);
                if( maskTex !=  null)
                {
                    // The mask texture is disposed right after the draw, so it is rebuilt on every
                    // frame.
                    maskTex.Dispose();
                }
            }
            else
            {
                drawArg.Vertex         = hq;
                drawArg.RenderingTarget = output;
                drawArg.Texture0        = input;
                // Single-texture path. The constants set below are the same three used in the
                // masked path and must keep the c0, c1, c2 order.
                drawArg.PixelShader    = Resource.monoWithoutMask;

                List<Vector4> constant = new List<Vector4>();
                drawArg.PixelShaderConstant = constant;
                constant.Add(new Vector4(0.6666667f, 0.38333333f, 0.35f, 1.0f));
                constant.Add(new Vector4((float)(colTemp.R / 255.0), (float)(colTemp.G / 255.0), (float)(colTemp.B / 255.0), 1.0f));
                constant.Add(new Vector4(kind, kind, kind, 0.0f));

                Drawing.Draw(drawArg);
            }

            // True tells the caller that output was written by this pass.
            return true;
        }

        // プラグイン共有リソース
        public sealed override PluginResource CreatePluginResource()
        {
            // One resource holds all three shaders. deepCopy shares it by reference instead of
            // compiling them again.
            MonoChromeResource resource = new MonoChromeResource();

            // 画像加工用ピクセルシェーダコードの初期化
            string csoMonoWithOutMask = @"   ps_2_0                                                   
                                                                                 
                        dcl_2d    s0                                             
                        dcl       t0.xy                                          
                                                                                 
                        texld     r0, t0, s0                                     
																				
                        mul     r1.r, r0.r, c0.r                                 
                        mul     r1.g, r0.g, c0.g                                 
                        mul     r1.b, r0.b, c0.b                                 
																				
						mov		r2, r0											
                        add     r2.r, r1.r, r1.g                                 
                        add     r2.rgb, r2.r, r1.b                                 
																				
                        mul     r2, r2, c1                                    
                        lrp     r0, c2, r0, r2                                
																				
                        mov       oC0, r0                                       
                    ";
            // The shader text computes grey = dot(rgb, c0), multiplies it by the tint c1, then
            // applies lrp(c2, original, tinted). Alpha passes through from the sampled pixel.
            resource.monoWithoutMask = new PixelShader(csoMonoWithOutMask);
            string csoMonoWithMask = @"   ps_2_0                                                   
                                                                                 
                        def		c3, 1.0f, 1.0f, 1.0f, 1.0f							 
                                                                                 
                        dcl_2d    s0                                             
                        dcl_2d    s1                                             
                        dcl       t0.xy                                          
                                                                                 
                        texld     r0, t0, s0                                     
                        texld     r3, t0, s1                                     
																				
                        mul     r1.r, r0.r, c0.r                                 
                        mul     r1.g, r0.g, c0.g                                 
                        mul     r1.b, r0.b, c0.b                                 
																				
						mov		r2, r0											
                        add     r2.r, r1.r, r1.g                                 
                        add     r2.rgb, r2.r, r1.b                                 
																				
                        mul     r2, r2, c1                                    
                        lrp     r4, c2, r0, r2                                
						sub		r3, c3, r3										
                        lrp     r0, r3.r, r0, r4                                
																				
                        mov       oC0, r0                                       
                    ";
            // This variant defines c3 = 1 and computes 1 minus the mask, so mask red 1 selects the
            // effect and mask red 0 keeps the original.
            resource.monoWithMask = new PixelShader(csoMonoWithMask);
            string csoMonoWithInvMask = @"   ps_2_0                                                   
                                                                                 
                        dcl_2d    s0                                             
                        dcl_2d    s1                                             
                        dcl       t0.xy                                          
                                                                                 
                        texld     r0, t0, s0                                     
                        texld     r3, t0, s1                                     
																				
                        mul     r1.r, r0.r, c0.r                                 
                        mul     r1.g, r0.g, c0.g                                 
                        mul     r1.b, r0.b, c0.b                                 
																				
						mov		r2, r0											
                        add     r2.r, r1.r, r1.g                                 
                        add     r2.rgb, r2.r, r1.b                                 
																				
                        mul     r2, r2, c1                                    
                        lrp     r4, c2, r0, r2                                
                        lrp     r0, r3.r, r0, r4                                
																				
                        mov       oC0, r0                                       
                    ";
            // This variant has no subtraction: mask red 1 keeps the original and mask red 0 shows
            // the effect.
            resource.monoWithInvMask = new PixelShader(csoMonoWithInvMask);
            // Registers the resource with the particle-effect base before it is returned.
            createParticleEffectPluginResource(resource);
            return resource;
        }

        // リソースの管理
        public sealed override void SetPluginResource(PluginResource res)
        {
            // The cast throws if a resource of another type is passed, so only resources from
            // CreatePluginResource fit here.
            MonoChromeResource resource = (MonoChromeResource)res;
            Resource = resource;

            base.SetPluginResource(resource);
        }

        // レンダリングリソースの作成
        public sealed override void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting)
        {
            // Sizes the vertex from the current source element's dimensions.
            CreateInstanceParam(SourceElement.Width, SourceElement.Height);
            // Marks the instance ready before the base runs its own creation step.
            InstanceResourceState = ResourceState.Created;
            base.OnCreateInstanceResource(schd, setting);
        }

        // レンダリングリソースの解放
        public sealed override void OnClearInstanceResource()
        {
            // Releases the vertex and sets `hq` to null. OnDraw needs a new creation before it can
            // draw again.
            ReleaseInstanceParam();

            InstanceResourceState = ResourceState.NotCreated;

            base.OnClearInstanceResource();
        }

        public sealed override System.Windows.UIElement CreateIcon()
        {
            FrameworkElement tree;

            try
            {
                // The XAML and PNG are read from this assembly's manifest under the fixed names
                // "MonoChrome.xaml" and "MonoChrome.png".
                Assembly asm = Assembly.GetExecutingAssembly();
			    System.IO.StreamReader xmlStream = new System.IO.StreamReader (asm.GetManifestResourceStream("MonoChrome.xaml"), System.Text.Encoding.UTF8);
			    tree = (FrameworkElement)System.Windows.Markup.XamlReader.Load (xmlStream.BaseStream);
			    xmlStream.Dispose ();

				// The PNG is loaded only if the XAML contains an element named "image". Otherwise
				// the tree is returned as loaded.
				System.Windows.Controls.Image image = (System.Windows.Controls.Image)tree.FindName ("image");
				if (image != null)
				{
					BitmapFrame frame = BitmapFrame.Create (asm.GetManifestResourceStream("MonoChrome.png"));
					image.Source = frame;
				}
            }
            catch (Exception e)
            {
                // Load failures are logged and asserted, then rethrown, so callers still see the
                // exception.
                Debug.Log("Error accessing resources!" + e.Message);
                Debug.DebugAssert(false);
                throw;
 
            }
	    return tree;
    }

        // リソースの解放
        protected sealed override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        { 
            // Both branches only forward the same flag to the base Dispose. The finally blocks
            // make sure that call runs.
            if (disposing)
            {
                try
                {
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
