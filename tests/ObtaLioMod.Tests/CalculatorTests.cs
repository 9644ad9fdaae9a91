using System;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Xunit;

namespace ObtaLio.Tests
{
    /// <summary>
    /// Starts the mod as the game does, on the stand-in client over the mod's own assets, and works
    /// the calculator through its elements as a player would.
    /// </summary>
    public class CalculatorTests
    {
        private readonly StandInClient client;

        public CalculatorTests()
        {
            // xUnit builds a new instance for each test, so every test starts with its own
            // Survival client and the calculator already open.
            client = Start(EnumGameMode.Survival);
            client.Input.PressKey(GlKeys.F9);
        }

        /// <summary>
        /// The client reads the assets folder copied next to the test binaries, and the F9 hotkey
        /// exists only once StartClientSide has registered it.
        /// </summary>
        private static StandInClient Start(EnumGameMode gameMode)
        {
            var started = new StandInClient(Path.Combine(AppContext.BaseDirectory, "assets"), gameMode);
            new ObtaLioMod().StartClientSide(started);
            return started;
        }

        /// <summary>
        /// Single throws unless exactly one dialog is open, so every helper below fails once the
        /// dialog is closed.
        /// </summary>
        private GuiComposer Dialog => client.Gui.OpenedGuis.Single().SingleComposer;

        private string Nuggets => Dialog.GetRichtext("resultText").Text;

        /// <summary>
        /// Buttons are found by their label; a missing or repeated label makes Single throw.
        /// </summary>
        private GuiElementTextButton Button(string text) => Dialog.Elements.OfType<GuiElementTextButton>().Single(button => button.Text == text);

        private void Type(string text) => Dialog.GetNumberInput("ingotInput").SetValue(text);

        private void Slide(string metal, int value) => Dialog.GetSlider("slider_" + metal).Drag(value);

        /// <summary>
        /// Reads the four crucible slots as metal and count; Trim drops the trailing space of a
        /// slot with no count, so an unused slot reads just "Empty".
        /// </summary>
        private string Slots => string.Join(", ", Enumerable.Range(0, 4).Select(s => (Dialog.GetDynamicText("slot_metal_" + s).Text + " " + Dialog.GetDynamicText("slot_count_" + s).Text).Trim()));

        [Fact]
        public void LoadsOnTheClientSideOnly()
        {
            Assert.True(new ObtaLioMod().ShouldLoad(EnumAppSide.Client));
            Assert.False(new ObtaLioMod().ShouldLoad(EnumAppSide.Server));
        }

        [Fact]
        public void F9TogglesTheCalculatorInSurvivalAndCreativeOnly()
        {
            foreach (var gameMode in new[] { EnumGameMode.Survival, EnumGameMode.Creative })
            {
                var started = Start(gameMode);
                started.Input.PressKey(GlKeys.F9);
                Assert.Single(started.Gui.OpenedGuis);
                started.Input.PressKey(GlKeys.F9);
                Assert.Empty(started.Gui.OpenedGuis);
            }

            // In Spectator the same key press leaves no dialog open.
            var spectator = Start(EnumGameMode.Spectator);
            spectator.Input.PressKey(GlKeys.F9);
            Assert.Empty(spectator.Gui.OpenedGuis);
        }

        [Fact]
        public void PickingAnAlloyRebuildsTheDialogForIt()
        {
            Button("Brass").Click();

            Assert.Contains(Dialog.Elements.OfType<GuiElementStaticText>(), text => text.Text == "Brass");
            Assert.Equal(EnumButtonStyle.MainMenu, Button("Brass").Style);
            Assert.Equal(EnumButtonStyle.Normal, Button("Tin Bronze").Style);
            // Brass opens on 65 copper and 35 zinc, inside the ranges shown in the percentage
            // texts.
            Assert.Equal(65, Dialog.GetSlider("slider_copper").GetValue());
            Assert.Equal(35, Dialog.GetSlider("slider_zinc").GetValue());
            Assert.Null(Dialog.GetSlider("slider_tin"));
            Assert.Equal("65% (60-70%)", Dialog.GetStaticText("pct_copper").Text);
            Assert.Equal("35% (30-40%)", Dialog.GetStaticText("pct_zinc").Text);
            Assert.Equal("obtalio:icons/Ingot-brass.png", Dialog.Elements.OfType<GuiElementImage>().Single().ImageAsset.ToString());
        }

        [Fact]
        public void TheTargetIngotCountDrivesTheNuggets()
        {
            Type("10");
            // The default Tin Bronze: 10 ingots at 20 nuggets each make 200, split 180 copper and
            // 20 tin.
            Assert.Equal("game:material-copper: 180   game:material-tin: 20", Nuggets);

            Type("");
            // Empty and non-numeric text leave the last valid count of 10 in force.
            Type("ten");
            Assert.Equal("game:material-copper: 180   game:material-tin: 20", Nuggets);

            Type("0");
            // A count of zero gives the nuggets of one ingot, 18 and 2.
            Assert.Equal("game:material-copper: 18   game:material-tin: 2", Nuggets);
        }

        [Fact]
        public void DraggingOneSliderRebalancesTheOthers()
        {
            Button("Brass").Click();
            Type("10");
            // With two metals the other one takes the rest, 100 − 62 = 38 zinc, and the 200
            // nuggets split 124 and 76.
            Slide("copper", 62);

            Assert.Equal(38, Dialog.GetSlider("slider_zinc").GetValue());
            Assert.Equal("62% (60-70%)", Dialog.GetStaticText("pct_copper").Text);
            Assert.Equal("38% (30-40%)", Dialog.GetStaticText("pct_zinc").Text);
            Assert.Equal("game:material-copper: 124   game:material-zinc: 76", Nuggets);

            Button("Bismuth Bronze").Click();
            Slide("copper", 70);
            Assert.Equal("20% (20-30%)", Dialog.GetStaticText("pct_zinc").Text);
            Assert.Equal("11% (10-20%)", Dialog.GetStaticText("pct_bismuth").Text);
        }

        [Fact]
        public void TheNuggetsFillTheCrucibleSlotsOrWarnWhenTheyDoNotFit()
        {
            Type("10");
            // The 180 copper nuggets fill one slot with 128 and the next with 52, and tin takes
            // the third.
            Assert.Equal("game:material-copper 128, game:material-copper 52, game:material-tin 20, Empty", Slots);
            Assert.Equal("", Dialog.GetRichtext("crucibleWarning").Text);

            Type("30");
            // 600 nuggets need more than four slots, so every slot stays empty and the warning
            // gives 21 ingots as the most that fit.
            Assert.Equal("Empty, Empty, Empty, Empty", Slots);
            Assert.Equal("30 ingots of Tin Bronze need more than the crucible's 4 slots; at most 21 fit.", Dialog.GetRichtext("crucibleWarning").Text);
        }

        [Fact]
        public void EachAlloyKeepsItsOwnCountAndShares()
        {
            // The count and copper share set on Tin Bronze must survive a switch to Brass and
            // back.
            Type("7");
            Slide("copper", 91);
            Button("Brass").Click();
            Button("Tin Bronze").Click();

            Assert.Equal("7", Dialog.GetNumberInput("ingotInput").Text);
            Assert.Equal(91, Dialog.GetSlider("slider_copper").GetValue());
            Assert.Equal(9, Dialog.GetSlider("slider_tin").GetValue());
        }

        [Fact]
        public void TheCloseButtonAndTheTitleBarCloseTheDialog()
        {
            Button("Close").Click();
            Assert.Empty(client.Gui.OpenedGuis);

            client.Input.PressKey(GlKeys.F9);
            // The dialog is reopened first, so this checks the title bar's close on its own.
            Dialog.Elements.OfType<GuiElementDialogTitleBar>().Single().ClickClose();
            Assert.Empty(client.Gui.OpenedGuis);
        }

        [Theory]
        [InlineData(70, 1, "game:material-copper: 13   game:material-zinc: 4   game:material-bismuth: 3")]
        [InlineData(50, 10, "game:material-copper: 101   game:material-zinc: 61   game:material-bismuth: 38")]
        public void TheNuggetTotalAlwaysComesToTwentyAnIngot(int copper, int ingots, string nuggets)
        {
            Button("Bismuth Bronze").Click();
            Type(ingots.ToString());
            Slide("copper", copper);

            // Each case totals 20 nuggets an ingot: 13 + 4 + 3 = 20 for one ingot, and 101 + 61 +
            // 38 = 200 for ten.
            Assert.Equal(nuggets, Nuggets);
        }
    }
}
