// Part of the engine stand-in (a plain stand-in for the game engine, not the engine):
// the console, through which a person or a test drives a scene and reads what it shows.
// One command a line; `#` starts a comment line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        // Set while Run runs: `wait` then holds the later commands instead of running frames.
        private static bool s_Running;
        private static float s_HoldUntil;

        // Each command with the rest of its line.
        private static readonly Dictionary<string, Action<string>> s_Commands = new Dictionary<string, Action<string>>
        {
            { "screen", rest => PrintScreen() },
            { "click", Click },
            { "type", rest => GUIDriver.QueueType(Unquote(rest)) },
            { "key", Key },
            { "slide", Slide },
            { "wait", Wait },
            { "sendmessage", SendMessage },
            { "quit", rest => Application.Quit() }
        };

        // Runs one console command at once (in Run: on the loop thread, between frames).
        public static void Execute(string line)
        {
            if (!IsCommand(line))
            {
                return;
            }
            string[] parts = line.Trim().Split(new[] { ' ' }, 2);
            Action<string> command;
            if (!s_Commands.TryGetValue(parts[0], out command))
            {
                Print("unknown command \"" + parts[0] + "\" (commands: " + string.Join(", ", s_Commands.Keys) + ")");
                return;
            }
            try
            {
                command(parts.Length > 1 ? parts[1].Trim() : "");
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        private static bool IsCommand(string line) => line.Trim().Length > 0 && !line.Trim().StartsWith("#", StringComparison.Ordinal);

        // What the last frame showed: GUI controls, then uGUI texts, buttons and sliders, then
        // the sounds playing.
        private static void PrintScreen()
        {
            Print("-- screen " + Screen.width + "x" + Screen.height + " at "
                + Time.time.ToString("F2", CultureInfo.InvariantCulture) + " s --");
            foreach (string control in GUIDriver.DescribeLastFrame())
            {
                Print(control);
            }
            List<Behaviour> behaviours = ObjectsInHierarchy().SelectMany(go => go.m_Components).OfType<Behaviour>().ToList();
            foreach (Behaviour b in behaviours.Where(b => b.enabled && b.gameObject.activeInHierarchy))
            {
                if (b is Text)
                {
                    Print("text " + b.name + ": \"" + ((Text)b).text + "\"");
                }
                else if (b is Button)
                {
                    Print("button " + b.name + (((Button)b).interactable ? "" : " (disabled)"));
                }
                else if (b is Slider)
                {
                    Print("slider " + b.name + " " + ((Slider)b).value.ToString("0.###", CultureInfo.InvariantCulture));
                }
            }
            foreach (AudioSource source in behaviours.OfType<AudioSource>().Where(s => s.isPlaying))
            {
                Print(source.Describe());
            }
            Print("listener volume " + AudioListener.volume.ToString("F2", CultureInfo.InvariantCulture));
            Print("-- end of screen --");
        }

        // "click X Y" clicks a point; "click TEXT" the GUI control of that text drawn last frame,
        // else the uGUI Button on the active GameObject of that name.
        private static void Click(string rest)
        {
            string[] parts = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            float x, y;
            if (parts.Length == 2 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
            {
                GUIDriver.QueueClick(new Vector2(x, y));
                return;
            }
            string text = Unquote(rest);
            Vector2 centre;
            if (GUIDriver.TryFindControl(text, out centre))
            {
                GUIDriver.QueueClick(centre);
                return;
            }
            Button button = Find<Button>(text);
            if (button != null)
            {
                button.Press();
                return;
            }
            Print("no control \"" + text + "\"");
        }

        private static void Key(string name)
        {
            KeyCode key;
            if (!Enum.TryParse(name, true, out key) || !Enum.IsDefined(typeof(KeyCode), key))
            {
                Print("unknown key \"" + name + "\"");
                return;
            }
            Input.PressKey(key);
            GUIDriver.QueueKey(key);
        }

        // "slide NAME V": the name may contain spaces, the value is the last word.
        private static void Slide(string rest)
        {
            int space = rest.LastIndexOf(' ');
            float value;
            if (space < 0 || !float.TryParse(rest.Substring(space + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                Print("usage: slide NAME VALUE");
                return;
            }
            string name = Unquote(rest.Substring(0, space).Trim());
            Slider slider = Find<Slider>(name);
            if (slider == null)
            {
                Print("no slider \"" + name + "\"");
                return;
            }
            slider.value = value;
        }

        private static void Wait(string rest)
        {
            float seconds;
            if (!float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
            {
                Print("usage: wait SECONDS");
                return;
            }
            if (s_Running)
            {
                s_HoldUntil = Time.realtimeSinceStartup + seconds;
            }
            else
            {
                RunFor(seconds);
            }
        }

        // "sendmessage OBJECT METHOD ARG": what the web player's page calls, SendMessage(OBJECT,
        // METHOD, ARG) on the active GameObject of that name, with the rest of the line as the
        // string argument.
        private static void SendMessage(string rest)
        {
            string[] parts = rest.Split(new[] { ' ' }, 3);
            GameObject target = ObjectsInHierarchy().FirstOrDefault(go => go.name == parts[0] && go.activeInHierarchy);
            if (parts.Length < 3 || target == null)
            {
                Print("usage: sendmessage OBJECT METHOD ARG (an active GameObject)");
                return;
            }
            target.SendMessage(parts[1], parts[2]);
        }

        // The component T of the active GameObject with that name.
        private static T Find<T>(string name) where T : Component =>
            ObjectsInHierarchy().Where(go => go.name == name && go.activeInHierarchy).Select(go => go.GetComponent<T>()).FirstOrDefault(c => c != null);

        private static string Unquote(string s) => s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;
    }
}
