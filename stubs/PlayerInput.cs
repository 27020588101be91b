// Stand-in for the player's hands on Unity's input and event system: one command a line clicks a
// button or toggle by its object's name, presses keys, points and presses the mouse at a world x/z,
// scrolls, types into an input field, runs a [ContextMenu] item, or prints the screen's texts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class PlayerInput
    {
        public const string help =
            "click NAME [N]      click the Nth (default 1st) active button or toggle named NAME\n" +
            "key KEY [KEY...]    press keys together for one frame (LeftShift Backspace Alpha1 Alpha2 Alpha3)\n" +
            "mouse X Z           point the mouse at world x/z\n" +
            "press|hold|release [B]  press for one frame, hold or release mouse button B (0 left, 1 right)\n" +
            "scroll D            scroll the wheel by D\n" +
            "type NAME TEXT      type TEXT into the input field named NAME\n" +
            "menu [OBJECT:]TYPE ITEM  run the [ContextMenu] item ITEM of the component TYPE (on OBJECT)\n" +
            "look                print every text on screen\n" +
            "wait SECONDS        let the game run before the next command\n" +
            "quit";

        /// <summary>
        /// Carries out one command; what it finds wrong it logs.
        /// </summary>
        public static void Execute(string line)
        {
            var words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }
            try
            {
                switch (words[0])
                {
                    case "click":
                        Click(words[1], words.Length > 2 ? int.Parse(words[2]) : 1);
                        break;
                    case "key":
                        foreach (var key in words.Skip(1))
                        {
                            Input.PressForOneFrame((KeyCode)Enum.Parse(typeof(KeyCode), key));
                        }
                        break;
                    case "mouse":
                        Input.mousePosition = new Vector3(float.Parse(words[1]), float.Parse(words[2]), 0);
                        break;
                    case "press":
                        Input.PressForOneFrame(Button(words));
                        break;
                    case "hold":
                        Input.SetMouseButton(Button(words), true);
                        break;
                    case "release":
                        Input.SetMouseButton(Button(words), false);
                        break;
                    case "scroll":
                        Input.mouseScrollDelta = new Vector2(0, float.Parse(words[1]));
                        break;
                    case "type":
                        Named<TMP_InputField>(words[1]).First().text = string.Join(" ", words.Skip(2));
                        break;
                    case "menu":
                        RunMenuItem(words[1], string.Join(" ", words.Skip(2)));
                        break;
                    case "look":
                        Console.Out.WriteLine(Look());
                        break;
                    case "quit":
                        FrameLoop.Quit();
                        break;
                    default:
                        Debug.Log(help);
                        break;
                }
            }
            catch (Exception e)
            {
                Debug.LogError("'" + line + "': " + (e is TargetInvocationException ? e.InnerException : e).Message);
            }
        }

        static int Button(string[] words) => words.Length > 1 ? int.Parse(words[1]) : 0;

        static IEnumerable<T> Named<T>(string name) where T : Component
        {
            return Object.FindObjectsOfType<T>(false).Where(c => c.name == name || c.name == name + "(Clone)");
        }

        static void Click(string name, int index)
        {
            var selectable = Named<Selectable>(name).ElementAtOrDefault(index - 1);
            if (selectable == null)
            {
                Debug.LogError("No " + name + " #" + index + " on screen");
            }
            else if (!selectable.CanBeClicked())
            {
                Debug.LogError(name + " cannot be clicked");
            }
            else
            {
                selectable.Click();
            }
        }

        /// <summary>
        /// The component is named by its type, or by its object's name and its type: Object:Type.
        /// </summary>
        static void RunMenuItem(string name, string item)
        {
            var typeName = name.Split(':').Last();
            var component = Object.FindObjectsOfType<MonoBehaviour>(true)
                .First(c => c.GetType().Name == typeName && (!name.Contains(":") || c.name == name.Split(':')[0]));
            var method = component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .First(m => m.GetCustomAttributes<ContextMenu>().Any(a => a.menuItem == item));
            method.Invoke(component, null);
        }

        /// <summary>
        /// Every non-empty text whose object is active and not under a faded-out CanvasGroup, with its
        /// object's path.
        /// </summary>
        public static string Look()
        {
            var lines = new List<string>();
            foreach (var component in Object.FindObjectsOfType<Component>(false))
            {
                string text = (component as TMP_Text)?.text ?? (component as SuperTextMesh)?.text ?? (component as TMP_InputField)?.text;
                if (string.IsNullOrEmpty(text) || IsFadedOut(component.transform))
                {
                    continue;
                }
                var path = component.name;
                for (var t = component.transform.parent; t != null; t = t.parent)
                {
                    path = t.name + "/" + path;
                }
                lines.Add(path + ": " + text.Replace("\n", " | "));
            }
            return string.Join("\n", lines);
        }

        static bool IsFadedOut(Transform transform)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (t.GetComponents<CanvasGroup>().Any(g => g.alpha <= 0f))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
