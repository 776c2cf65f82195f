/*---------------------------------------
	EffectPlugin
---------------------------------------*/
// effect plugin 
using Microsoft.VisualC;

using System;

using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

using System.IO;
using System.Text;


namespace melvimex
{
	//! @brief ParticleEffect
	public sealed partial class ParticleEffect: ParticleEffectElement
	{
		/// <summary>
		/// Set by SetPluginResource and handed on by deepCopy, so a copy draws with the same
		/// resource object.
		/// </summary>
		private	ParticleEffectElementResource		effectResource;

		public ParticleEffect()
		{
			// Stays false until every Info assignment and initialize(false) have returned; if any
			// of them throws, the finally block disposes the base part and the exception still
			// leaves the constructor.
			bool initialized = false;
			try
			{
				Info.Name		= ParticlePropertySetting.TextTitle;
				Info.Auth		= "DravoNia inc.";
				Info.DetailInfo		= "Particle Effect Plugin";
				Info.CharCode		= ParticlePropertySetting.CharCode;
				Info.MajorVersion		= 1;
				Info.MinorVersion		= 0;
				Info.BuildVersion		= 0;
				Info.GroupName		= MessageTable.get("textMenuEffect");

				initialize(false);
				initialized			= true;
			}
			finally
			{
				if (!initialized)
				{
					base.Dispose(true);
				}
			}
		}

		#region PluginObject override.
		/// <summary>
		/// The new instance runs the full constructor first, then takes this instance's resource
		/// reference and a fresh list from paramDeepCopy instead of sharing ParamList.
		/// </summary>
		public sealed override System.Object deepCopy()
		{
			ParticleEffect					source = new ParticleEffect();

			//! copy effect param
			source.SetPluginResource(effectResource);
			source.ParamList					= paramDeepCopy();
			return source;
		}
		#endregion//PluginObject override.

		#region EffectElement override.
		//! @name EffectElement override.
		//@{
		[return: MarshalAs(UnmanagedType.U1)]
		public sealed override bool OnDraw(Texture input, TargetTexture output, DrawSchedule info)
		{
			//! execute
			procAndRender(input, output, info, DrawArg.DestColorOp.none, true);

			// The result is true on every call, whatever procAndRender did.
			return true;
		}

		public sealed override void SetPluginResource(PluginResource res)
		{
			// The cast throws InvalidCastException for any other resource type; a null passes the
			// cast and is stored and forwarded as is.
			ParticleEffectElementResource		rescast = (ParticleEffectElementResource)res;
			effectResource							= rescast;
			setParticleEffectPluginResource(rescast, false);
		}
		//@}
		#endregion//EffectElement override.

		public sealed override UIElement CreateIcon()
		{
			// Loads the icon layout from an embedded XAML resource, then fills its element named
			// image with an embedded bitmap; if the layout has no such element, the panel is
			// returned without a picture.
			try
			{
				Assembly					assembly = Assembly.GetExecutingAssembly();

				StreamReader				IconReader = new StreamReader(assembly.GetManifestResourceStream("Particle.xaml"),Encoding.UTF8);
				FrameworkElement			IconPanel = (FrameworkElement)XamlReader.Load(IconReader.BaseStream);
				// The reader only wraps the resource stream that XamlReader has already consumed;
				// disposing it closes that stream.
				IconReader.Dispose();

				Image						thumbImage = (Image)IconPanel.FindName("image");
				if (thumbImage != null)
				{
					BitmapFrame				thumbBitmap = BitmapFrame.Create(assembly.GetManifestResourceStream("decosta.png"));			// CreateIconで呼ばれたときにロード
					thumbImage.Source = thumbBitmap;
				}

				return IconPanel;
			}
			catch (Exception e)
			{
				// Any failure, such as a missing resource making GetManifestResourceStream return
				// null, is logged and asserted, then rethrown to the caller unchanged.
				Debug.Log("Error accessing resources!" + e.Message);
				Debug.DebugAssert(false);
				throw;	// "Error accessing resources!"
			}
		}

		/// <summary>
		/// Both branches only forward the disposing flag to the base class; nothing is released
		/// here beyond what the base class does.
		/// </summary>
		protected sealed override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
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
