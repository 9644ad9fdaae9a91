/*
 * Loads only on the client, where startup creates one calculator dialog and binds F9 to a handler
 * that opens or closes it. The handler acts only for a player in survival or creative mode and
 * does nothing otherwise. Any exception during setup is logged instead of thrown, so the dialog
 * field may stay null. The handler checks for that, and Dispose releases the dialog when present.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace ObtaLio
{
    public class ObtaLioMod : ModSystem
    {
        private ICoreClientAPI capi;
        private GuiDialogOreCalculator calculator;
        
        public override bool ShouldLoad(EnumAppSide forSide)
        {
            // Server and universal sides are refused, so StartClientSide is the only start hook
            // this system runs.
            return forSide == EnumAppSide.Client;
        }
        
        public override void StartClientSide(ICoreClientAPI api)
        {
            this.capi = api;
            
            try
            {
                api.Logger.Notification("Zenmelor's Calculator: Initializing");
                
                // Create calculator instance
                this.calculator = new GuiDialogOreCalculator(api);
                
                // Register the hotkey
                api.Input.RegisterHotKey(
                    "obtalio_open",
                    Lang.Get("obtalio:hotkey-open-calculator"),
                    GlKeys.F9,
                    HotkeyType.CharacterControls,
                    false,
                    false,
                    false
                );
                
                api.Input.SetHotKeyHandler("obtalio_open", OnCalculatorHotkey);
                
                api.Logger.Notification("Zenmelor's Calculator: Initialized successfully");
            }
            catch (Exception ex)
            {
                api.Logger.Error("Zenmelor's Calculator: Error initializing mod: {0}", ex);
                api.Logger.Error("Zenmelor's Calculator: Stack trace: {0}", ex.StackTrace);
            }
        }
        
        private bool OnCalculatorHotkey(KeyCombination keyComb)
        {
            var player = this.capi?.World?.Player;
            
            // The player and world data can be absent, for example before the player has joined a
            // world.
            if (player?.WorldData == null || this.calculator == null)
            {
                return false;
            }
            
            // Only allow in survival or creative mode
            var gameMode = player.WorldData.CurrentGameMode;
            if (gameMode != EnumGameMode.Survival && gameMode != EnumGameMode.Creative)
            {
                return false;
            }
            
            // Toggle the dialog
            if (this.calculator.IsOpened())
            {
                this.calculator.TryClose();
            }
            else
            {
                this.calculator.TryOpen();
            }
            
            // True is returned only after a toggle; every refused case above returns false.
            return true;
        }
        
        public override void Dispose()
        {
            // The null-conditional call covers the case where startup failed before the dialog was
            // assigned.
            this.calculator?.Dispose();
        }
    }
}
