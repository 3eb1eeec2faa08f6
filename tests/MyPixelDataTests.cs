/*
 * These tests check MyPixelData directly with small hand-built Images. Copying must skip each
 * row's padding, put the frame's top row at the highest y, and turn grey into equal channels with
 * alpha 255. Points outside the frame must be refused without touching the ref colour, averages
 * must clip to the frame, and without a valid frame the aspect ratio is 1.
 */
using UnityEngine;
using Vuforia;
using Xunit;

public class MyPixelDataTests
{
	// A 2x2 frame; each row has padding bytes (value 99) after its pixels.
	static MyPixelData Copy(Image.PIXEL_FORMAT format, int stride, params byte[] pixels)
	{
		MyPixelData data = new MyPixelData();
		// The copy must succeed, or later lookups test nothing.
		Assert.True(data.CopyImage(new Image { PixelFormat = format, Width = 2, Height = 2, Stride = stride, Pixels = pixels }));
		return data;
	}

	static Color32 At(MyPixelData data, int x, int y)
	{
		Color32 c = new Color32();
		Assert.True(data.GetPixelAt(x, y, ref c));
		return c;
	}

	[Fact]
	public void CopiesPutTheTopRowAtTheBottomAndHonourTheStride()
	{
		// Stride 8 holds two 3-byte pixels plus two padding bytes.
		MyPixelData rgb = Copy(Image.PIXEL_FORMAT.RGB888, 8, 1, 2, 3, 4, 5, 6, 99, 99, 7, 8, 9, 10, 11, 12, 99, 99);
		// The first row in the bytes is the top, so it lands at y = 1.
		Assert.Equal(new Color32(1, 2, 3, 255), At(rgb, 0, 1));
		Assert.Equal(new Color32(4, 5, 6, 255), At(rgb, 1, 1));
		Assert.Equal(new Color32(10, 11, 12, 255), At(rgb, 1, 0));
		// Stride 3 holds two grey bytes plus one padding byte.
		MyPixelData gray = Copy(Image.PIXEL_FORMAT.GRAYSCALE, 3, 10, 20, 99, 30, 40, 99);
		Assert.Equal(new Color32(20, 20, 20, 255), At(gray, 1, 1));
		Assert.Equal(new Color32(30, 30, 30, 255), At(gray, 0, 0));
	}

	[Fact]
	public void PointsOutsideTheFrameAreRefused()
	{
		MyPixelData data = Copy(Image.PIXEL_FORMAT.GRAYSCALE, 2, 1, 2, 3, 4);
		Color32 c = new Color32(5, 5, 5, 5);
		// These are the four points just outside each edge of the 2 × 2 frame.
		foreach ((int x, int y) in new[] { (-1, 0), (0, -1), (2, 0), (0, 2) })
		{
			Assert.False(data.Contains(x, y));
			Assert.False(data.GetPixelAt(x, y, ref c));
			Assert.False(data.AverageColor(x, y, 3, ref c));
		}
		// None of the failed calls changed the colour.
		Assert.Equal(new Color32(5, 5, 5, 5), c);
		// A MyPixelData that has copied nothing contains no point.
		Assert.False(new MyPixelData().Contains(0, 0));
	}

	[Fact]
	public void AverageColorAtAnEdgeTakesOnlyThePixelsInside()
	{
		MyPixelData data = Copy(Image.PIXEL_FORMAT.GRAYSCALE, 2, 10, 20, 30, 40);
		Color32 c = new Color32();
		// A 3-wide square around (0, 0) covers only the four pixels inside: (10 + 20 + 30 + 40) /
		// 4 = 25.
		Assert.True(data.AverageColor(0, 0, 3, ref c));
		Assert.Equal(new Color32(25, 25, 25, 255), c);
		// Size 1 takes only the pixel itself: at (1, 1), the top row's second pixel, 20.
		Assert.True(data.AverageColor(1, 1, 1, ref c));
		Assert.Equal(new Color32(20, 20, 20, 255), c);
	}

	[Fact]
	public void AspectRatioIsOneWithoutAValidFrame()
	{
		MyPixelData data = new MyPixelData();
		Assert.Equal(1f, data.AspectRatio);
		data.CopyImage(new Image { PixelFormat = Image.PIXEL_FORMAT.GRAYSCALE, Width = 4, Height = 2, Stride = 4, Pixels = new byte[8] });
		Assert.Equal(2f, data.AspectRatio);
		// A failed copy of null also drops the earlier frame, so the ratio falls back to 1.
		Assert.False(data.CopyImage(null));
		Assert.False(data.Valid);
		Assert.Equal(1f, data.AspectRatio);
	}
}
