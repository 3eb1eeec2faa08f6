/*
 * Keeps the device camera focused and quits the app on a double Escape, while an image-target
 * handler turns the camera's view of that target into a texture. Manager sets continuous
 * autofocus, runs a one-second focus on each tap and exposes the MyVideoControl that supplies
 * frames. ImageColorControl reacts to its target's tracking events and shows a quad over the
 * target while it is tracked. Once all four corners have stayed on screen and steady for two
 * seconds, it samples the frame across the target into a 512x512 texture for the configured
 * materials. Losing tracking discards that texture, so each new detection needs a fresh capture.
 */
using UnityEngine;
using System.Collections;
using Vuforia;

[RequireComponent(typeof(MyVideoControl))]
public class Manager : MonoBehaviour
{
	
	private bool isAutoFocus = false;
	/// <summary>
	/// Each press starts its own resetTimes coroutine, which zeroes the count one second later, so
	/// a second press within a second of the first one quits.
	/// </summary>
	private int escapeTimes = 0;

	public MyVideoControl VideoFrame { get; private set; } // our video frame grabbing component


	void Awake ()
	{
		VideoFrame = GetComponent<MyVideoControl>();
		if (VideoFrame == null) { // check that the component has been found
			Debug.LogError("Could not locate Video Frame Access object");
		}
	}

	void Update ()
	{
		// Retried every frame until SetFocusMode reports success, then not again.
		if (!isAutoFocus) {
			if (gameObject.activeSelf) {
				if (CameraDevice.Instance.SetFocusMode (CameraDevice.FocusMode.FOCUS_MODE_CONTINUOUSAUTO)) {
					isAutoFocus = true;
				}
			}
		}
		if(Input.GetMouseButtonDown(0)){
			StartCoroutine (singleFocus ());
		}
		if (Input.GetKeyDown (KeyCode.Escape)) {
			escapeTimes++;
			StartCoroutine (resetTimes ());
			if (escapeTimes > 1) {
				Application.Quit ();
			}
		}
	}

	IEnumerator resetTimes ()
	{
		yield return new WaitForSeconds (1.0f);
		escapeTimes = 0;
	}

	/// <summary>
	/// Triggers a single focus, waits one second, then restores continuous mode. Taps during that
	/// second start overlapping coroutines, and each restores continuous mode after its own second.
	/// </summary>
	IEnumerator singleFocus ()
	{
		CameraDevice.Instance.SetFocusMode (CameraDevice.FocusMode.FOCUS_MODE_TRIGGERAUTO);
		yield return new WaitForSeconds (1.0f);
		CameraDevice.Instance.SetFocusMode (CameraDevice.FocusMode.FOCUS_MODE_CONTINUOUSAUTO);
	}
}


public class ImageColorControl : MonoBehaviour, ITrackableEventHandler
{

	/// <summary>
	/// Countdown in seconds for the steady-view check in Update. It is reset to durationTime
	/// whenever the view is unsteady, the page is lost or a capture succeeds.
	/// </summary>
	private float internalTime = 2.0f;
	private float durationTime = 2.0f;
	private float activationTime;

	public GameObject captureCueGameObject;
	public GameObject targetObj;
	/// <summary>
	/// World-space corners, set once in Start from the target's position at that moment. Update
	/// refreshes only their viewport points.
	/// </summary>
	CornerPoint[] cornerPoints;
	/// <summary>
	/// Row-major 512x512 buffer (index y * width + x) filled by GrabTexture and read by the colour
	/// lookups. Texels the frame did not cover keep their previous value.
	/// </summary>
	private Color32[] extractedPixels;

	private int currentPoint = 0;
	public Texture2D extractedTex;
	public Material[] materialsToTexture;
	public Mesh[] meshesToColor;
	public string pageCode;
	public string pageName;
	public ImageTarget target;
	public Vector3 targetCenter;
	public float targetHeight;
	public float targetWidth;
	public Vector3 TargetUp, TargetRight, TargetBottomLeft;

	public Texture2D thumbSpriteTex;
	float timeCaptureBecameOK;
	float timeHasBeenOK;

	public Manager Manager;
	private TrackableBehaviour PageTrackableBehaviour;

	private readonly static Color CueColorNotOK = new Color (1f, 0f, 0f, 0.3f);
	private readonly static Color CueColorOK = new Color (0f, 1f, 1f, 0.3f);
	private static readonly int EXTRACTED_TEXTURE_Height = 512;
	private static readonly int EXTRACTED_TEXTURE_Width = 512;
	private static int extractedTexHeight = EXTRACTED_TEXTURE_Height;
	private static int extractedTexWidth = EXTRACTED_TEXTURE_Width;
	public bool isTracked = false;

	public bool isVisible = false;
	public bool PageTracked = false;
	private float xlastValue = 0;
	private bool isShowTex = false;
	public Material exTexMateril;
	public Material touMingMateria;

	void OnGUI ()
	{
	}

	void Start ()
	{
		PageTrackableBehaviour = GetComponent<TrackableBehaviour> ();
		if (PageTrackableBehaviour == null) { // check that the component has been found
			Debug.LogError ("No trackable behaviour on page " + pageName);
		}
		// register this instance as the trackable event handler
		PageTrackableBehaviour.RegisterTrackableEventHandler (this);
		target = (PageTrackableBehaviour as ImageTargetBehaviour).ImageTarget;

		targetWidth = (PageTrackableBehaviour as ImageTargetBehaviour).GetSize ().x;
		targetHeight = (PageTrackableBehaviour as ImageTargetBehaviour).GetSize ().y;

		targetCenter = PageTrackableBehaviour.transform.position;
		// The target lies in local X and Z with Y up. These vectors describe the cue quad from its
		// bottom-left corner.
		TargetBottomLeft = new Vector3 (-targetWidth / 2.0f, 0, -targetHeight / 2.0f);
		TargetRight = new Vector3 (targetWidth, 0, 0);
		TargetUp = new Vector3 (0, 0, targetHeight);

		cornerPoints = new CornerPoint[4];
		CreateCaptureCue ();
		for (int i = 0; i < 4; i++) {
			cornerPoints [i] = new CornerPoint ();
		}
		// note: corners are labeled clockwise, beginning with the bottom left corner
		cornerPoints [0].Position = targetCenter + new Vector3 (-targetWidth / 2.0f, 0.0f, -targetHeight / 2.0f);
		cornerPoints [1].Position = targetCenter + new Vector3 (-targetWidth / 2.0f, 0.0f, targetHeight / 2.0f);
		cornerPoints [2].Position = targetCenter + new Vector3 (targetWidth / 2.0f, 0.0f, targetHeight / 2.0f);
		cornerPoints [3].Position = targetCenter + new Vector3 (targetWidth / 2.0f, 0.0f, -targetHeight / 2.0f);

		extractedPixels = new Color32[extractedTexWidth * extractedTexHeight];
		

		// Starts in the lost state, so content is hidden and no texture is held until the target
		// is reported.
		OnTrackingLost ();
		setToolBarObjVisible (targetObj, false);
	}

	private void CreateCaptureCue ()
	{
		float referenceObjectScale = transform.localScale.x;
		captureCueGameObject = new GameObject ("Capture Cue [" + this.name + "]");
		captureCueGameObject.transform.parent = this.gameObject.transform;
		// Dividing by the X scale turns world sizes into local units. For example, a 0.2-wide
		// target under scale 0.5 gives a local width of 0.4.
		captureCueGameObject.transform.localPosition = TargetBottomLeft / referenceObjectScale;
		captureCueGameObject.transform.localScale = Vector3.one;
		MeshRenderer mr = captureCueGameObject.AddComponent<MeshRenderer> ();
		mr.material = touMingMateria;
		MeshFilter mf = captureCueGameObject.AddComponent<MeshFilter> ();
		mf.mesh = new Mesh ();
		Mesh m = mf.sharedMesh;
		m.vertices = new Vector3[] {
			Vector3.zero,
			TargetRight  / referenceObjectScale,
			TargetRight / referenceObjectScale + TargetUp / referenceObjectScale,
			TargetUp / referenceObjectScale,
		};
		m.uv = new Vector2[] {
			new Vector2 (0f, 0f),
			new Vector2 (1f, 0f),
			new Vector2 (1f, 1f),
			new Vector2 (0f, 1f),
		};
		// Vertices run bottom-left, bottom-right, top-right, top-left. The winding decides which
		// side of the quad faces the camera.
		m.triangles = new int[] {
			0, 2, 1,
			0, 3, 2
		};
		m.RecalculateNormals ();
		m.RecalculateBounds ();
		SetCueVisible (false);
	}

	void Update ()
	{
		for (int i = 0; i < 4; i++) {
			cornerPoints [i].vpPoint = Camera.main.WorldToViewportPoint (cornerPoints [i].Position);
			cornerPoints [i].onScreen = PageTracked && isCornerPointVisible (i);
		}

		if (PageTracked) {
   			if (!isTracked) {
				
				SetCueVisible (true);
				// The screen x of the bottom-left corner is the steadiness probe and must move
				// less than 20 pixels per frame. Right after tracking is found, xlastValue is 0,
				// so that first frame passes only if the corner is within 20 pixels of the left
				// edge.
				var targetPos = Camera.main.WorldToScreenPoint (cornerPoints [0].Position);
				if (areAllCornerPointsVisible () && Mathf.Abs (targetPos.x - xlastValue) < 20f) {
					
					SetCueOK (true);
					// The two seconds must elapse over consecutive steady frames, about 60 frames
					// at 30 fps. One unsteady frame or a failed grab restarts the countdown.
					internalTime -= Time.deltaTime;
					if (internalTime < 0.0f) {
						internalTime = durationTime;
						if (GrabTexture ()) {
							isTracked = true;
							setToolBarObjVisible (targetObj, true);
							SetCueVisible (false);
							exTexMateril.mainTexture = extractedTex;
							// Returning here skips the SetCueVisible (true) and xlastValue update below,
							// so the cue stays hidden once the texture is captured.
							return;
						}
					}
				} else {
					internalTime = durationTime;
					
					SetCueOK (false);
				}
				SetCueVisible (true);
				xlastValue = targetPos.x;
			} else {
				SetCueVisible (false);
			}

		} else {
			internalTime = durationTime;
			xlastValue = 0;
			SetCueVisible (false);
		}
	}

	public bool GetAverageColorFromExtractedTextureNorm (float nx, float ny, int windowSize, ref Color32 color)
	{
		// Truncates to a texel index. nx = 0.5 gives 256, while nx = 1.0 gives 512, which the
		// range check rejects.
		int x = (int)(nx * extractedTexWidth);
		int y = (int)(ny * extractedTexHeight);
		return GetAverageColorFromExtractedTexture (x, y, windowSize, ref color);
	}

	public bool GetAverageColorFromExtractedTexture (int x, int y, int windowSize, ref Color32 color)
	{
		// The same checks and log lines as GetColorFromExtractedTexture, then the mean over the
		// windowSize-wide square centred on (x, y), of the texels inside the texture.
		return GetColorFromExtractedTexture (x, y, ref color) &&
			MyPixelData.AverageColor (extractedPixels, extractedTexWidth, extractedTexHeight, x, y, windowSize, ref color);
	}

	public bool GetColorFromExtractedTexture (int x, int y, ref Color32 color)
	{
		if (extractedPixels == null) {
			Debug.Log ("No extracted pixels, can't get color at " + x + "x" + y);
			return false;
		}
		if (x < 0 || x >= extractedTexWidth ||
			y < 0 || y >= extractedTexHeight) {
			Debug.Log ("Pixel position outside range: " + x + "x" + y);
			return false;
		}
		// For example, (3, 2) reads index 2 * 512 + 3 = 1027.
		color = extractedPixels [y * extractedTexWidth + x];
		return true;
	}

	public string GetTextureSaveDir ()
	{
		return Application.persistentDataPath + "/pages/" + pageCode;
	}

	private bool GrabTexture ()
	{
		/* Grab the camera frame */
		MyPixelData pixels = Manager.VideoFrame.GrabPixelData ();
		if (!pixels.Valid) {
			return false;
		}

		for (int y = 0; y < extractedTexHeight; y++) {
			for (int x = 0; x < extractedTexWidth; x++) {
				// Interpolate point on target's corner points in world space
				float u	= (float)x / (extractedTexWidth - 1);
				float v	= (float)y / (extractedTexHeight - 1);
				Vector3 FramePt	= interpolateTargetSurfaceInWorldSpace(u, v);

				// Adjust point for frame offset
				Vector3 FrameAdjustedPt = Manager.VideoFrame.AdjustPoint(Camera.main.WorldToViewportPoint (FramePt));
				
				// Turn normalised coordinates into texture point
				int pixelX = (int)  (FrameAdjustedPt.x * (pixels.Width - 1));
				int pixelY = (int)  (FrameAdjustedPt.y * (pixels.Height - 1));

				// Skip if we are outside the frame

				if (!pixels.Contains(pixelX,pixelY)) {
					continue; // skip
				}

				pixels.GetPixelAt (
					pixelX, pixelY,
					ref extractedPixels [y * extractedTexWidth + x]);
			}
		}

		// Allocate a texture if we need one
		if (extractedTex == null) {
			// Later grabs reuse this texture until OnTrackingLost destroys it. Apply uploads the
			// pixels and rebuilds the mipmaps.
			extractedTex = new Texture2D (extractedTexWidth, extractedTexHeight, TextureFormat.RGB24, true);
			extractedTex.filterMode = FilterMode.Trilinear;
			extractedTex.wrapMode = TextureWrapMode.Clamp;
		}

		extractedTex.SetPixels32 (extractedPixels);
		extractedTex.Apply ();
		SetMaterialTexture (extractedTex); // assign it to our objects

		return true;
	}

	private void OnTrackingFound ()
	{
		PageTracked = true;
		SetContentEnabled (true);
		if (isTracked) {
			setToolBarObjVisible (targetObj, true);
		}
	}

	private void OnTrackingLost ()
	{
		PageTracked = false;
		SetContentEnabled (false);
		isTracked = false;
		internalTime = durationTime;
		// Dropping the reference makes the next grab allocate a fresh texture, so the old one is
		// destroyed here. Materials show no texture until then.
		if (extractedTex != null) {
			Destroy (extractedTex);
			extractedTex = null;
		}
	}

	private void SetContentEnabled (bool e)
	{
		var rends = GetComponentsInChildren<Renderer>(true);
		var cols = GetComponentsInChildren<Collider>(true);
		foreach(Renderer r in rends) {
			r.enabled = e;
		}
		foreach (Collider c in cols) {
		}
	}

	// Interpolate surface point of target image in world space.
	// Normalised u,v coordinates in range 0..1
	private Vector3 interpolateTargetSurfaceInWorldSpace (float u, float v)
	{
		// Bilinear blend in which v climbs the left edge (corner 0 to 1) and the right edge
		// (corner 3 to 2), and u moves between them. For example, u = 0.5 and v = 0 gives the
		// middle of the bottom edge.
		Vector3 uStart = cornerPoints [0].Position + (cornerPoints [1].Position - cornerPoints [0].Position) * v;
		Vector3 uEnd = cornerPoints [3].Position + (cornerPoints [2].Position - cornerPoints [3].Position) * v;
		return uStart + (uEnd - uStart) * u;
	}

	public bool isCornerPointVisible (int i)
	{
		return i >= 0 && i < 4 && isViewportPointVisible (cornerPoints [i].vpPoint);
	}

	public bool isViewportPointVisible (Vector3 vpPnt)
	{
		// A point behind the camera has a negative z and fails the near-plane test.
		return vpPnt.x >= 0.0f && vpPnt.x <= 1.0f &&
		vpPnt.y >= 0.0f && vpPnt.y <= 1.0f &&
		vpPnt.z >= Camera.main.nearClipPlane && vpPnt.z <= Camera.main.farClipPlane;
	}

	public void SetMaterialTexture (Texture2D tex)
	{
		if (tex != null) {
			foreach (Material mat in materialsToTexture) {
				if (mat != null) {
					mat.mainTexture = tex;
				}
			}
		}
	}
	
	/* Implementation of the ITrackableEventHandler function called when the
     * tracking state changes. */

	public void OnTrackableStateChanged(TrackableBehaviour.Status previousStatus, TrackableBehaviour.Status newStatus)
	{
		// Any other status takes the lost path, which clears the capture flag and the texture.
		if (newStatus == TrackableBehaviour.Status.TRACKED ||
		    newStatus == TrackableBehaviour.Status.EXTENDED_TRACKED ||
		    newStatus == TrackableBehaviour.Status.DETECTED
		)
		{
			OnTrackingFound ();
		} else
		{
			OnTrackingLost ();
		}
	}

	public bool areAllCornerPointsVisible ()
	{
		// All corners must be on the screen
		for (int i = 0; i < 4; i++) {
			if (!isCornerPointVisible (i))
				return false;
		}
		return true;
	}

	private void SetCueOK (bool ok)
	{
		captureCueGameObject.GetComponent<Renderer>().material.color = ok ? CueColorOK : CueColorNotOK;
	}

	private void SetCueVisible (bool visible)
	{
		if (visible) {
			// Layer 0 is Unity's Default layer. Whether layer 8 is drawn depends on the cameras'
			// culling masks.
			captureCueGameObject.layer = 0;
		} else {
			captureCueGameObject.layer = 8;
		}
	}

	/// <summary>
	/// Recurses through the whole hierarchy, so every descendant ends on the same layer as go.
	/// </summary>
	private void setToolBarObjVisible (GameObject go, bool visible)
	{
		if (visible == false) {
			go.layer = 8;
		} else {
			go.layer = 0;
		}
		foreach (Transform child in go.transform) {
			if (child.childCount > 0) {
				setToolBarObjVisible (child.gameObject, visible);
			}
			if (visible == false) {
				child.gameObject.layer = 8;
			} else {
				child.gameObject.layer = 0;
			}
		}
	}

	public void forgetParam ()
	{
		// Leaves the texture in place. While the page stays tracked, Update shows the cue and runs
		// the countdown again, and the next grab reuses the existing texture.
		isTracked = false;
		setToolBarObjVisible (targetObj, false);
		internalTime = durationTime;
	}

	public void showTex ()
	{
		isShowTex = !isShowTex;
	}

	private class CornerPoint
	{
		public Vector3 Position;
		/// <summary>
		/// Viewport position for the current frame, with z as the distance from the camera.
		/// </summary>
		public Vector3 vpPoint;
		public bool onScreen;
	};
	
}
