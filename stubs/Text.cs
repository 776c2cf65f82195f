// Stand-in for the video editor host's text property and its WPF text layout helper. Called
// members only; the real host is not here.
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace melvimex
{
	public class BaseTextProperty
	{
		public enum TextType { Normal, Scroll, Typing }

		public TextType textType;
		public string Text = "";
		public string FontFamily = "Arial";
		public double FontSize = 48;
		public uint Color = 0xFFFFFFFF;
	}

	public static class FlowDocumentHelper
	{
		public class DrawFormattedTextGeometryInfo
		{
			public Brush Fill;
			public Pen Stroke;
			public Geometry Geometry;
		}

		/// <summary>Lays the text out, one geometry for each line, wrapped at maxWidth.</summary>
		public static List<DrawFormattedTextGeometryInfo> DrawFormattedTextGeometry(BaseTextProperty property, double maxWidth)
		{
			List<DrawFormattedTextGeometryInfo> list = new List<DrawFormattedTextGeometryInfo>();
			byte[] c = System.BitConverter.GetBytes(property.Color);
			Brush fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(c[3], c[2], c[1], c[0]));
			double y = 0;
			foreach (string line in property.Text.Split('\n'))
			{
				FormattedText text = new FormattedText(line, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
					new Typeface(property.FontFamily), property.FontSize, fill, 1.0);
				text.MaxTextWidth = maxWidth;
				list.Add(new DrawFormattedTextGeometryInfo { Fill = fill, Geometry = text.BuildGeometry(new Point(0, y)) });
				y += text.Height;
			}
			return list;
		}
	}
}
