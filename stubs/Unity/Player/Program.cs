// Host example for the viewer (013): plays the Unity player's part and no more. The viewer's scene is not in the
// repository and is not written; this program loads Viewer.dll by path (reflection), makes the root objects the
// viewer's code looks up in its scene (aux.Singleton<T> / FindObjectOfType), activates them as a loaded scene in the
// order the viewer's start needs (StartupSettingsManager.Awake first, then Platform.Awake, iGUICode_viewer.Awake,
// then in the first frame Initializer.Start before Platform.Start), runs frames and coroutines through the Unity
// stand-in's player loop (UnityEngine.StandIn.Player), plays the host actions it is given, and quits through
// Application.Quit so that the viewer's ApplicationQuitter runs.
//
//   mono Player.exe [--viewer=<Viewer.dll>] [--frames=N] [--actions=<file>] [--do="wait 30; quit"] [viewer arguments]
//
// The viewer reads its own arguments from the command line (fileToOpenUrl=<project folder>, navigationMode=..., ...).
// Host actions, one a line (or separated by ';'): wait N (frames), click NAME (the UI element's pointer click),
// type NAME TEXT (the input field's text, then its end of edit), key K (a KeyCode pressed and released: the
// viewer's hotkeys), hold K N (the key held for N frames: walking), move X Y (the mouse, in screen pixels from the
// bottom left), press X Y [button] (a click there), drag X0 Y0 X1 Y1 [button] (in the 3D view),
// scroll D (the wheel), quit. Without --frames or actions the player runs
// until the viewer quits.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.StandIn;
using StandInPlayer = UnityEngine.StandIn.Player;

namespace Player
{
	static class Program
	{
		static Assembly viewer;
		static string viewerFolder;

		static int Main(string[] args)
		{
			StandInPlayer.Initialize();
			var viewerPath = Option(args, "--viewer") ?? FindViewer();
			if (viewerPath == null || !File.Exists(viewerPath))
			{
				Console.Error.WriteLine("Viewer.dll not found (build 013_ClashDetection/Viewer.csproj, or give --viewer=<path>)");
				return 2;
			}
			viewerFolder = Path.GetDirectoryName(Path.GetFullPath(viewerPath));
			AppDomain.CurrentDomain.AssemblyResolve += ResolveFromViewerFolder;
			viewer = Assembly.LoadFrom(viewerPath);
			Debug.Log("Player: loaded " + viewer.Location);

			ViewerScene.Load(viewer);

			var actions = new List<string>();
			var file = Option(args, "--actions");
			if (file != null) actions.AddRange(File.ReadAllLines(file));
			var inline = Option(args, "--do");
			if (inline != null) actions.AddRange(inline.Split(';'));
			var frames = Option(args, "--frames");
			if (frames != null) actions.Add("wait " + frames);
			if (actions.Count > 0 && !actions.Any(a => a.Trim() == "quit")) actions.Add("quit");

			StandInPlayer.Frame();
			foreach (var line in actions)
			{
				if (StandInPlayer.IsQuitting) break;
				Act(line.Trim());
			}
			// until the viewer quits (the quit may wait for the viewer's own confirmation or sync)
			while (!StandInPlayer.IsQuitting) StandInPlayer.Run(1);
			Debug.Log("Player: the viewer quit");
			return 0;
		}

		static void Act(string line)
		{
			if (line.Length == 0 || line.StartsWith("#")) return;
			var parts = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
			Debug.Log("Player: " + line);
			switch (parts[0])
			{
				case "wait":
					StandInPlayer.Run(parts.Length > 1 ? int.Parse(parts[1]) : 1);
					break;
				case "click":
					var clicked = Find(parts[1]);
					foreach (var handler in clicked.GetComponents<IPointerClickHandler>()) // a handler's fault is logged, as the event system's dispatch does
						try { handler.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }); } catch (Exception e) { Debug.LogException(e); }
					// an iGUI element (no uGUI handler; blank controls are not laid out to be hit) gets its click callbacks
					if (clicked.GetComponents<IPointerClickHandler>().Length == 0) clicked.SendMessage("FireOnClick", SendMessageOptions.DontRequireReceiver);
					StandInPlayer.Frame();
					break;
				case "type":
					var typed = Find(parts[1]);
					var field = typed.GetComponent<InputField>();
					var text = parts.Length > 2 ? parts[2] : string.Empty;
					if (field != null) { field.text = text; field.onEndEdit.Invoke(field.text); }
					// an iGUI text control (no uGUI field) takes the text as typing leaves it: its Value
					else typed.SendMessage("set_Value", text, SendMessageOptions.DontRequireReceiver);
					StandInPlayer.Frame();
					break;
				case "key":
					// pressed in one frame, released in the next
					var key = (KeyCode)Enum.Parse(typeof(KeyCode), parts[1], true);
					HostInput.Press(key);
					StandInPlayer.Frame();
					HostInput.Release(key);
					StandInPlayer.Frame();
					break;
				case "hold":
					// hold K N: the key held down for N frames (walking), then released
					var held = (KeyCode)Enum.Parse(typeof(KeyCode), parts[1], true);
					HostInput.Press(held);
					StandInPlayer.Run(parts.Length > 2 ? int.Parse(parts[2]) : 1);
					HostInput.Release(held);
					StandInPlayer.Frame();
					break;
				case "move":
					HostInput.MoveMouse(Point(parts[1] + " " + parts[2]));
					StandInPlayer.Frame();
					break;
				case "press":
					// press X Y [button]: a click at that point of the screen (IMGUI/iGUI buttons, picking in the 3D view)
					var at = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
					var pressed = KeyCode.Mouse0 + (at.Length > 2 ? (int)at[2] : 0);
					HostInput.MoveMouse(new Vector2(at[0], at[1]));
					HostInput.Press(pressed);
					StandInPlayer.Frame();
					HostInput.Release(pressed);
					StandInPlayer.Frame();
					break;
				case "drag":
					// drag X0 Y0 X1 Y1 [button]: the button (0 left, 1 right, 2 middle) held from one point to the other over ten frames
					var v = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
					var button = KeyCode.Mouse0 + (v.Length > 4 ? (int)v[4] : 0);
					HostInput.MoveMouse(new Vector2(v[0], v[1]));
					HostInput.Press(button);
					StandInPlayer.Frame();
					for (int i = 1; i <= 10; i++)
					{
						HostInput.MoveMouse(Vector2.Lerp(new Vector2(v[0], v[1]), new Vector2(v[2], v[3]), i / 10f));
						StandInPlayer.Frame();
					}
					HostInput.Release(button);
					StandInPlayer.Frame();
					break;
				case "scroll":
					HostInput.Scroll(new Vector2(0f, float.Parse(parts[1], CultureInfo.InvariantCulture)));
					StandInPlayer.Frame();
					break;
				case "quit":
					Application.Quit();
					StandInPlayer.Frame();
					break;
				default:
					throw new ArgumentException("unknown host action: " + line);
			}
		}

		static Vector2 Point(string xy)
		{
			var v = xy.Split(' ').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
			return new Vector2(v[0], v[1]);
		}

		// The active UI element of that name (the first found, depth first from the roots); a name PARENT/NAME is the one
		// under that parent, A/B/NAME the one under that path (several windows have a control of the same name).
		static GameObject Find(string name)
		{
			foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
				if (t.name == name || name.Contains("/") && ("/" + PathOf(t)).EndsWith("/" + name, StringComparison.Ordinal)) return t.gameObject;
			throw new ArgumentException("no UI element named " + name);
		}

		static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

		static Assembly ResolveFromViewerFolder(object sender, ResolveEventArgs e)
		{
			var path = Path.Combine(viewerFolder, new AssemblyName(e.Name).Name + ".dll");
			return File.Exists(path) ? Assembly.LoadFrom(path) : null;
		}

		static string Option(string[] args, string name)
		{
			var arg = args.FirstOrDefault(a => a.StartsWith(name + "=", StringComparison.Ordinal));
			return arg?.Substring(name.Length + 1);
		}

		// 013_ClashDetection/bin/Debug/net48/<runtime>/Viewer.dll of the repository this program was built in
		static string FindViewer()
		{
			for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
			{
				var bin = Path.Combine(dir.FullName, "013_ClashDetection", "bin", "Debug", "net48");
				if (Directory.Exists(bin))
					return Directory.GetFiles(bin, "Viewer.dll", SearchOption.AllDirectories).FirstOrDefault();
			}
			return null;
		}
	}

	/// <summary>The viewer's scene as the host makes it (also used by tests/Viewer.Tests).</summary>
	public static class ViewerScene
	{
		static Assembly viewer;

		// The scene: each root object is made inactive, given its behaviours, then activated in turn, which runs
		// Awake and OnEnable as a scene load does; Start runs in the first frame in the order of activation.
		public static void Load(Assembly viewerAssembly)
		{
			viewer = viewerAssembly;
			LoadScene();
		}

		static void LoadScene()
		{
			var ui = Root("UI", typeof(Canvas), typeof(EventSystem));
			var dynamicUI = Root("DynamicUI", Type("DynamicUI"));
			FillDynamicWindows(dynamicUI, ui.transform);
			var roots = new List<GameObject>
			{
				Root("StartupSettingsManager", Type("config.StartupSettingsManager")),
				ui,
				dynamicUI,
				Root("FeaturesController", Type("application.logic.FeaturesController")),
				Root("NetworkControl", Type("NetworkControl")),
				Root("ProjectOpener", Type("ProjectOpener")),
				Root("ProjectManager", Type("ProjectManager")),
				Root("ApplicationQuitter", Type("ApplicationQuitter")),
				Root("Scene", Type("Scene")),
				CameraRig(),
				// no Awake: activated before Platform so that its Start runs first
				Root("Initializer", Type("Initializer")),
				Root("Platform", Type("Platform")),
				Root("iGUI", Type("iGUICode_viewer"), Type("iGUI.iGUIRoot, iGUI")),
			};
			foreach (var go in roots)
			{
				Debug.Log("Player: scene object " + go.name);
				go.SetActive(true);
			}
		}

		// The 3D view's camera: AdvancedCamera moving its rig (the CharacterMotorAdvanced it requires, one; its
		// CharacterController while no scene is loaded), fed by the desktop's input (DesktopCameraInput), the rig turning about y (a MouseLookAdvanced
		// of axis MouseX), the eye a child camera named MainCamera (UnityHelpers.Camera3d) pitching (its MouseLookAdvanced
		// of axis MouseY); the rig held by the CameraCursorController that UnityHelpers.SetCameraTransformation places (the
		// camera's head is its child).
		static GameObject CameraRig()
		{
			var rig = Root("AdvancedCamera", typeof(CharacterController), Type("AdvancedCamera"), Type("MouseLookAdvanced"), Type("DesktopCameraInput"));
			var eye = Root("MainCamera", typeof(Camera), Type("MouseLookAdvanced"));
			var look = eye.GetComponent(Type("MouseLookAdvanced"));
			var axes = look.GetType().GetField("axes");
			axes.SetValue(look, Enum.Parse(axes.FieldType, "MouseY"));
			eye.transform.SetParent(rig.transform, false);
			eye.SetActive(true);
			var cursor = Root("CameraCursorController", Type("CameraCursorController"));
			rig.transform.SetParent(cursor.transform, false);
			rig.SetActive(true);
			return cursor;
		}

		static GameObject Root(string name, params Type[] behaviours)
		{
			var go = new GameObject(name);
			go.SetActive(false);
			foreach (var type in behaviours)
				if (type != null) go.AddComponent(type);
			return go;
		}

		// The scene's DynamicUI list names a placeholder for each window it loads on demand (Resources/DynamicUI/<type>,
		// blank prefabs here): one placeholder under the UI root for each behaviour type of the viewer not in the scene.
		static void FillDynamicWindows(GameObject dynamicUI, Transform parent)
		{
			var dataType = Type("DynamicUIData");
			var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(dataType));
			Type[] types;
			try { types = viewer.GetTypes(); }
			catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
			foreach (var type in types)
			{
				if (!typeof(MonoBehaviour).IsAssignableFrom(type) || type.IsAbstract || type.IsGenericTypeDefinition) continue;
				var placeholder = new GameObject(type.Name);
				placeholder.transform.SetParent(parent, false);
				var data = Activator.CreateInstance(dataType);
				dataType.GetField("placeholder").SetValue(data, placeholder);
				dataType.GetField("typeString").SetValue(data, type.ToString());
				list.Add(data);
			}
			Type("DynamicUI").GetField("dynamicWindows", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(dynamicUI.GetComponent(Type("DynamicUI")), list);
		}

		static Type Type(string name)
		{
			var type = name.Contains(",") ? System.Type.GetType(name) : viewer.GetType(name);
			if (type == null) Debug.LogError("Player: the viewer has no type " + name);
			return type;
		}
	}
}
