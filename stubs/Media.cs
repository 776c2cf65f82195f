// Stand-in for the video editor host's image helpers, which read and scale images through
// System.Drawing here. The real host is not here.
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace melvimex
{
	public class BitmapMediaInfo
	{
		public int pixelWidth, pixelHeight;

		public static BitmapMediaInfo create(string path)
		{
			try
			{
				using (Image image = Image.FromFile(path))
					return new BitmapMediaInfo { pixelWidth = image.Width, pixelHeight = image.Height };
			}
			catch (Exception e)
			{
				throw new NotSupportedFileException(MessageTable.get("textNotSupportedFile") + ": " + path + " (" + e.Message + ")");
			}
		}
	}

	public static class WPFUtil
	{
		/// <summary>Writes the image scaled to fit the box, keeping its aspect, as a PNG; false if it cannot be read.</summary>
		public static bool downScaleImage(string src, string dst, int maxWidth, int maxHeight)
		{
			try
			{
				using (Image image = Image.FromFile(src))
				{
					double scale = Math.Min(1.0, Math.Min((double)maxWidth / image.Width, (double)maxHeight / image.Height));
					int width = Math.Max(1, (int)(image.Width * scale)), height = Math.Max(1, (int)(image.Height * scale));
					using (Bitmap scaled = new Bitmap(image, width, height))
						scaled.Save(dst, ImageFormat.Png);
				}
				return true;
			}
			catch (Exception e)
			{
				Debug.Print(e.Message);
				return false;
			}
		}
	}
}
