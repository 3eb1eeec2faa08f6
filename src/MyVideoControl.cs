/*
 * Sets up the Vuforia camera for pixel reads and turns a captured frame into screen-fit scale
 * factors. Start picks the frame format, hooks the Vuforia start and update events, and tries
 * continuous autofocus, with DoFocus as the fallback. Each update calls RegisterFormat, which sets
 * the format only once until RefreshFormat clears the flag, as an application pause does.
 * GrabPixelData copies the current camera image and, when it is valid, stores the video size and
 * the scales that AdjustPoint applies.
 */
using UnityEngine;
using Vuforia;

public class MyVideoControl : MonoBehaviour, ITrackerEventHandler
{
	public float VideoHeight { get; private set; }

	public float VideoWidth { get; private set; }

	public float VideoXScale { get; private set; }

	public float VideoYScale { get; private set; }

	/// <summary>
	/// Scales the distance from the centre 0.5; with VideoYScale 0.8, y 0 maps to 0.5 - 0.5 * 0.8 =
	/// 0.1, while z is passed through unchanged.
	/// </summary>
	public Vector3 AdjustPoint(Vector3 pnt)
	{
		float offsetX = 0.5f - pnt.x;
		float offsetY = 0.5f - pnt.y;
		return new Vector3(0.5f - offsetX * VideoXScale, 0.5f - offsetY * VideoYScale, pnt.z);
	}

	public void DoFocus()
	{
		// Acts only when continuous autofocus was refused, trying trigger-auto focus first and
		// then the device's normal mode.
		if (!supportsAutoFocus)
		{
			if (CameraDevice.Instance.SetFocusMode(CameraDevice.FocusMode.FOCUS_MODE_TRIGGERAUTO))
			{
				Debug.Log("Single auto focus triggered");
			}
			else if (CameraDevice.Instance.SetFocusMode(CameraDevice.FocusMode.FOCUS_MODE_NORMAL))
			{
				Debug.Log("Using device default focus mode");
			}
			else
			{
				Debug.Log("Could not set camera focus mode");
			}
		}
	}

	public MyPixelData GrabPixelData()
	{
		MyPixelData myPixelData = new MyPixelData();
		Image cameraImage = CameraDevice.Instance.GetCameraImage(pixelFormat);
		myPixelData.CopyImage(cameraImage);
		if (myPixelData.Valid)
		{
			VideoWidth = myPixelData.Width;
			VideoHeight = myPixelData.Height;
			// Fits the video to the screen by aspect. For a 800x480 screen and a 640x480 video:
			// widthAtScreenHeight is 640, which is not above 800, and heightAtScreenWidth is 600,
			// so VideoYScale is 480/600 = 0.8.
			float widthAtScreenHeight = Screen.height * myPixelData.AspectRatio;
			float heightAtScreenWidth = Screen.width / myPixelData.AspectRatio;
			if (widthAtScreenHeight > Screen.width)
			{
				VideoYScale = 1f;
				VideoXScale = Screen.width / widthAtScreenHeight;
			}
			else
			{
				VideoXScale = 1f;
				VideoYScale = Screen.height / heightAtScreenWidth;
			}
		}
		return myPixelData;
	}

	public void OnApplicationPause()
	{
		RefreshFormat();
	}

	public void OnInitialized()
	{
	}

	public void OnTrackablesUpdated()
	{
		RegisterFormat();
	}

	public void RefreshFormat()
	{
		formatRegistered = false;
	}

	public void RegisterFormat()
	{
		if (!formatRegistered)
		{
			// The format request is switched off and then on again before the flag is set.
			CameraDevice.Instance.SetFrameFormat(pixelFormat, false);
			CameraDevice.Instance.SetFrameFormat(pixelFormat, true);
			formatRegistered = true;
			Debug.Log("Frame format set to " + pixelFormat);
		}
	}

	private void Start()
	{
		// The editor gets grayscale frames, while a device gets RGB888.
		if (Application.isEditor)
		{
			pixelFormat = Image.PIXEL_FORMAT.GRAYSCALE;
		}
		else
		{
			pixelFormat = Image.PIXEL_FORMAT.RGB888;
		}
		// A VuforiaBehaviour must exist in the scene, because the event hookups below dereference
		// the result.
		qcarBehaviour = (VuforiaBehaviour)FindObjectOfType(typeof(VuforiaBehaviour));
		qcarBehaviour.StartEvent += OnVuforiaStarted;
		qcarBehaviour.UpdateEvent += OnTrackablesUpdated;
		supportsAutoFocus = CameraDevice.Instance.SetFocusMode(CameraDevice.FocusMode.FOCUS_MODE_CONTINUOUSAUTO);
		Debug.Log("Auto focus supported: " + supportsAutoFocus);
		DoFocus();
	}

	private void OnVuforiaStarted()
	{
		CameraDevice.Instance.SetFocusMode(CameraDevice.FocusMode.FOCUS_MODE_CONTINUOUSAUTO);
	}

	private bool formatRegistered;

	private Image.PIXEL_FORMAT pixelFormat;

	private VuforiaBehaviour qcarBehaviour;

	private bool supportsAutoFocus;
}
