/*
 * Each line's first word picks a scene action in Run; a success prints the scene's status line,
 * and a caught exception prints the line with its message instead. The loop goes on until input
 * ends, or until the app has asked to quit, which is checked after every command, failed or not.
 */
using System;
using System.Globalization;
using UnityEngine;
using Vuforia;

// The start: does the host's part (Unity's frame loop, Vuforia's tracker and camera) for the scene,
// reading one command a line from standard input and printing a status line after each.
public static class Program
{
	public static void Main()
	{
		Scene scene = new Scene();
		string line;
		while ((line = Console.ReadLine()) != null)
		{
			// A null separator array splits on any whitespace, and dropping empty entries gives a
			// blank line zero words, so it is skipped.
			string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0)
			{
				continue;
			}
			try
			{
				Run(scene, words);
				Console.WriteLine(scene.Status());
			}
			catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException
				|| e is InvalidOperationException || e is System.IO.IOException)
			{
				// A command with too few words fails when indexing words, a malformed number fails
				// in Parse, and a missing file fails in File.ReadAllBytes.
				Console.WriteLine("error: " + line + ": " + e.Message);
			}
			if (Application.quitRequested)
			{
				Console.WriteLine("the app asked to quit");
				return;
			}
		}
	}

	static void Run(Scene scene, string[] words)
	{
		// Starts as all zeros and is passed by ref, so the printout shows whatever the lookup
		// leaves in it, next to the found flag.
		Color32 color = new Color32();
		switch (words[0])
		{
		case "frame":
			Scene.LoadFrame(words[1]);
			break;
		case "track":
			scene.Target.SetStatus(TrackableBehaviour.Status.TRACKED);
			break;
		case "lose":
			scene.Target.SetStatus(TrackableBehaviour.Status.NOT_FOUND);
			break;
		case "move":
			scene.ARCamera.transform.position = new Vector3(Number(words[1]), Number(words[2]), Number(words[3]));
			break;
		case "wait":
			// Runs seconds × 30 frames, rounded: "wait 2.5" runs 75 frames.
			scene.Wait(Number(words[1]));
			break;
		case "tap":
			// Tap and escape only queue input for the next frame, so a following wait is needed
			// before any script sees them.
			Input.Tap();
			break;
		case "escape":
			Input.PressKey(KeyCode.Escape);
			break;
		case "pause":
			scene.Pause();
			break;
		case "forget":
			scene.Control.forgetParam();
			break;
		case "color":
			bool found = scene.Control.GetColorFromExtractedTexture(int.Parse(words[1]), int.Parse(words[2]), ref color);
			Console.WriteLine("color " + found + " " + color.r + " " + color.g + " " + color.b + " " + color.a);
			break;
		case "average":
			found = scene.Control.GetAverageColorFromExtractedTextureNorm(Number(words[1]), Number(words[2]), int.Parse(words[3]), ref color);
			Console.WriteLine("average " + found + " " + color.r + " " + color.g + " " + color.b + " " + color.a);
			break;
		case "save":
			scene.SaveTexture(words[1]);
			break;
		default:
			throw new ArgumentException("unknown command");
		}
	}

	static float Number(string word)
	{
		// The invariant culture makes "0.5" parse the same under any locale.
		return float.Parse(word, CultureInfo.InvariantCulture);
	}
}
