// The client's host in place of the Unity player: it runs the [RuntimeInitializeOnLoadMethod]
// bootstrap, then frame after frame calls Update, LateUpdate, the cameras' pre-cull hook and OnGUI (Layout, the input event,
// Repaint), coroutines and Invoke timers, until the script ends or the client quits. The script
// comes on standard input, one step a line:
//   frames N | wait SECONDS | click CAPTION | type N TEXT | key KEYCODE[+KEYCODE…] | move X Y |
//   mouse BUTTON X Y | drag BUTTON X Y | wheel DY | print | where NAME | quit
// Screen points are GUI points: x right, y down from the top left. In `key`, the keys before the
// last are held in the frame where the last is pressed; Mouse0-2 last clicks at the pointer.
using System.Reflection;
using UnityEngine;
using Strategy.Client;

string Option(string name, string fallback) => args.FirstOrDefault(a => a.StartsWith("--" + name + "=")) is string a ? a.Substring(name.Length + 3) : Environment.GetEnvironmentVariable("STRATEGY_" + name.ToUpperInvariant().Replace('-', '_')) ?? fallback;
UnityEngine.Application.persistentDataPath = Path.GetFullPath(Option("persistent-data", Path.Combine(AppContext.BaseDirectory, "Persistent")));
UnityEngine.Application.dataPath = Path.GetFullPath(Option("data-path", Path.Combine(AppContext.BaseDirectory, "Data")));

foreach (Type type in typeof(Localization).Assembly.GetTypes())
    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
        if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null) method.Invoke(null, null);

Event pending = null;
int dragging = -1;
var stdin = Console.IsInputRedirected ? Console.In : TextReader.Null;
IEnumerable<MonoBehaviour> Behaviours() => GameObject.All.ToArray().SelectMany(go => go.Components.OfType<MonoBehaviour>()).Where(b => b && b.enabled && b.gameObject.activeInHierarchy).ToArray();

void Frame()
{
    Time.frameCount++; Time.time += Time.deltaTime;
    foreach (var b in Behaviours()) b.Tick(false);
    foreach (var b in Behaviours()) b.Call("Update");
    foreach (var b in Behaviours()) b.Call("LateUpdate");
    // Each enabled camera renders after LateUpdate; rendering itself is not done here.
    foreach (var camera in GameObject.All.ToArray().Select(go => go.GetComponent<Camera>()).Where(c => c && c.enabled && c.gameObject.activeInHierarchy)) Camera.RaisePreCull(camera);
    foreach (var type in pending == null ? new[] { EventType.Layout, EventType.Repaint } : new[] { EventType.Layout, pending.type, EventType.Layout, EventType.Repaint })
    {
        Event.current = type == pending?.type ? pending : new Event { type = type, mousePosition = Pointer() };
        Event.current.shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        GUI.BeginFrame();
        foreach (var b in Behaviours()) b.Call("OnGUI");
    }
    foreach (var b in Behaviours()) b.Tick(true);
    pending = null;
    Input.Pressed.Clear(); Input.Held.Clear(); Input.Released.Clear(); Input.MouseDelta = Vector2.zero; Input.mouseScrollDelta = Vector2.zero;
    // A button held by a drag stays down; any other is up in the next frame.
    for (int i = 0; i < 3; i++) { Input.ButtonsReleased[i] = Input.Buttons[i] && i != dragging; Input.ButtonsPressed[i] = false; Input.Buttons[i] &= i == dragging; }
}
Vector2 Pointer() => new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
void Move(Vector2 point)
{
    Vector3 to = new Vector3(point.x, Screen.height - point.y, 0);
    Input.MouseDelta = new Vector2(to.x - Input.mousePosition.x, to.y - Input.mousePosition.y) / 20; Input.mousePosition = to;
}

string Caption(string text) => System.Text.RegularExpressions.Regex.Replace(text.Split('\n')[0], "<[^>]+>", "").Trim();
void Print() { foreach (var c in GUI.Controls) Console.WriteLine($"{c.Kind}{(c.Kind == "toggle" || c.Kind == "grid" ? c.On ? "[x]" : "[ ]" : "")} \"{Caption(c.Text)}\" at {c.Rect.center.x:0},{c.Rect.center.y:0}"); Console.WriteLine("--"); }
void Click(Vector2 point, int button)
{
    Input.mousePosition = new Vector3(point.x, Screen.height - point.y, 0);
    Input.Buttons[button] = Input.ButtonsPressed[button] = true;
    pending = new Event { type = EventType.MouseDown, button = button, mousePosition = point };
    Frame();
}

// Runs frames at 60 a real second, as a player's machine would, for the given seconds of real time.
void RealTime(double seconds)
{
    var started = DateTime.UtcNow;
    for (int i = 1; DateTime.UtcNow < started.AddSeconds(seconds) && !UnityEngine.Application.QuitRequested; i++) { Frame(); var due = started.AddSeconds(i / 60.0) - DateTime.UtcNow; if (due > TimeSpan.Zero) Thread.Sleep(due); }
}

Frame();
string line;
while (!UnityEngine.Application.QuitRequested && (line = stdin.ReadLine()) != null)
{
    string[] word = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (word.Length == 0 || word[0].StartsWith('#')) continue;
    string rest = word.Length > 1 ? word[1] : "";
    switch (word[0])
    {
        case "frames": for (int i = int.Parse(rest); i > 0 && !UnityEngine.Application.QuitRequested; i--) Frame(); break;
        case "wait": RealTime(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)); break;
        case "click":
            // The last enabled control drawn with the caption is on top (a dialog over a greyed-out menu).
            var control = GUI.Controls.LastOrDefault(c => c.Enabled && c.Kind != "label" && c.Kind != "box" && Caption(c.Text) == rest) ?? GUI.Controls.FirstOrDefault(c => Caption(c.Text) == rest) ?? GUI.Controls.FirstOrDefault(c => c.Kind != "label" && Caption(c.Text).Contains(rest, StringComparison.OrdinalIgnoreCase));
            if (control == null) { Console.WriteLine("no control: " + rest); break; }
            Click(control.Rect.center, 0); break;
        case "type":
            string[] field = rest.Split(' ', 2);
            GUI.Typed[int.Parse(field[0])] = field.Length > 1 ? field[1] : ""; Frame(); break;
        case "key":
            KeyCode[] keys = rest.Split('+').Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
            KeyCode key = keys[^1];
            Input.Held.UnionWith(keys);
            if (key >= KeyCode.Mouse0) { Click(Pointer(), key - KeyCode.Mouse0); break; }
            Input.Pressed.Add(key);
            pending = new Event { type = EventType.KeyDown, keyCode = key }; Frame(); break;
        case "move":
            string[] xy = rest.Split(' ');
            Move(new Vector2(float.Parse(xy[0]), float.Parse(xy[1]))); Frame(); break;
        case "mouse":
            string[] m = rest.Split(' ');
            Click(new Vector2(float.Parse(m[1]), float.Parse(m[2])), int.Parse(m[0])); break;
        case "drag":
            // Pressed where the pointer is, held over ten frames of movement, released at the end.
            string[] d = rest.Split(' ');
            int held = int.Parse(d[0]);
            Vector2 from = Pointer(), end = new Vector2(float.Parse(d[1]), float.Parse(d[2]));
            dragging = held; Click(from, held);
            for (int i = 1; i <= 10; i++) { Move(Vector2.Lerp(from, end, i / 10f)); pending = new Event { type = EventType.MouseDrag, button = held, mousePosition = Pointer() }; Frame(); }
            dragging = -1; Input.Buttons[held] = false; Input.ButtonsReleased[held] = true;
            pending = new Event { type = EventType.MouseUp, button = held, mousePosition = end }; Frame(); break;
        case "wheel":
            // Input.mouseScrollDelta is positive for the wheel turned up; the GUI event's delta the other way.
            Input.mouseScrollDelta = new Vector2(0, float.Parse(rest));
            pending = new Event { type = EventType.ScrollWheel, delta = -Input.mouseScrollDelta, mousePosition = Pointer() }; Frame(); break;
        case "print": Print(); break;
        case "where":
            foreach (var go in GameObject.All.Where(g => g.name == rest))
            {
                Camera camera = Camera.main;
                Vector3 s = camera == null ? Vector3.zero : camera.WorldToScreenPoint(go.transform.position);
                Console.WriteLine($"{go.name} at {s.x:0},{Screen.height - s.y:0} depth {s.z:0.0}");
            }
            break;
        case "quit": UnityEngine.Application.Quit(); break;
        default: Console.WriteLine("unknown step: " + line); break;
    }
}
// Smoke modes quit on their own timers: let them run to their end when the script is over.
bool selfTest = args.Any(a => a.StartsWith("--smoke") || a.StartsWith("--ui-smoke"));
// Their timers count real time, so they run in real time, for at most ten minutes.
if (selfTest) RealTime(600);
Print();
foreach (var go in GameObject.All.ToArray()) UnityEngine.Object.DestroyImmediate(go);
