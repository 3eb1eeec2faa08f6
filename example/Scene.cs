using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Vuforia;

// The scene that the app's Unity scene wires, built in code: the AR camera above a printed page
// whose model gets the captured colours, on a 640x480 screen.
public class Scene
{
	public readonly GameObject ARCamera, Page, Model, Toolbar;
	public readonly Manager Manager;
	public readonly ImageTargetBehaviour Target;
	public readonly ImageColorControl Control;
	public readonly Material ModelMaterial = new Material { name = "model" };

	public Scene()
	{
		Player.Reset();
		CameraDevice.Reset();
		Screen.width = 640;
		Screen.height = 480;
		ARCamera = new GameObject("ARCamera");
		// Seen from 5 units up, the 4 x 3 page fills the middle 52% of the view each way.
		ARCamera.transform.position = new Vector3(0f, 5f, 0f);
		ARCamera.AddComponent<Camera>();
		ARCamera.AddComponent<VuforiaBehaviour>();
		ARCamera.AddComponent<MyVideoControl>();
		Manager = ARCamera.AddComponent<Manager>();

		Page = new GameObject("page");
		Target = Page.AddComponent<ImageTargetBehaviour>();
		Target.Size = new Vector2(4f, 3f);
		Control = Page.AddComponent<ImageColorControl>();
		Control.pageName = "page";
		Control.pageCode = "page1";
		Control.Manager = Manager;
		Control.touMingMateria = new Material { name = "cue", color = new Color(1f, 1f, 1f, 0.3f) };
		Control.exTexMateril = new Material { name = "extracted" };
		Control.materialsToTexture = new[] { ModelMaterial };
		Model = Child(Page, "model");
		Model.GetComponent<Renderer>().material = ModelMaterial;
		Toolbar = Child(Page, "toolbar");
		Child(Toolbar, "button");
		Control.targetObj = Toolbar;
		// The scene's first frame starts the scripts and the camera.
		Player.RunFrame(1f / 30f);
	}

	static GameObject Child(GameObject parent, string name)
	{
		GameObject child = new GameObject(name);
		child.transform.parent = parent.transform;
		child.AddComponent<MeshRenderer>();
		return child;
	}

	// Runs frames of 1/30 s for that long, or until the app asks to quit.
	public void Wait(float seconds)
	{
		for (int i = 0; i < Math.Round(seconds * 30f) && !Application.quitRequested; i++)
		{
			Player.RunFrame(1f / 30f);
		}
	}

	public void Pause()
	{
		Player.SendMessage("OnApplicationPause", true);
		CameraDevice.Instance.Restart();
		Player.SendMessage("OnApplicationPause", false);
	}

	public string Status()
	{
		GameObject cue = Control.captureCueGameObject;
		string cueState = cue == null || cue.layer == 8 ? "hidden" : cue.GetComponent<Renderer>().material.color.r > 0.5f ? "red" : "cyan";
		return "tracked " + Yes(Control.PageTracked) + ", captured " + Yes(Control.isTracked) + ", cue " + cueState
			+ ", toolbar " + (Toolbar.layer == 8 ? "hidden" : "shown") + ", focus " + CameraDevice.Instance.CurrentFocusMode;
	}

	static string Yes(bool b)
	{
		return b ? "yes" : "no";
	}

	// A binary PPM (P6, maxval 255): the camera's picture from now on.
	public static void LoadFrame(string path)
	{
		byte[] data = File.ReadAllBytes(path);
		int pos = 0;
		string[] header = new string[4];
		for (int i = 0; i < 4; i++)
		{
			while (pos < data.Length && (char.IsWhiteSpace((char)data[pos]) || data[pos] == '#'))
			{
				pos = data[pos] == '#' ? Array.IndexOf(data, (byte)'\n', pos) : pos + 1;
				pos = pos < 0 ? data.Length : pos;
			}
			int start = pos;
			while (pos < data.Length && !char.IsWhiteSpace((char)data[pos]))
			{
				pos++;
			}
			header[i] = Encoding.ASCII.GetString(data, start, pos - start);
		}
		int width = int.Parse(header[1]), height = int.Parse(header[2]);
		if (header[0] != "P6" || header[3] != "255" || data.Length - pos - 1 < width * height * 3)
		{
			throw new InvalidDataException(path + " is not a binary PPM with maxval 255");
		}
		CameraDevice.Instance.SetFrame(width, height, data.Skip(pos + 1).Take(width * height * 3).ToArray());
	}

	// Writes the texture that the page's model shows, top row first, as a binary PPM.
	public void SaveTexture(string path)
	{
		Texture2D tex = ModelMaterial.mainTexture;
		if (!tex)
		{
			throw new InvalidOperationException("the page's model shows no texture");
		}
		Color32[] pixels = tex.GetPixels32();
		using (FileStream f = File.Create(path))
		{
			byte[] header = Encoding.ASCII.GetBytes("P6\n" + tex.width + " " + tex.height + "\n255\n");
			f.Write(header, 0, header.Length);
			for (int y = tex.height - 1; y >= 0; y--)
			{
				for (int x = 0; x < tex.width; x++)
				{
					Color32 c = pixels[y * tex.width + x];
					f.Write(new[] { c.r, c.g, c.b }, 0, 3);
				}
			}
		}
	}
}
