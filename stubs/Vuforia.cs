// Stand-in for the Vuforia AR SDK and the phone's camera (namespace Vuforia): not Vuforia itself, only
// the members that the scripts in src/, the start (example/) and the tests call. The host gives the
// camera its picture (SetFrame) and tells a trackable what the tracker sees (SetStatus).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Vuforia
{
	public class CameraDevice
	{
		public enum FocusMode
		{
			FOCUS_MODE_NORMAL,
			FOCUS_MODE_TRIGGERAUTO,
			FOCUS_MODE_CONTINUOUSAUTO,
			FOCUS_MODE_INFINITY,
			FOCUS_MODE_MACRO
		}

		readonly HashSet<Image.PIXEL_FORMAT> formats = new HashSet<Image.PIXEL_FORMAT>();
		int frameWidth, frameHeight;
		byte[] frameRgb;

		public static CameraDevice Instance { get; private set; } = new CameraDevice();

		// Stand-in only: a new device, for a fresh start of the app.
		public static void Reset()
		{
			Instance = new CameraDevice();
		}

		public bool Started { get; internal set; }

		// Stand-in only: the focus modes this device has (all by default), and the one last set.
		public List<FocusMode> SupportedFocusModes { get; } = Enum.GetValues(typeof(FocusMode)).Cast<FocusMode>().ToList();

		public FocusMode CurrentFocusMode { get; private set; }

		// Stand-in only: the camera's picture from now on, RGB bytes with the top row first.
		public void SetFrame(int width, int height, byte[] rgb)
		{
			frameWidth = width;
			frameHeight = height;
			frameRgb = rgb;
		}

		// Stand-in only: the camera restarts, as on a pause and resume of the app, and forgets the formats.
		public void Restart()
		{
			formats.Clear();
		}

		public bool SetFocusMode(FocusMode mode)
		{
			if (!Started || !SupportedFocusModes.Contains(mode))
			{
				return false;
			}
			CurrentFocusMode = mode;
			return true;
		}

		public void SetFrameFormat(Image.PIXEL_FORMAT format, bool enabled)
		{
			if (enabled)
			{
				formats.Add(format);
			}
			else
			{
				formats.Remove(format);
			}
		}

		public Image GetCameraImage(Image.PIXEL_FORMAT format)
		{
			if (!Started || !formats.Contains(format) || frameRgb == null)
			{
				return null;
			}
			if (format != Image.PIXEL_FORMAT.GRAYSCALE)
			{
				return new Image { PixelFormat = format, Width = frameWidth, Height = frameHeight, Stride = frameWidth * 3, Pixels = (byte[])frameRgb.Clone() };
			}
			byte[] gray = new byte[frameWidth * frameHeight];
			for (int i = 0; i < gray.Length; i++)
			{
				gray[i] = (byte)Math.Round(0.299 * frameRgb[i * 3] + 0.587 * frameRgb[i * 3 + 1] + 0.114 * frameRgb[i * 3 + 2]);
			}
			return new Image { PixelFormat = format, Width = frameWidth, Height = frameHeight, Stride = frameWidth, Pixels = gray };
		}
	}

	// A camera frame: rows top first, Stride bytes a row.
	public class Image
	{
		public enum PIXEL_FORMAT
		{
			UNKNOWN_FORMAT,
			RGB888,
			GRAYSCALE
		}

		public PIXEL_FORMAT PixelFormat { get; set; }

		public int Width { get; set; }

		public int Height { get; set; }

		public int Stride { get; set; }

		public byte[] Pixels { get; set; }
	}

	public interface ITrackableEventHandler
	{
		void OnTrackableStateChanged(TrackableBehaviour.Status previousStatus, TrackableBehaviour.Status newStatus);
	}

	public interface ITrackerEventHandler
	{
		void OnInitialized();

		void OnTrackablesUpdated();
	}

	public class TrackableBehaviour : MonoBehaviour
	{
		public enum Status
		{
			UNKNOWN,
			UNDEFINED,
			NOT_FOUND,
			DETECTED,
			TRACKED,
			EXTENDED_TRACKED
		}

		readonly List<ITrackableEventHandler> handlers = new List<ITrackableEventHandler>();

		public Status CurrentStatus { get; private set; } = Status.NOT_FOUND;

		public void RegisterTrackableEventHandler(ITrackableEventHandler handler)
		{
			handlers.Add(handler);
		}

		// Stand-in only: what the tracker now sees of this trackable.
		public void SetStatus(Status status)
		{
			Status previous = CurrentStatus;
			CurrentStatus = status;
			foreach (ITrackableEventHandler handler in handlers.ToList())
			{
				handler.OnTrackableStateChanged(previous, status);
			}
		}
	}

	public class ImageTarget
	{
	}

	public class ImageTargetBehaviour : TrackableBehaviour
	{
		// Stand-in only: the printed page's width by height, in scene units.
		public Vector2 Size { get; set; }

		public ImageTarget ImageTarget { get; } = new ImageTarget();

		public Vector2 GetSize()
		{
			return Size;
		}
	}

	public class VuforiaBehaviour : MonoBehaviour
	{
		public event Action StartEvent;
		public event Action UpdateEvent;

		// The camera starts on the first frame; every frame then reports the trackables updated.
		void Update()
		{
			if (!CameraDevice.Instance.Started)
			{
				CameraDevice.Instance.Started = true;
				StartEvent?.Invoke();
			}
			UpdateEvent?.Invoke();
		}
	}
}
