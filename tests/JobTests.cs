/*
 * These tests drive the whole scene through the frame loop. A test builds a Scene, which resets
 * the player and the camera device, optionally gives the camera a synthetic picture, sets what the
 * tracker sees, waits for frames and then checks the status line, texels, focus mode or the quit
 * flag. WithPage, Captured and Texel hold the shared setup and lookups.
 */
using System.Linq;
using UnityEngine;
using Vuforia;
using Xunit;

// The scene and the frame loop are global, as in Unity: these tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
	static readonly Color32 Red = new Color32(255, 0, 0, 255), Green = new Color32(0, 255, 0, 255);
	static readonly Color32 Blue = new Color32(0, 0, 255, 255), Yellow = new Color32(255, 255, 0, 255);

	// The scene with a 640x480 camera picture of the page: red, green, blue and yellow quarters
	// (top left, top right, bottom left, bottom right) on grey, where the page lies at the start.
	static Scene WithPage()
	{
		Scene scene = new Scene();
		byte[] rgb = new byte[640 * 480 * 3];
		for (int i = 0; i < 640 * 480; i++)
		{
			int x = i % 640, y = i / 640;
			// A 4 × 3 page seen from 5 units up with a 60° view spans 0.52 of each axis: about 333
			// pixels across (154 to 486) and 249 down (116 to 364), centred on 320 and 240.
			bool page = x >= 154 && x <= 486 && y >= 116 && y <= 364;
			// Rows run top first, so y below 240 is the upper half (red and green).
			Color32 c = !page ? new Color32(128, 128, 128, 255) : y < 240 ? (x < 320 ? Red : Green) : (x < 320 ? Blue : Yellow);
			rgb[i * 3] = c.r;
			rgb[i * 3 + 1] = c.g;
			rgb[i * 3 + 2] = c.b;
		}
		CameraDevice.Instance.SetFrame(640, 480, rgb);
		return scene;
	}

	static Scene Captured()
	{
		Scene scene = WithPage();
		scene.Target.SetStatus(TrackableBehaviour.Status.TRACKED);
		// 2.5 s is 75 frames, past the two seconds that the first test shows a still page needs.
		scene.Wait(2.5f);
		Assert.True(scene.Control.isTracked);
		return scene;
	}

	static Color32 Texel(Scene scene, int x, int y)
	{
		Color32 c = new Color32();
		// Asserting the lookup turns a failed lookup into a test failure rather than a default
		// colour.
		Assert.True(scene.Control.GetColorFromExtractedTexture(x, y, ref c));
		return c;
	}

	[Fact]
	public void AStillPageIsCapturedAfterTwoSeconds()
	{
		Scene scene = WithPage();
		scene.Target.SetStatus(TrackableBehaviour.Status.TRACKED);
		scene.Wait(1.5f);
		Assert.Equal("tracked yes, captured no, cue cyan, toolbar hidden, focus FOCUS_MODE_CONTINUOUSAUTO", scene.Status());
		scene.Wait(1f);
		Assert.Equal("tracked yes, captured yes, cue hidden, toolbar shown, focus FOCUS_MODE_CONTINUOUSAUTO", scene.Status());
		// The toolbar's one child, the button, must be on layer 0 as well; Status reports layer 8
		// as hidden.
		Assert.Equal(0, scene.Toolbar.transform.Cast<Transform>().Single().gameObject.layer);
		Texture2D tex = scene.Control.extractedTex;
		Assert.NotNull(tex);
		Assert.Same(tex, scene.ModelMaterial.mainTexture);
		Assert.Same(tex, scene.Control.exTexMateril.mainTexture);
		// Blue, bottom left in the picture, sits at low y: texture row 0 is the bottom, so the
		// picture keeps its orientation.
		Assert.Equal(Blue, Texel(scene, 128, 128));
		Assert.Equal(Yellow, Texel(scene, 384, 128));
		Assert.Equal(Red, Texel(scene, 128, 384));
		Assert.Equal(Green, Texel(scene, 384, 384));
		// The raw pixel array, indexed as row 384 and column 384 of a 512-wide texture, agrees
		// with the lookup.
		Assert.Equal(Green, tex.GetPixels32()[384 * 512 + 384]);
	}

	[Fact]
	public void ACornerOffTheScreenStopsTheCapture()
	{
		Scene scene = WithPage();
		scene.Target.SetStatus(TrackableBehaviour.Status.TRACKED);
		// Moving 2 units right puts the page's left edge at viewport x = 0.5 − 4 / 7.7 ≈ −0.02,
		// just off the screen.
		scene.ARCamera.transform.position = new Vector3(2f, 5f, 0f);
		scene.Wait(5f);
		Assert.Equal("tracked yes, captured no, cue red, toolbar hidden, focus FOCUS_MODE_CONTINUOUSAUTO", scene.Status());
	}

	[Fact]
	public void LosingThePageHidesItAndTheNextCaptureMakesANewTexture()
	{
		Scene scene = Captured();
		Texture2D first = scene.Control.extractedTex;
		scene.Target.SetStatus(TrackableBehaviour.Status.NOT_FOUND);
		// The implicit bool conversion is false for a destroyed object, so losing the page
		// destroyed the first texture.
		Assert.False(first);
		Assert.False(scene.Control.isTracked);
		Assert.False(scene.Model.GetComponent<Renderer>().enabled);
		scene.Target.SetStatus(TrackableBehaviour.Status.TRACKED);
		Assert.True(scene.Model.GetComponent<Renderer>().enabled);
		scene.Wait(2.5f);
		Assert.True(scene.Control.isTracked);
		Assert.NotSame(first, scene.Control.extractedTex);
		Assert.Same(scene.Control.extractedTex, scene.ModelMaterial.mainTexture);
	}

	[Fact]
	public void ForgetHidesTheToolbarAndCapturesAgain()
	{
		Scene scene = Captured();
		scene.Control.forgetParam();
		Assert.Equal("tracked yes, captured no, cue hidden, toolbar hidden, focus FOCUS_MODE_CONTINUOUSAUTO", scene.Status());
		// 2.2 s (66 frames) is enough for the capture to happen again.
		scene.Wait(2.2f);
		Assert.Equal("tracked yes, captured yes, cue hidden, toolbar shown, focus FOCUS_MODE_CONTINUOUSAUTO", scene.Status());
	}

	[Fact]
	public void AverageColorOverTwoQuartersIsTheirMean()
	{
		Scene scene = Captured();
		Color32 c = new Color32();
		// The point (0.5, 0.25) lies on the blue–yellow border in the lower half; blue and yellow
		// average 127.5 in every channel.
		Assert.True(scene.Control.GetAverageColorFromExtractedTextureNorm(0.5f, 0.25f, 101, ref c));
		// Blue and yellow: 127.5 in each channel, give or take one texel of the 101.
		Assert.InRange(c.r, 124, 131);
		Assert.InRange(c.g, 124, 131);
		Assert.InRange(c.b, 124, 131);
		c = new Color32(1, 2, 3, 4);
		// At the right edge the call must fail and leave the ref colour exactly as it was.
		Assert.False(scene.Control.GetAverageColorFromExtractedTextureNorm(1f, 0.5f, 3, ref c));
		Assert.Equal(new Color32(1, 2, 3, 4), c);
	}

	[Fact]
	public void AfterAPauseTheFrameFormatIsSentAgain()
	{
		Scene scene = WithPage();
		scene.Pause();
		// Before Vuforia's next update the camera gives no frame in the format.
		Assert.False(scene.Manager.VideoFrame.GrabPixelData().Valid);
		Player.RunFrame(1f / 30f);
		Assert.True(scene.Manager.VideoFrame.GrabPixelData().Valid);
		scene.Target.SetStatus(TrackableBehaviour.Status.TRACKED);
		scene.Wait(2.5f);
		Assert.True(scene.Control.isTracked);
	}

	[Fact]
	public void ATapFocusesOnceThenContinuousAgain()
	{
		Scene scene = new Scene();
		// The Scene constructor ran one frame, which started the camera and set continuous focus.
		Assert.Equal(CameraDevice.FocusMode.FOCUS_MODE_CONTINUOUSAUTO, CameraDevice.Instance.CurrentFocusMode);
		Input.Tap();
		// The queued tap is seen in this frame.
		Player.RunFrame(1f / 30f);
		Assert.Equal(CameraDevice.FocusMode.FOCUS_MODE_TRIGGERAUTO, CameraDevice.Instance.CurrentFocusMode);
		scene.Wait(1.1f);
		Assert.Equal(CameraDevice.FocusMode.FOCUS_MODE_CONTINUOUSAUTO, CameraDevice.Instance.CurrentFocusMode);
		// A device without continuous autofocus: DoFocus falls back to a single autofocus.
		CameraDevice.Instance.SupportedFocusModes.Remove(CameraDevice.FocusMode.FOCUS_MODE_CONTINUOUSAUTO);
		scene.Manager.VideoFrame.DoFocus();
		Assert.Equal(CameraDevice.FocusMode.FOCUS_MODE_TRIGGERAUTO, CameraDevice.Instance.CurrentFocusMode);
	}

	[Theory]
	[InlineData(0.5f, true)]
	[InlineData(1.5f, false)]
	public void EscapeTwiceWithinASecondQuits(float gap, bool quits)
	{
		Scene scene = new Scene();
		Input.PressKey(KeyCode.Escape);
		// A key press shows in the next frame, so the presses are round(gap × 30) frames apart: 15
		// frames quits, 45 do not.
		scene.Wait(gap);
		Input.PressKey(KeyCode.Escape);
		scene.Wait(0.1f);
		Assert.Equal(quits, Application.quitRequested);
	}

	[Fact]
	public void TheVideoIsFittedToAWiderScreen()
	{
		Scene scene = WithPage();
		// The screen is widened after the scene starts, so the 640 × 480 picture is fitted to 800
		// × 480.
		Screen.width = 800;
		MyVideoControl video = scene.Manager.VideoFrame;
		Assert.True(video.GrabPixelData().Valid);
		Assert.Equal(1f, video.VideoXScale);
		// The expected numbers agree with 4:3 over 5:3, which is 0.8, and with 0.5 + 0.5 × 0.8 =
		// 0.9 for the top middle point.
		Assert.Equal(0.8f, video.VideoYScale, 4);
		Vector3 p = video.AdjustPoint(new Vector3(0.5f, 1f, 0f));
		Assert.Equal(0.5f, p.x, 4);
		Assert.Equal(0.9f, p.y, 4);
	}

	[Fact]
	public void TheEditorCapturesAGrayscaleFrame()
	{
		Application.isEditor = true;
		try
		{
			Scene scene = Captured();
			// Grey from red is round(0.299 × 255) = 76, and from blue, round(0.114 × 255) = 29.
			Assert.Equal(new Color32(76, 76, 76, 255), Texel(scene, 128, 384));
			Assert.Equal(new Color32(29, 29, 29, 255), Texel(scene, 128, 128));
		}
		finally
		{
			// isEditor is global, so it is reset for the tests that follow.
			Application.isEditor = false;
		}
	}
}
