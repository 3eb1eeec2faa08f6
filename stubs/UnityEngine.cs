// Stand-in for the Unity engine (namespace UnityEngine): not Unity itself, only the members that the
// scripts in src/, the start (example/) and the tests call. It keeps a list of live objects, runs one
// frame at a time when the host asks (Player.RunFrame) and projects the world through a simple
// camera that looks straight down. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	// Stand-in only: what the host calls in place of Unity's player loop.
	public static class Player
	{
		internal static readonly List<GameObject> live = new List<GameObject>();
		static readonly List<(MonoBehaviour owner, IEnumerator routine, float resumeAt)> routines = new List<(MonoBehaviour, IEnumerator, float)>();
		static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();

		// Forgets every object, the time, the input and a request to quit, as a fresh start of the app.
		public static void Reset()
		{
			live.Clear();
			routines.Clear();
			started.Clear();
			Camera.main = null;
			Time.time = Time.deltaTime = 0f;
			Input.Reset();
			Application.quitRequested = false;
		}

		// Runs one frame of the given length: Start for new behaviours, then Update, then the coroutines.
		public static void RunFrame(float seconds)
		{
			Time.deltaTime = seconds;
			Time.time += seconds;
			Input.BeginFrame();
			foreach (MonoBehaviour b in Behaviours().ToList())
			{
				if (started.Add(b))
				{
					Call(b, "Start");
				}
			}
			foreach (MonoBehaviour b in Behaviours().ToList())
			{
				Call(b, "Update");
			}
			foreach (var r in routines.ToList())
			{
				if (r.resumeAt <= Time.time + 1e-4f)
				{
					routines.Remove(r);
					Step(r.owner, r.routine);
				}
			}
			Input.EndFrame();
		}

		// Sends a message such as OnApplicationPause to every behaviour that has the method.
		public static void SendMessage(string method, object value)
		{
			foreach (MonoBehaviour b in Behaviours().ToList())
			{
				MethodInfo m = Find(b, method);
				m?.Invoke(b, m.GetParameters().Length == 1 ? new[] { value } : null);
			}
		}

		internal static void Step(MonoBehaviour owner, IEnumerator routine)
		{
			if (routine.MoveNext())
			{
				float wait = routine.Current is WaitForSeconds w ? w.seconds : 0f;
				routines.Add((owner, routine, Time.time + wait));
			}
		}

		internal static void Call(Component c, string method)
		{
			Find(c, method)?.Invoke(c, null);
		}

		static MethodInfo Find(Component c, string method)
		{
			return c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		}

		static IEnumerable<MonoBehaviour> Behaviours()
		{
			return live.SelectMany(g => g.components).OfType<MonoBehaviour>();
		}
	}

	public class Object
	{
		public string name;
		bool destroyed;

		// As in Unity, a destroyed object counts as false from then on.
		public static implicit operator bool(Object obj)
		{
			return obj is not null && !obj.destroyed;
		}

		public static void Destroy(Object obj)
		{
			if (obj is not null)
			{
				obj.destroyed = true;
			}
		}

		public static Object FindObjectOfType(Type type)
		{
			return Player.live.SelectMany(g => g.components).FirstOrDefault(type.IsInstanceOfType);
		}
	}

	public class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();

		public GameObject(string name)
		{
			this.name = name;
			transform = new Transform { gameObject = this };
			Player.live.Add(this);
		}

		public Transform transform { get; }

		public int layer { get; set; }

		public bool activeSelf { get; } = true;

		public T AddComponent<T>() where T : Component, new()
		{
			return (T)AddComponent(typeof(T));
		}

		Component AddComponent(Type type)
		{
			foreach (RequireComponent required in type.GetCustomAttributes<RequireComponent>(true))
			{
				if (GetComponent(required.type) == null)
				{
					AddComponent(required.type);
				}
			}
			Component c = (Component)Activator.CreateInstance(type);
			c.gameObject = this;
			components.Add(c);
			Player.Call(c, "Awake");
			return c;
		}

		public T GetComponent<T>() where T : Component
		{
			return (T)GetComponent(typeof(T));
		}

		Component GetComponent(Type type)
		{
			return components.FirstOrDefault(type.IsInstanceOfType);
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		public Transform transform => gameObject.transform;

		public new string name => gameObject.name;

		public T GetComponent<T>() where T : Component
		{
			return gameObject.GetComponent<T>();
		}

		// This component's own object and all its descendants.
		public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
		{
			return Tree(transform).SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
		}

		static IEnumerable<Transform> Tree(Transform t)
		{
			return new[] { t }.Concat(t.children.SelectMany(Tree));
		}
	}

	public class Transform : Component, IEnumerable
	{
		internal readonly List<Transform> children = new List<Transform>();
		Transform parentTransform;

		public Transform parent
		{
			get { return parentTransform; }
			set
			{
				parentTransform?.children.Remove(this);
				parentTransform = value;
				value?.children.Add(this);
			}
		}

		public Vector3 localPosition { get; set; }

		public Vector3 localScale { get; set; } = Vector3.one;

		// World position; the parents' scale applies to the local position (there is no rotation).
		public Vector3 position
		{
			get { return parent == null ? localPosition : parent.position + Scale(parent.lossyScale, localPosition); }
			set { localPosition = parent == null ? value : Scale(Inverse(parent.lossyScale), value - parent.position); }
		}

		Vector3 lossyScale => parent == null ? localScale : Scale(parent.lossyScale, localScale);

		static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

		static Vector3 Inverse(Vector3 a) => new Vector3(1f / a.x, 1f / a.y, 1f / a.z);

		public int childCount => children.Count;

		public IEnumerator GetEnumerator()
		{
			return children.ToList().GetEnumerator();
		}
	}

	public class Behaviour : Component
	{
	}

	public class MonoBehaviour : Behaviour
	{
		// Runs the routine to its first yield now; the frame loop resumes it.
		public void StartCoroutine(IEnumerator routine)
		{
			Player.Step(this, routine);
		}
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class RequireComponent : Attribute
	{
		public readonly Type type;

		public RequireComponent(Type type)
		{
			this.type = type;
		}
	}

	public class WaitForSeconds
	{
		internal readonly float seconds;

		public WaitForSeconds(float seconds)
		{
			this.seconds = seconds;
		}
	}

	// Looks straight down (-y) from its position, with +x right and +z up on the screen.
	public class Camera : Behaviour
	{
		public static Camera main { get; internal set; }

		public float fieldOfView = 60f;
		public float nearClipPlane = 0.3f;
		public float farClipPlane = 1000f;

		void Awake()
		{
			main = main ?? this;
		}

		// x and y run 0..1 across the view from the bottom left; z is the distance in front of the camera.
		public Vector3 WorldToViewportPoint(Vector3 p)
		{
			Vector3 d = p - transform.position;
			float depth = -d.y;
			float half = depth * (float)Math.Tan(fieldOfView * Math.PI / 360.0);
			float aspect = (float)Screen.width / Screen.height;
			return new Vector3(0.5f + d.x / (2f * half * aspect), 0.5f + d.z / (2f * half), depth);
		}

		public Vector3 WorldToScreenPoint(Vector3 p)
		{
			Vector3 v = WorldToViewportPoint(p);
			return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
		}
	}

	public static class Screen
	{
		public static int width;
		public static int height;
	}

	public static class Time
	{
		public static float deltaTime { get; internal set; }

		public static float time { get; internal set; }
	}

	public enum KeyCode
	{
		None,
		Escape
	}

	public enum DeviceOrientation
	{
		Unknown,
		Portrait,
		LandscapeLeft,
		LandscapeRight
	}

	public static class Input
	{
		static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
		static bool tapped, touchDown;

		public static DeviceOrientation deviceOrientation { get; set; }

		// Stand-in only: the host presses a key, or touches the screen, for the next frame.
		public static void PressKey(KeyCode key)
		{
			pressed.Add(key);
		}

		public static void Tap()
		{
			tapped = true;
		}

		public static bool GetKeyDown(KeyCode key)
		{
			return down.Contains(key);
		}

		public static bool GetMouseButtonDown(int button)
		{
			return button == 0 && touchDown;
		}

		internal static void BeginFrame()
		{
			down.UnionWith(pressed);
			pressed.Clear();
			touchDown = tapped;
			tapped = false;
		}

		internal static void EndFrame()
		{
			down.Clear();
			touchDown = false;
		}

		internal static void Reset()
		{
			pressed.Clear();
			EndFrame();
			tapped = false;
			deviceOrientation = DeviceOrientation.Unknown;
		}
	}

	public static class Application
	{
		public static bool isEditor { get; set; }

		// Stand-in only: set when the app has asked to quit, for the host to read.
		public static bool quitRequested { get; internal set; }

		public static string persistentDataPath => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

		public static void Quit()
		{
			quitRequested = true;
		}
	}

	public static class Debug
	{
		public static void Log(object message)
		{
			Console.WriteLine(message);
		}

		public static void LogError(object message)
		{
			Console.Error.WriteLine(message);
		}
	}

	public static class Mathf
	{
		public static float Abs(float f)
		{
			return Math.Abs(f);
		}
	}

	public struct Vector2
	{
		public float x, y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 zero => new Vector3(0f, 0f, 0f);

		public static Vector3 one => new Vector3(1f, 1f, 1f);

		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

		public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);

		public static Vector3 operator /(Vector3 a, float f) => new Vector3(a.x / f, a.y / f, a.z / f);
	}

	public struct Color
	{
		public float r, g, b, a;

		public Color(float r, float g, float b, float a)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}
	}

	public struct Color32
	{
		public byte r, g, b, a;

		public Color32(byte r, byte g, byte b, byte a)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}
	}

	public class Material : Object
	{
		public Color color;
		public Texture2D mainTexture;

		public Material()
		{
		}

		public Material(Material source)
		{
			name = source.name;
			color = source.color;
			mainTexture = source.mainTexture;
		}
	}

	public enum TextureFormat
	{
		RGB24
	}

	public enum FilterMode
	{
		Point,
		Bilinear,
		Trilinear
	}

	public enum TextureWrapMode
	{
		Repeat,
		Clamp
	}

	// Row 0 of the pixels is the bottom of the texture.
	public class Texture2D : Object
	{
		Color32[] pixels;

		public Texture2D(int width, int height, TextureFormat format, bool mipChain)
		{
			this.width = width;
			this.height = height;
			pixels = new Color32[width * height];
		}

		public int width { get; }

		public int height { get; }

		public FilterMode filterMode { get; set; }

		public TextureWrapMode wrapMode { get; set; }

		public void SetPixels32(Color32[] colors)
		{
			pixels = (Color32[])colors.Clone();
		}

		public Color32[] GetPixels32()
		{
			return (Color32[])pixels.Clone();
		}

		public void Apply()
		{
		}
	}

	public class Mesh : Object
	{
		public Vector3[] vertices;
		public Vector2[] uv;
		public int[] triangles;

		public void RecalculateNormals()
		{
		}

		public void RecalculateBounds()
		{
		}
	}

	public class Renderer : Component
	{
		Material shared;
		bool ownCopy;

		public bool enabled { get; set; } = true;

		// As in Unity: reading it gives this renderer its own copy of the material the first time.
		public Material material
		{
			get
			{
				if (!ownCopy && shared != null)
				{
					shared = new Material(shared);
					ownCopy = true;
				}
				return shared;
			}
			set
			{
				shared = value;
				ownCopy = false;
			}
		}
	}

	public class MeshRenderer : Renderer
	{
	}

	public class MeshFilter : Component
	{
		public Mesh mesh { get; set; }

		public Mesh sharedMesh => mesh;
	}

	public class Collider : Component
	{
	}
}
