// Stands in for the Vintage Story client: the client API that the game hands to a mod, with its
// assets, language files, hotkeys and opened dialogs doing real work for the host that creates it.
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace Vintagestory.API.Client
{
    public interface ICoreClientAPI
    {
        Logger Logger { get; }
        ClientInput Input { get; }
        AssetManager Assets { get; }
        ClientGui Gui { get; }
        ClientWorld World { get; }
    }

    /// <summary>
    /// The client on an assets folder (its assets/&lt;domain&gt;/... files), with the player in the given game mode.
    /// </summary>
    public class StandInClient : ICoreClientAPI
    {
        public Logger Logger { get; } = new();
        public ClientInput Input { get; } = new();
        public AssetManager Assets { get; }
        public ClientGui Gui { get; } = new();
        public ClientWorld World { get; } = new();

        public StandInClient(string assetsPath, EnumGameMode gameMode)
        {
            Assets = new AssetManager(assetsPath);
            Lang.Load(assetsPath);
            World.Player.WorldData.CurrentGameMode = gameMode;
        }
    }

    public class ClientWorld
    {
        public ClientPlayer Player { get; } = new();
    }

    public class ClientPlayer
    {
        public PlayerWorldData WorldData { get; } = new();
    }

    public class PlayerWorldData
    {
        public EnumGameMode CurrentGameMode { get; set; }
    }

    public class ClientGui
    {
        public List<GuiDialog> OpenedGuis { get; } = new();

        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds)
        {
            return new GuiComposer(dialogName);
        }
    }

    public enum GlKeys
    {
        F9
    }

    public enum HotkeyType
    {
        CharacterControls
    }

    public class KeyCombination
    {
        public int KeyCode { get; set; }
    }

    public class HotKey
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public GlKeys Key { get; set; }
        public ActionConsumable<KeyCombination> Handler { get; set; }
    }

    public class ClientInput
    {
        private readonly Dictionary<string, HotKey> hotKeys = new();

        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type, bool altPressed, bool ctrlPressed, bool shiftPressed)
        {
            hotKeys[hotkeyCode] = new HotKey { Code = hotkeyCode, Name = name, Key = key };
        }

        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler)
        {
            hotKeys[hotkeyCode].Handler = handler;
        }

        /// <summary>
        /// The host's key press: calls the handler of each hotkey bound to that key.
        /// </summary>
        public void PressKey(GlKeys key)
        {
            foreach (var hotKey in hotKeys.Values)
            {
                if (hotKey.Key == key)
                {
                    hotKey.Handler?.Invoke(new KeyCombination { KeyCode = (int)key });
                }
            }
        }
    }
}
