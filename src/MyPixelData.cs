/*
 * Holds a camera frame as a row-major Color32 buffer and answers color queries on it. CopyImage
 * fills the buffer from a Vuforia Image, flipping rows so that the image's first row lands in the
 * buffer's last row, and sets Valid. Given a null image, it calls Reset instead. Lookups such as
 * GetPixelAt and AverageColor go through Contains, so they return false until a frame has been
 * copied in, and for points outside it. AverageColorNorm maps 0..1 coordinates to pixels before
 * averaging.
 */
using UnityEngine;
using Vuforia;

public class MyPixelData
{
	public MyPixelData()
	{
		Reset();
	}

	public float AspectRatio
	{
		get
		{
			// Falls back to 1 when there is no frame or the height is zero, so callers can divide
			// by the result; a 640x480 frame gives about 1.333.
			if (Valid && Height != 0)
			{
				return (float)Width / Height;
			}
			return 1f;
		}
	}

	public int Height { get; private set; }

	public bool Valid { get; private set; }

	public int Width { get; private set; }

	/// <summary>
	/// Sizes the buffer but leaves Valid unchanged; pixel (x, y) lives at index y * Width + x.
	/// </summary>
	public void Allocate(int width, int height)
	{
		Width = width;
		Height = height;
		pixels = new Color32[Width * Height];
	}

	public bool AverageColor(int x, int y, int windowSize, ref Color32 color)
	{
		// Only the centre is checked; window pixels that fall outside the frame are skipped by the
		// static overload.
		return Contains(x, y) && AverageColor(pixels, Width, Height, x, y, windowSize, ref color);
	}

	public static bool AverageColor(Color32[] pixels, int width, int height, int x, int y, int windowSize, ref Color32 color)
	{
		// The mean over the windowSize-wide square centred on (x, y), of the pixels inside the
		// width x height buffer. For example, a 3-wide window at the corner (0, 0) averages 4 pixels.
		int r = 0, g = 0, b = 0, a = 0, count = 0;
		// Because windowSize / 2 uses integer division, an even window of 4 covers y-2..y+1 and
		// leans toward lower coordinates.
		for (int j = y - windowSize / 2; j < y - windowSize / 2 + windowSize; j++)
		{
			for (int i = x - windowSize / 2; i < x - windowSize / 2 + windowSize; i++)
			{
				if (i >= 0 && j >= 0 && i < width && j < height)
				{
					Color32 c = pixels[j * width + i];
					r += c.r;
					g += c.g;
					b += c.b;
					a += c.a;
					count++;
				}
			}
		}
		color = new Color32((byte)(r / count), (byte)(g / count), (byte)(b / count), (byte)(a / count));
		return true;
	}

	public bool AverageColorNorm(float nx, float ny, int windowSize, ref Color32 color)
	{
		// Truncates toward zero, so nx 0.5 on a 640-wide frame gives x 320. An nx of 1.0 gives
		// Width, which Contains rejects.
		int x = (int)(nx * Width);
		int y = (int)(ny * Height);
		return AverageColor(x, y, windowSize, ref color);
	}

	public static bool ColorsMatch(Color32 c1, Color32 c2)
	{
		return c1.r == c2.r && c1.g == c2.g && c1.b == c2.b && c1.a == c2.a;
	}

	/// <summary>
	/// Same exact per-channel test as ColorsMatch, but the alpha channel is ignored.
	/// </summary>
	public static bool ColorsMatchNoAlpha(Color32 c1, Color32 c2)
	{
		return c1.r == c2.r && c1.g == c2.g && c1.b == c2.b;
	}

	public bool Contains(int x, int y)
	{
		return Valid && x >= 0 && y >= 0 && x < Width && y < Height;
	}

	public bool CopyImage(Image image)
	{
		if (image == null)
		{
			Reset();
			return false;
		}
		switch (image.PixelFormat)
		{
		case Image.PIXEL_FORMAT.RGB888:
		{
			if (Input.deviceOrientation == DeviceOrientation.LandscapeLeft)
			{
				Allocate(image.Width, image.Height);
				for (int y = 0; y < Height; y++)
				{
					for (int x = 0; x < Width; x++)
					{
						// Stride is the byte length of one source row; each pixel takes three
						// bytes in R, G, B order, and alpha is set to 255.
						int index = image.Stride * y + x * 3;
						// Writing to row Height - 1 - y flips the image vertically, so source row
						// 0 becomes the last buffer row.
						pixels[(Height - 1 - y) * Width + x] = new Color32(image.Pixels[index], image.Pixels[index + 1], image.Pixels[index + 2], byte.MaxValue);
					}
				}
			}
			else
			{
				Allocate(image.Width, image.Height);
				for (int y = 0; y < Height; y++)
				{
					for (int x = 0; x < Width; x++)
					{
						int index = image.Stride * y + x * 3;
						pixels[(Height - 1 - y) * Width + x] = new Color32(image.Pixels[index], image.Pixels[index + 1], image.Pixels[index + 2], byte.MaxValue);
					}
				}
			}
			break;
		}
		case Image.PIXEL_FORMAT.GRAYSCALE:
		{
			Allocate(image.Width, image.Height);
			for (int y = 0; y < Height; y++)
			{
				for (int x = 0; x < Width; x++)
				{
					// A single byte per pixel is copied into all three color channels.
					int index = image.Stride * y + x;
					pixels[(Height - 1 - y) * Width + x] = new Color32(image.Pixels[index], image.Pixels[index], image.Pixels[index], byte.MaxValue);
				}
			}
			break;
		}
		}
		Valid = true;
		return true;
	}

	public bool GetPixelAt(int x, int y, ref Color32 color)
	{
		if (!Contains(x, y))
		{
			return false;
		}
		// Uses the same row-major index that CopyImage writes with.
		color = pixels[y * Width + x];
		return true;
	}

	private void Reset()
	{
		Width = 0;
		Height = 0;
		pixels = null;
		Valid = false;
	}

	public Color32[] pixels;
}
