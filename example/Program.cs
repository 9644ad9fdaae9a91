// Plays the game client's part: creates the stand-in client on the assets copied beside the mod, loads
// Zenmelor's Calculator into it, passes each line of standard input to it as the player's input, and
// draws every opened dialog after each line.
using System;
using System.IO;
using System.Linq;
using ObtaLio;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

// Drives the mod from standard input: it builds the client on the assets folder beside the
// executable, in the game mode named by the first argument (case ignored; an unknown name throws;
// Survival if none). It starts the mod's client side when the mod asks to load there. It then
// turns each line into at most one action on the opened dialogs and prints them all, finding the
// elements against the dialogs open before that action.
var gameMode = args.Length > 0 ? Enum.Parse<EnumGameMode>(args[0], true) : EnumGameMode.Survival;
var client = new StandInClient(Path.Combine(AppContext.BaseDirectory, "assets"), gameMode);
var mod = new ObtaLioMod();
if (mod.ShouldLoad(EnumAppSide.Client))
{
    mod.StartClientSide(client);
}

string line;
while ((line = Console.ReadLine()) != null)
{
    // Splitting into at most three words lets typed text keep its spaces: "type amount 1 2" gives
    // key "amount" and text "1 2".
    var words = line.Split(' ', 3);
    var composers = client.Gui.OpenedGuis.Select(dialog => dialog.SingleComposer).ToList();
    var elements = composers.SelectMany(composer => composer.Elements).ToList();
    var numberInput = composers.Select(composer => composer.GetNumberInput(words.ElementAtOrDefault(1))).FirstOrDefault(input => input != null);
    var slider = composers.Select(composer => composer.GetSlider(words.ElementAtOrDefault(1))).FirstOrDefault(found => found != null);
    // A button matches only when the whole line is "click " followed by its exact text.
    var button = elements.OfType<GuiElementTextButton>().FirstOrDefault(found => "click " + found.Text == line);
    var titleBar = elements.OfType<GuiElementDialogTitleBar>().FirstOrDefault();

    if (words[0] == "key" && words.Length == 2 && Enum.TryParse(words[1], out GlKeys key))
    {
        client.Input.PressKey(key);
    }
    else if (button != null)
    {
        button.Click();
    }
    else if (line == "close" && titleBar != null)
    {
        titleBar.ClickClose();
    }
    else if (words[0] == "type" && numberInput != null)
    {
        // A missing text types an empty string, which still calls the input's change handler.
        numberInput.SetValue(words.ElementAtOrDefault(2) ?? "");
    }
    else if (words[0] == "slide" && slider != null && int.TryParse(words.ElementAtOrDefault(2), out int value))
    {
        slider.Drag(value);
    }
    else
    {
        Console.WriteLine("Takes: key F9 | click <button text> | close | type <input key> <text> | slide <slider key> <value>");
    }

    if (client.Gui.OpenedGuis.Count == 0)
    {
        Console.WriteLine("(no dialog is open)");
    }
    foreach (var dialog in client.Gui.OpenedGuis)
    {
        dialog.SingleComposer.Draw(Console.Out);
    }
}

mod.Dispose();
