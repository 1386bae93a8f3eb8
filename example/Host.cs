// The example host: plays the game and BepInEx for the plug-in. It loads the plug-in as the
// chainloader does, makes a small world, and runs one command a line, each followed by a frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SmartContainers.Example
{
    /// <summary>
    /// Each host rewires shared static state: HostOutput.Write, Paths.ConfigPath and
    /// ZInput.instance. Dispose tears the world down and resets them, so a second host built before
    /// the first is disposed would take over that state.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// One frame lasts 0.05 s of game time, and every command runs exactly one frame after
        /// itself, so twenty commands advance the world by one second.
        /// </summary>
        const float FrameSeconds = 0.05f;
        /// <summary>
        /// Holds every line the host writes, including the "&gt; command" echoes, plugin log lines
        /// and effect reports. The same text also goes to the optional writer.
        /// </summary>
        public readonly List<string> Output = new List<string>();
        readonly TextWriter writer;
        /// <summary>
        /// Chest names are matched without regard to case, so "open a" finds chest "A". Placing a
        /// chest under an existing name replaces the earlier entry.
        /// </summary>
        readonly Dictionary<string, Container> chests = new Dictionary<string, Container>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The parent of the item and effect templates is created inactive, so the templates stay
        /// out of play. An EffectProbe reports only from an active copy.
        /// </summary>
        readonly Transform prefabs;
        BaseUnityPlugin plugin;

        public Player Player { get; }
        public string ConfigFile => plugin.Config.ConfigFilePath;

        public Host(string configFolder, TextWriter writer = null)
        {
            this.writer = writer;
            // This is set before the plugin loads because ManualLogSource writes through
            // HostOutput.Write. Without it, the plugin's log lines from loading would be missing
            // from Output.
            HostOutput.Write = Write;
            // This must come before LoadPlugins, because the BaseUnityPlugin constructor reads
            // Paths.ConfigPath to build the path of the plugin's GUID.cfg.
            Paths.ConfigPath = configFolder;

            // The plug-in loads before the world exists, as at game start.
            plugin = Chainloader.LoadPlugins(typeof(Mod).Assembly).Single();
            // This first frame runs the plugin with no world objects yet, as at game start.
            // Single() above throws unless the assembly has exactly one plugin class.
            Frames.Step(FrameSeconds);

            var prefabRoot = new GameObject("Prefabs");
            prefabRoot.SetActive(false);
            prefabs = prefabRoot.transform;
            // The game singletons are created one after another. ObjectDB is filled with the items
            // before anything can look them up through ObjectDB.instance.
            new GameObject("Ground");
            new GameObject("ZNet").AddComponent<ZNet>();
            ObjectDB db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            LoadItems(db);
            ZNetScene scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
            scene.m_prefabs.Add(Effect("sfx_lootspawn"));
            scene.m_prefabs.Add(Effect("vfx_Potion_health_medium"));
            new GameObject("Game").AddComponent<Game>();
            new GameObject("MessageHud").AddComponent<MessageHud>();
            new GameObject("Console").AddComponent<Console>();
            ZInput.instance = new ZInput();
            new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();

            var player = new GameObject("Player");
            player.AddComponent<ZNetView>();
            Player = player.AddComponent<Player>();
            Player.m_skillLevelupEffects.m_effectPrefabs = new[] { Effect("vfx_skillup") };
            // This frame lets the world and the player run once before the first command arrives.
            Frames.Step(FrameSeconds);
        }

        /// <summary>
        /// Registers an effect template. When the game spawns a copy, the copy's EffectProbe prints
        /// a Sound or Effect line and destroys itself.
        /// </summary>
        GameObject Effect(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(prefabs);
            go.AddComponent<EffectProbe>();
            return go;
        }

        /// <summary>
        /// Each items.csv row holds the prefab name, name token, description, ItemType and max
        /// stack, for example "Wood,$item_wood,A log,Material,50". Blank rows and rows starting
        /// with "#" are skipped. A malformed number or type throws from the constructor.
        /// </summary>
        void LoadItems(ObjectDB db)
        {
            foreach (string line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "items.csv")))
            {
                if (line.StartsWith("#") || line.Trim().Length == 0) continue;
                string[] f = line.Split(',');
                var prefab = new GameObject(f[0]);
                prefab.transform.SetParent(prefabs);
                ItemDrop drop = prefab.AddComponent<ItemDrop>();
                drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
                {
                    m_name = f[1], m_description = f[2], m_maxStackSize = int.Parse(f[4]),
                    m_itemType = (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), f[3]),
                };
                drop.m_itemData.m_dropPrefab = prefab;
                db.m_items.Add(prefab);
                // The token's first character is dropped to form the localization key, so
                // "$item_wood" registers the word "item_wood".
                Localization.instance.AddWord(f[1].Substring(1), f[2]);
            }
        }

        void Write(string line)
        {
            Output.Add(line);
            writer?.WriteLine(line);
        }

        /// <summary>Echoes the line, runs it, then runs a frame.</summary>
        public void Run(string line)
        {
            // Every line is echoed first, even a blank one. A blank line then returns without
            // running a frame.
            Write("> " + line);
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            try
            {
                // Only the command word is lowercased; arguments keep their case, because item
                // prefabs and config keys are matched exactly.
                Execute(words[0].ToLowerInvariant(), words.Skip(1).ToArray(), line);
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is KeyNotFoundException || e is IndexOutOfRangeException)
            {
                // Only these exception types become an "error:" line, which covers a missing
                // argument (IndexOutOfRange) or a bad number (Format). Any other exception escapes
                // Run, and that command's frame is skipped.
                Write("error: " + e.Message);
            }
            // The frame runs even after an error line, so timing stays one frame per command.
            Step();
        }

        void Step()
        {
            Frames.Step(FrameSeconds);
            ZInput.EndFrame();
        }

        void Execute(string command, string[] args, string line)
        {
            switch (command)
            {
                case "chest": PlaceChest(args); break;
                case "drawer":
                    // "drawer Wood 2 3 40" records a Wood drawer at x 2, z 3 holding 40. Without a
                    // fourth argument the amount is 0. Prefab() rejects an unknown item before
                    // anything is added.
                    ItemDrawers_API.Placed.Add(new ItemDrawers_API.Drawer
                    {
                        Prefab = Prefab(args[0]).name, Position = At(args[1], args[2]), Amount = args.Length > 3 ? int.Parse(args[3]) : 0,
                    });
                    break;
                // "give Wood 10" adds a fresh stack of 10 Wood to the player's inventory.
                case "give": Player.GetInventory().AddItem(NewItem(args[0], int.Parse(args[1]))); break;
                case "open": Open(Chest(args[0])); break;
                case "close": InventoryGui.instance.Hide(); break;
                // Several keys can be held at once, as in "hold LeftShift Mouse0". They stay held
                // until "release".
                case "hold": foreach (string key in args) Key(key, false); break;
                case "press": Key(args[0], true); break;
                case "release": Input.ReleaseAll(); ZInput.ReleaseAll(); break;
                case "move": Move(args[0]); break;
                // The arguments are rejoined with spaces, so button labels containing spaces can
                // be clicked.
                case "click": Click(string.Join(" ", args)); break;
                // The field gets onSelect and focus before its text changes, in the same order as
                // a player clicking into it and then typing.
                case "type":
                    (TMP_InputField typed, string text) = Field(string.Join(" ", args));
                    typed.onSelect.Invoke(typed.text);
                    typed.Select();
                    typed.text = text;
                    break;
                case "submit":
                    TMP_InputField field = Field(string.Join(" ", args)).Item1;
                    field.onSubmit.Invoke(field.text);
                    field.Deselect();
                    break;
                case "wait":
                    // The wait is rounded to whole frames by stopping at half a frame. "wait 1"
                    // steps while t is 1.0, 0.95 … 0.05, which makes 20 frames, then Run adds its
                    // own frame.
                    for (float t = float.Parse(args[0], CultureInfo.InvariantCulture); t > FrameSeconds / 2; t -= FrameSeconds) Step();
                    break;
                case "peer":
                    // "peer Bob mod lag 0.5" adds a modded peer named Bob with 0.5 lag. The lag
                    // index must be above 0 because index 0 holds the name.
                    int lag = Array.IndexOf(args, "lag");
                    ZNet.instance.AddPeer(args[0], args.Contains("mod"), lag > 0 ? float.Parse(args[lag + 1], CultureInfo.InvariantCulture) : 0f);
                    break;
                // The peer name "me" stands for the local peer; see Peer below.
                case "owner": Chest(args[0]).m_nview.GetZDO().SetOwner(Peer(args[1]).m_uid); break;
                // "inuse A" marks chest A as in use, and "inuse A off" clears the mark.
                case "inuse": Chest(args[0]).SetInUse(!(args.Length > 1 && args[1] == "off")); break;
                // Everything after the key is the value, so "set General Name My chest" stores "My
                // chest".
                case "set": Set(args[0], args[1], string.Join(" ", args.Skip(2))); break;
                case "event": Event(args[0]); break;
                case "show": Show(); break;
                default: throw new ArgumentException("unknown command " + command);
            }
        }

        /// <summary>
        /// The ground is flat, so y is always 0. The invariant culture means "1.5" parses the same
        /// whatever the machine's locale.
        /// </summary>
        static Vector3 At(string x, string z) =>
            new Vector3(float.Parse(x, CultureInfo.InvariantCulture), 0f, float.Parse(z, CultureInfo.InvariantCulture));

        static GameObject Prefab(string name) =>
            ObjectDB.instance.GetItemPrefab(name) ?? throw new ArgumentException("unknown item " + name);

        /// <summary>
        /// The template's item data is cloned, so setting the stack and drop prefab here leaves the
        /// ObjectDB template untouched.
        /// </summary>
        public static ItemDrop.ItemData NewItem(string prefab, int count)
        {
            GameObject source = Prefab(prefab);
            ItemDrop.ItemData item = source.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = count;
            item.m_dropPrefab = source;
            return item;
        }

        /// <summary>
        /// The "&amp;&amp; c" test uses Unity's destroyed-object check. A chest whose object was
        /// destroyed counts as unknown, just like a name that was never placed.
        /// </summary>
        public Container Chest(string name) =>
            chests.TryGetValue(name, out Container c) && c ? c : throw new ArgumentException("unknown chest " + name);

        ZNetPeer Peer(string name) =>
            name == "me" ? ZNet.instance.m_localPeer
            : ZNet.instance.m_peers.FirstOrDefault(p => p.m_playerName == name) ?? throw new ArgumentException("unknown peer " + name);

        /// <summary>
        /// The syntax is "chest NAME X Z [KIND] [ITEM:COUNT ...]". The fourth argument is a kind
        /// only if it has no colon. For example, "chest A 0 5 ship Wood:10" puts A under an
        /// "A_ship" object carrying Ship and fills it with 10 Wood.
        /// </summary>
        void PlaceChest(string[] args)
        {
            Vector3 at = At(args[1], args[2]);
            string kind = args.Length > 3 && !args[3].Contains(":") ? args[3].ToLowerInvariant() : "chest";
            var go = new GameObject(args[0]);
            go.transform.position = at;
            if (kind == "ship" || kind == "cart")
            {
                var vehicle = new GameObject(args[0] + "_" + kind);
                vehicle.transform.position = at;
                if (kind == "ship") vehicle.AddComponent<Ship>(); else vehicle.AddComponent<Vagon>();
                go.transform.SetParent(vehicle.transform);
            }
            else if (kind == "tombstone") go.AddComponent<TombStone>();
            else if (kind != "chest") throw new ArgumentException("unknown kind " + kind);
            // The ZNetView is added before the Container on the same object, and the items go in
            // only after the Container exists.
            go.AddComponent<ZNetView>();
            Container chest = go.AddComponent<Container>();
            chest.m_name = args[0];
            foreach (string spec in args.Skip(3).Where(a => a.Contains(":")))
            {
                string[] parts = spec.Split(':');
                chest.GetInventory().AddItem(NewItem(parts[0], int.Parse(parts[1])));
            }
            chests[args[0]] = chest;
        }

        void Open(Container chest)
        {
            // The game opens a chest that nobody else has open, and takes it over.
            ZDO zdo = chest.m_nview.GetZDO();
            // A chest that is in use but already owned by this client opens again. Only one in use
            // under another owner is refused.
            if (chest.IsInUse() && zdo.GetOwner() != ZNet.GetUID())
            {
                Player.Message(MessageHud.MessageType.Center, "$msg_inuse");
                return;
            }
            zdo.SetOwner(ZNet.GetUID());
            InventoryGui.instance.Show(chest);
        }

        /// <summary>
        /// A name that parses as a Unity KeyCode, in any case, drives Input and switches ZInput to
        /// mouse mode. Any other name, such as "JoyLStick", is treated as a ZInput button.
        /// </summary>
        static void Key(string name, bool press)
        {
            if (Enum.TryParse(name, true, out KeyCode key))
            {
                if (press) Input.Press(key); else Input.Hold(key);
                ZInput.UseMouse();
            }
            else if (press) ZInput.PressButton(name);
            else ZInput.HoldButton(name);
        }

        void Move(string prefab)
        {
            // Move needs an open chest. The first stack in the player's inventory whose prefab has
            // the given name is moved into it.
            Container open = InventoryGui.instance.m_currentContainer ?? throw new ArgumentException("no chest is open");
            ItemDrop.ItemData item = Player.GetInventory().m_inventory.FirstOrDefault(i => i.m_dropPrefab.name == prefab)
                ?? throw new ArgumentException("no " + prefab + " in the bag");
            open.GetInventory().MoveItemToThis(Player.GetInventory(), item);
        }

        /// <summary>The screens now visible: the inventory's container panel, then overlays on top.</summary>
        IEnumerable<Transform> Screens()
        {
            // The container panel comes first, so Click and Field prefer its controls over those
            // of any other active Canvas root. InventoryGui's own root is skipped to avoid listing
            // the panel twice.
            if (InventoryGui.instance && InventoryGui.instance.m_container.gameObject.activeInHierarchy)
                yield return InventoryGui.instance.m_container;
            foreach (GameObject root in GameObject.Roots)
                if (root.activeInHierarchy && root.GetComponent<Canvas>() && !root.GetComponent<InventoryGui>()) yield return root.transform;
        }

        /// <summary>
        /// Walks depth-first, parents before children. An inactive object hides its whole subtree.
        /// </summary>
        static IEnumerable<Transform> Visible(Transform t)
        {
            if (!t.gameObject.activeInHierarchy) yield break;
            yield return t;
            foreach (Transform child in t)
                foreach (Transform v in Visible(child)) yield return v;
        }

        /// <summary>
        /// Uses the first TMP_Text found in the object or its children when that text is enabled.
        /// Otherwise the object's name stands in.
        /// </summary>
        static string Label(Component c)
        {
            TMP_Text text = c.GetComponentInChildren<TMP_Text>();
            return text && text.enabled ? text.text : c.name;
        }

        void Click(string spec)
        {
            // Only the last "/" separates the parent from the label. In "Panel/Save", "Save" must
            // be a visible, interactable button, and some ancestor must be named or labelled
            // "Panel".
            string parent = spec.Contains("/") ? spec.Substring(0, spec.LastIndexOf('/')) : null;
            string label = spec.Substring(spec.LastIndexOf('/') + 1);
            Button button = Screens().SelectMany(Visible)
                .Select(t => t.GetComponent<Button>())
                .Where(b => b && b.interactable)
                .Where(b => Named(b, label))
                .FirstOrDefault(b => parent == null || Ancestors(b.transform).Any(a => Named(a, parent)));
            if (!button) throw new ArgumentException("no button " + spec);
            // Only the first match in Screens order is clicked.
            button.onClick.Invoke();
        }

        /// <summary>By its label, its label with a count after it, or its object's name.</summary>
        static bool Named(Component c, string label) =>
            Label(c) == label || Label(c).StartsWith(label + " (") || c.name == label;

        static IEnumerable<Transform> Ancestors(Transform t)
        {
            for (Transform a = t.parent; a != null; a = a.parent) yield return a;
        }

        /// <summary>The visible field whose placeholder starts the text, and the rest of the text.</summary>
        (TMP_InputField, string) Field(string spec)
        {
            // For example, a field with the placeholder "Group name" matches the spec "Group name
            // Ores" and yields "Ores". The bare placeholder matches with empty text.
            foreach (TMP_InputField f in Screens().SelectMany(Visible).Select(t => t.GetComponent<TMP_InputField>()).Where(f => f))
            {
                string placeholder = ((TMP_Text)f.placeholder).text;
                if (spec == placeholder || spec.StartsWith(placeholder + " ")) return (f, spec.Substring(placeholder.Length).Trim());
            }
            throw new ArgumentException("no field " + spec);
        }

        void Set(string section, string key, string value)
        {
            var definition = new ConfigDefinition(section, key);
            // Section and key must match exactly. Once the plugin is unloaded, every set fails
            // here.
            if (!plugin || !plugin.Config.Keys.Contains(definition)) throw new ArgumentException("no setting " + definition);
            // A value that cannot be read keeps the old value with no error line (see
            // SetSerializedValue).
            plugin.Config[definition].SetSerializedValue(value);
        }

        void Event(string name)
        {
            switch (name)
            {
                case "teleport":
                    // Teleports the player in place, then steps frames until the teleport
                    // finishes.
                    Player.TeleportTo(Player.transform.position);
                    while (Player.m_teleporting) Step();
                    break;
                case "death": Player.OnDeath(); break;
                case "logout": Game.instance.SavePlayerProfile(true); break;
                case "server": ZNet.instance.OpenServer(); break;
                case "unload": Unload(); break;
                default: throw new ArgumentException("unknown event " + name);
            }
        }

        void Unload()
        {
            // The plugin field is left set. Unity's destroyed-object check then makes "if
            // (plugin)" false, so a second unload does nothing.
            if (plugin) Object.Destroy(plugin);
        }

        static string Items(Inventory inventory) =>
            inventory.m_inventory.Count == 0 ? "(empty)"
            : string.Join(", ", inventory.m_inventory.Select(i => $"{i.m_dropPrefab.name} x{i.m_stack}"));

        void Show()
        {
            Write("Player: " + Items(Player.GetInventory()));
            foreach (KeyValuePair<string, Container> pair in chests.Where(p => p.Value))
            {
                ZDO zdo = pair.Value.m_nview.GetZDO();
                // The owner part is left out when this client owns the chest. An owner id with no
                // known peer prints an empty name.
                string owner = zdo.GetOwner() == ZNet.GetUID() ? "" : " (owner " + ZNet.instance.GetPeer(zdo.GetOwner())?.m_playerName + ")";
                Write($"Chest {pair.Key}{owner}{(pair.Value.IsInUse() ? " in use" : "")}: {Items(pair.Value.GetInventory())}");
            }
            foreach (ItemDrawers_API.Drawer d in ItemDrawers_API.Placed)
                Write($"Drawer {d.Prefab} at ({d.Position.x}, {d.Position.z}): {d.Amount}");
            foreach (Transform screen in Screens())
            {
                Write("Screen " + screen.name + ":");
                foreach (Transform t in Visible(screen))
                {
                    // Buttons print as [label] and input fields as {text}, or {placeholder} when
                    // empty. Plain text prints only outside buttons and fields, with rich-text
                    // tags stripped and line breaks turned into spaces.
                    if (t.GetComponent<Button>() is Button b) Write("  [" + Label(b) + "]");
                    else if (t.GetComponent<TMP_InputField>() is TMP_InputField f) Write("  {" + (f.text.Length > 0 ? f.text : ((TMP_Text)f.placeholder).text) + "}");
                    else if (t.GetComponent<TMP_Text>() is TMP_Text text && text.enabled && text.text.Length > 0
                        && !Ancestors(t).Any(a => a.GetComponent<Button>() || a.GetComponent<TMP_InputField>()))
                        Write("  " + System.Text.RegularExpressions.Regex.Replace(text.text, "<[^>]*>", "").Replace("\n", " "));
                }
            }
        }

        /// <summary>Unloads the plug-in and takes the world down, so the next host starts anew.</summary>
        public void Dispose()
        {
            // The player leaves the chest first, so what the plug-in has open closes as in the game.
            if (InventoryGui.instance) InventoryGui.instance.Hide();
            // This frame lets the plugin react to the close before it is unloaded.
            Step();
            Unload();
            // Every root object is destroyed, including the BepInEx manager and the prefab root,
            // which clears the scene for the next host.
            foreach (GameObject root in GameObject.Roots) Object.Destroy(root);
            Input.ReleaseAll();
            ZInput.ReleaseAll();
            ZInput.UseMouse();
            ZInput.instance = null;
            ZDOMan.instance = null;
            ItemDrawers_API.Placed.Clear();
            UITooltip.HideTooltip();
            // Output goes back to the console, since this host's Output and writer no longer
            // apply.
            HostOutput.Write = line => System.Console.WriteLine(line);
        }
    }

    /// <summary>A played sound or effect: says so, then goes away.</summary>
    public sealed class EffectProbe : MonoBehaviour
    {
        void Start()
        {
            // Spawned copies carry a "(Clone)" suffix, which is removed so the report uses the
            // template name. Names starting with "sfx" report as sounds; the rest report with
            // their x and z position.
            string what = name.Replace("(Clone)", "");
            HostOutput.Write(what.StartsWith("sfx") ? "Sound: " + what : $"Effect: {what} at ({transform.position.x}, {transform.position.z})");
            Destroy(gameObject);
        }
    }
}
