// The start: does the loader's and the game's part. Builds the stand-in world, loads the plug-ins from
// BepInEx/plugins beside this program, starts the game as a loaded save would, then plays the player's
// actions read from standard input, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        // Arguments are read in flag/value pairs, so a trailing flag with no value is ignored. Any
        // other flag prints the usage and exits with code 2 before anything is built. With no
        // flags, the root is "run" and an empty mods list means only ShipwrightAndTransport is
        // loaded.
        string root = "run", mods = "", onLoad = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
            if (args[i] == "--root") root = args[i + 1];
            else if (args[i] == "--mods") mods = args[i + 1];
            else if (args[i] == "--on-load") onLoad = args[i + 1];
            else { Console.Error.WriteLine("usage: Example [--mods all|Name1,Name2] [--root DIR] [--on-load \"Type.Method args; ...\"]"); return 2; }

        var plugins = Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");
        // Every folder under BepInEx/plugins except ShipwrightAndTransport counts as an optional
        // mod. "all" takes them all; otherwise the comma list is trimmed and empty names are
        // dropped.
        var others = Directory.GetDirectories(plugins).Select(Path.GetFileName).Where(n => n != "ShipwrightAndTransport").ToList();
        var chosen = mods == "all" ? others : mods.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(m => m.Trim()).ToList();
        // Names are checked before the world exists. The first unknown name ends the run with code
        // 2 and lists the valid ones.
        foreach (var m in chosen.Where(m => !others.Contains(m)))
        {
            Console.Error.WriteLine("no such mod stand-in: " + m + " (there are: " + string.Join(", ", others) + ")");
            return 2;
        }

        // With the default root this is run/saves/slot0.save, resolved to a full path.
        World.SaveFile = Path.Combine(Path.GetFullPath(root), "saves", "slot0.save");
        World.Build();
        // Mod calls made as each scene loads, before the plug-ins' own handlers (e.g. parts put on hulls before
        // the templates are captured).
        if (onLoad != null) UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) =>
        {
            // This handler runs on every scene load, not only the first. The calls are split on
            // ';' and run in the order written, through the same path as the "mod" action.
            foreach (var call in onLoad.Split(';', StringSplitOptions.RemoveEmptyEntries)) Mod(call.Trim());
        };
        // The ShipwrightAndTransport folder always comes first, then the chosen mods in the order
        // given, so its assemblies are scanned first.
        Chainloader.Start(root, new[] { "ShipwrightAndTransport" }.Concat(chosen).Select(n => Path.Combine(plugins, n)).ToArray());
        World.Start();
        // One second of engine time runs before the first input line, just as "wait 1" would.
        EngineLoop.Run(1f);

        string line;
        // The loop reads until standard input ends and then returns 0. Each action is echoed with
        // "> ". An exception from any action is printed after "! " and does not stop the loop.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            int space = line.IndexOf(' ');
            // The first word is the verb and the trimmed remainder its argument. For example,
            // "goto 1 2 3" gives verb "goto" and rest "1 2 3".
            string verb = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            try { Act(verb, rest); }
            catch (Exception e) { Console.WriteLine("! " + e.Message); }
        }
        return 0;
    }

    static void Act(string verb, string rest)
    {
        switch (verb)
        {
            case "click":
                // "#3" picks the third button in Clickables order, counted from 1 as Screen lists
                // them. "#0" or a number past the end gives null. Any other text must equal a
                // button's label, with a literal \n meaning a line break. If no button matches,
                // the text goes to World.Click as a path.
                var labelled = rest.StartsWith("#") && int.TryParse(rest.Substring(1), out int n) ? Clickables().ElementAtOrDefault(n - 1)
                    : Clickables().FirstOrDefault(b => Label(b) == rest.Replace("\\n", "\n"));
                if (labelled) labelled.OnActivate();
                else if (!World.Click(rest)) Console.WriteLine("! nothing to click at " + rest);
                // A frame is run after the click so the game reacts before the next line is read.
                EngineLoop.Frame();
                break;
            case "key":
                // "key LeftShift+A" holds both keys for one frame with no typed text. Key names
                // ignore case, and an unknown name throws, which the main loop reports.
                EngineLoop.SetKeys(rest.Split('+').Select(Key), "");
                EngineLoop.Frame();
                break;
            case "type":
                TypeText(rest);
                break;
            case "goto":
                var xyz = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Exactly three invariant-culture numbers, as in "goto 10 0 -5", walk to that
                // point. Anything else is passed to World.WalkTo as a name.
                float[] at = xyz.Length == 3 && xyz.All(s => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    ? xyz.Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray() : null;
                if (at != null) World.Walk(new Vector3(at[0], at[1], at[2]));
                else if (!World.WalkTo(rest)) Console.WriteLine("! nothing at " + rest);
                EngineLoop.Frame();
                break;
            case "give":
                var g = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // The expected form is "give NAME x y z". Fewer words throw an index error, which
                // the main loop prints.
                if (!World.Give(g[0], new Vector3(Number(g[1]), Number(g[2]), Number(g[3])))) Console.WriteLine("! no such good: " + g[0]);
                EngineLoop.Frame();
                break;
            // Only the flag is set and no frame runs, so the effect shows at the next action that
            // runs one.
            case "sink": World.Find(rest).GetComponent<BoatDamage>().sunk = true; break;
            case "wait": EngineLoop.Run(Number(rest)); break;
            case "sleep": World.Sleep(Number(rest)); break;
            case "save": World.Save(); break;
            case "load": World.Load(); break;
            case "newgame": World.NewGame(); break;
            case "rescue": Recovery.instance.RecoverPlayer(); EngineLoop.Frame(); break;
            case "screen": Screen(); break;
            case "mod": Mod(rest); break;
            default: Console.WriteLine("! unknown action: " + verb); break;
        }
    }

    // The other mod acts: a public static method of a loaded mod stand-in, "Type.Method arg, arg" (a property's
    // setter is set_Name); each argument is read as its parameter's type, a GameObject by its path.
    static void Mod(string call)
    {
        // The dot used is the last one before the first space, so "A.B.M 1, x" calls M on type
        // "A.B". Arguments are split on commas, so no argument can itself contain a comma.
        int space = call.IndexOf(' '), dot = (space < 0 ? call : call.Substring(0, space)).LastIndexOf('.');
        string[] args = space < 0 ? new string[0] : call.Substring(space + 1).Split(',').Select(a => a.Trim()).ToArray();
        // Every loaded assembly is asked for the type by its full name, and the first that has it
        // wins.
        var type = dot < 0 ? null : AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(call.Substring(0, dot))).FirstOrDefault(t => t != null);
        // An overload is chosen by name and argument count only, taking the first match.
        var method = type?.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(m => m.Name == call.Substring(dot + 1, (space < 0 ? call.Length : space) - dot - 1) && m.GetParameters().Length == args.Length);
        if (method == null) { Console.WriteLine("! no such mod call: " + call); return; }
        // GameObject parameters are found by path through World.Find. Other parameters are
        // converted with Convert.ChangeType in invariant culture, so "1.5" becomes 1.5f for a
        // float.
        var values = method.GetParameters().Select((p, i) => p.ParameterType == typeof(GameObject) ? World.Find(args[i])
            : Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
        // An exception inside the called method arrives wrapped in a TargetInvocationException, so
        // the main loop prints the wrapper's message.
        var result = method.Invoke(null, values);
        // Methods that return a value have it printed after "= ", for example "= True".
        if (method.ReturnType != typeof(void)) Console.WriteLine("= " + result);
    }

    /// <summary>
    /// Invariant culture makes "0.5" parse the same in every locale. Text that is not a number
    /// throws.
    /// </summary>
    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// Names are matched without regard to case, so "return" gives KeyCode.Return.
    /// </summary>
    static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name.Trim(), true);

    // One frame per character; \n is Enter, \e Escape, \b Backspace.
    static void TypeText(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Only n, e and b are escapes; any other escaped character is typed as itself, so a
            // doubled backslash types one. A backslash at the very end is typed as is.
            if (c == '\\' && i + 1 < text.Length)
            {
                char e = text[++i];
                c = e == 'n' ? '\n' : e == 'e' ? '\x1b' : e == 'b' ? '\b' : e;
            }
            var keys = new List<KeyCode>();
            // A digit maps to its Alpha key, so '7' gives Alpha7. A letter maps to its A–Z key, so
            // 'C' gives KeyCode.C. Other punctuation gets no key code but is still sent as typed
            // text.
            if (c == '\n') keys.Add(KeyCode.Return);
            else if (c == '\x1b') keys.Add(KeyCode.Escape);
            else if (c == '\b') keys.Add(KeyCode.Backspace);
            else if (c == ' ') keys.Add(KeyCode.Space);
            else if (char.IsDigit(c)) keys.Add(KeyCode.Alpha0 + (c - '0'));
            else if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z') keys.Add(KeyCode.A + (char.ToLowerInvariant(c) - 'a'));
            // Upper-case letters also hold LeftShift, so 'C' sends C with LeftShift.
            if (char.IsUpper(c)) keys.Add(KeyCode.LeftShift);
            // Escape sends no typed character; every other character, including Enter and
            // Backspace, is sent as text.
            EngineLoop.SetKeys(keys, c == '\x1b' ? "" : c.ToString());
            EngineLoop.Frame();
        }
    }

    // What the player reads, and what there is to click on the open board or menu, by number, path or label.
    static void Screen()
    {
        Console.Write(World.Screen());
        int number = 0;
        // Numbering starts at 1 in the same order that "click #n" uses. Line breaks in labels are
        // printed as \n so a listed label can be pasted back into a click.
        foreach (var button in Clickables())
            Console.WriteLine("[click] #" + ++number + " " + World.Path(button.transform) + (Label(button) != null ? "  = " + Label(button).Replace("\n", "\\n") : ""));
        Plates();
    }

    // The name plates in sight: the board's picture (while its print is held), the life-size plate and the
    // plate items (prefabs 650-655), with where their face's ink lies over the bare face wood (pixels from the top left).
    static void Plates()
    {
        // Every MeshRenderer in the scene is examined, and the output follows the order
        // FindObjectsOfType returns them in.
        foreach (var r in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
        {
            var prefab = r.GetComponent<SaveablePrefab>();
            // The picture line is printed whether or not the renderer passes the plate filter
            // below.
            if (r.sharedMaterial && r.sharedMaterial.mainTexture is RenderTexture print && print.IsCreated())
                Console.WriteLine("[picture] " + World.Path(r.transform));
            if (r.name != "Shipwright plate preview" && !(prefab && prefab.prefabIndex >= 650 && prefab.prefabIndex <= 655)) continue;
            // The face is the first material whose main texture name ends in " name plate face".
            // The wood is the texture named by swapping that ending for "-face-wood", so "X name
            // plate face" looks for "X-face-wood". Without either texture, the face stays "bare".
            var face = r.sharedMaterials.Select(m => m ? m.mainTexture as Texture2D : null).FirstOrDefault(t => t && t.name.EndsWith(" name plate face"));
            var wood = face ? Resources.FindObjectsOfTypeAll<Texture2D>().FirstOrDefault(t => t.name == face.name.Replace(" name plate face", "-face-wood")) : null;
            string ink = "bare";
            if (wood)
            {
                Color32[] a = face.GetPixels32(), b = wood.GetPixels32();
                // Pixels are compared on red, green and blue only, so a change in alpha alone
                // counts as bare.
                var at = Enumerable.Range(0, a.Length).Where(i => a[i].r != b[i].r || a[i].g != b[i].g || a[i].b != b[i].b).ToList();
                if (at.Count > 0)
                    ink = "inked at x " + at.Min(i => i % face.width) + ".." + at.Max(i => i % face.width) + ", y " + (face.height - 1 - at.Max(i => i / face.width))
                        + ".." + (face.height - 1 - at.Min(i => i / face.width)) + " of " + face.width + "x" + face.height;
            }
            Console.WriteLine("[plate] " + World.Path(r.transform) + ": face " + ink);
        }
    }

    static IEnumerable<GoPointerButton> Clickables()
    {
        // The board is listed before the shipyard UI. One that is missing or inactive is skipped,
        // so the numbers shift when a different set is open.
        foreach (var path in new[] { "mission board/Shipwright board", "shipyard UI/UI" })
        {
            var open = World.Find(path);
            if (!open || !open.activeInHierarchy) continue;
            // GetComponentsInChildren skips inactive objects here, and disabled buttons are also
            // left out.
            foreach (var button in open.GetComponentsInChildren<GoPointerButton>())
                if (button.enabled) yield return button;
        }
    }

    // The text a button shows: its own, or its row's.
    static string Label(GoPointerButton button)
    {
        // A TextMesh anywhere below the button, even an inactive one, wins over the parent's
        // "text" child. With neither, the label is null, so the button matches no label and is
        // listed without "=".
        var text = button.GetComponentInChildren<TextMesh>(true) ?? button.transform.parent?.Find("text")?.GetComponent<TextMesh>();
        return text ? text.text : null;
    }
}
