// Stand-in for the game's own classes (global namespace): what is on screen besides the world -
// Minimap (with its fog of war), MessageHud (messages shown to the player), Terminal (the console
// and its commands), GuiScaler (the UI scale) and Utils. Plain bodies written from what the plugin
// and the example host need of them.
//
// The game's console class is not stood in for under the name "Console": a global type of that
// name would hide System.Console from any code in (or under) the global namespace. The Terminal
// keeps the console's instance instead (Terminal.instance).
using System;
using System.Collections.Generic;
using UnityEngine;

// The map: reveals the fog of war around the player as they go, and uploads the fog texture to the
// graphics card each time more is revealed.
public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large,
    }

    public static Minimap instance;

    public MapMode m_mode = MapMode.Small;

    // Fog pixels along each side, and metres per pixel; the map is centred on the world's origin.
    public int m_textureSize = 128;
    public float m_pixelSize = 16f;
    public float m_exploreRadius = 100f;

    private Texture2D m_fogTexture;
    private bool[] m_explored;

    private void Awake()
    {
        instance = this;
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize);
        m_explored = new bool[m_textureSize * m_textureSize];
        var fog = new Color[m_textureSize * m_textureSize];
        for (int i = 0; i < fog.Length; i++)
        {
            fog[i] = Color.white;
        }
        m_fogTexture.SetPixels(fog);
        m_fogTexture.Apply();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Explores around the player (or the camera when there is none).
    private void Update()
    {
        if (Player.m_localPlayer != null)
        {
            Explore(Player.m_localPlayer.transform.position, m_exploreRadius);
            return;
        }
        Camera camera = Utils.GetMainCamera();
        if (camera != null)
        {
            Explore(camera.transform.position, m_exploreRadius);
        }
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
    }

    // Clears the fog within radius of p; the texture goes to the graphics card if any was cleared.
    private void Explore(Vector3 p, float radius)
    {
        int size = m_textureSize;
        int centerX = WorldToPixel(p.x);
        int centerY = WorldToPixel(p.z);
        int reach = Mathf.CeilToInt(radius / m_pixelSize);
        float radiusSquared = radius * radius;
        bool revealed = false;
        for (int y = centerY - reach; y <= centerY + reach; y++)
        {
            for (int x = centerX - reach; x <= centerX + reach; x++)
            {
                if (x < 0 || y < 0 || x >= size || y >= size || m_explored[y * size + x])
                {
                    continue;
                }
                float dx = (x - centerX) * m_pixelSize;
                float dy = (y - centerY) * m_pixelSize;
                if (dx * dx + dy * dy > radiusSquared)
                {
                    continue;
                }
                m_explored[y * size + x] = true;
                m_fogTexture.SetPixel(x, y, Color.clear);
                revealed = true;
            }
        }
        if (revealed)
        {
            m_fogTexture.Apply();
        }
    }

    private int WorldToPixel(float coordinate)
    {
        return Mathf.FloorToInt(coordinate / m_pixelSize) + m_textureSize / 2;
    }
}

// Messages to the player. Each one shown is kept in m_messages and printed to the console.
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft,
        Center,
    }

    public static MessageHud instance;

    public readonly List<string> m_messages = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text)
    {
        m_messages.Add(text);
        System.Console.WriteLine("[message " + type + "] " + text);
    }
}

// The console: a list of commands, run by the line typed, and the lines it has written.
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    // A typed line, split into words; Args[0] is the command itself.
    public class ConsoleEventArgs
    {
        public readonly string[] Args;
        public readonly string FullLine;
        public readonly Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];
    }

    // One command. Making it adds it to the list of commands, under its name.
    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        public readonly bool IsSecret;

        private readonly ConsoleEvent m_action;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action,
            bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false,
            bool allowInDevBuild = false, bool remoteCommand = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool onlyAdmin = false, bool remoteAllowed = false)
        {
            Command = command;
            Description = description;
            m_action = action;
            IsSecret = isSecret;
            m_tabOptionsFetcher = optionsFetcher;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            m_action?.Invoke(args);
        }

        // What tab completion offers after the command's name.
        public List<string> GetTabOptions()
        {
            return m_tabOptionsFetcher != null ? m_tabOptionsFetcher() : new List<string>();
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    // The console open in the world, if any.
    public static Terminal instance;

    // Every line written, oldest first; the host prints and clears it.
    public readonly List<string> m_output = new List<string>();

    private void Awake()
    {
        instance = this;
        InitTerminal();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Sets up the built-in commands; other commands add themselves as they are made.
    private void InitTerminal()
    {
        new ConsoleCommand("help", "Shows the commands", args =>
        {
            var names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string name in names)
            {
                ConsoleCommand command = commands[name];
                if (!command.IsSecret)
                {
                    args.Context.AddString(command.Command + " - " + command.Description);
                }
            }
        });
        new ConsoleCommand("clear", "Clears the console", args => args.Context.m_output.Clear());
    }

    public void AddString(string text)
    {
        m_output.Add(text);
    }

    // Runs a typed line: its first word names the command, case aside.
    public void TryRunCommand(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            command.RunAction(args);
            return;
        }
        AddString("Unknown command: " + args[0]);
    }
}

// The game's UI scale: the GUI Scale slider, and the screen size the UI is laid out for.
public class GuiScaler : MonoBehaviour
{
    public static float m_largeGuiScale = 1f;
    public static int m_minWidth = 1920;
    public static int m_minHeight = 1080;
}

public static class Utils
{
    public static Camera GetMainCamera()
    {
        return Camera.main;
    }
}
