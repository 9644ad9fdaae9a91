/*
 * Runs a Vintage Story client dialog that turns a chosen alloy, a target ingot count and per-metal
 * percentages into whole nugget counts, then shows how those nuggets fill the four crucible slots.
 * The constructor builds the recipe table, seeds per-alloy state (one ingot, midpoint
 * percentages), picks the first alloy and composes the GUI. Picking another alloy rebuilds the
 * whole composer, and InitializeValues pushes the stored state back into the new widgets. Slider
 * and ingot edits write into the shared state dictionaries and then call CalculateResults, which
 * feeds UpdateCrucibleSlots; when the mix is too big, that reruns the same nugget math for smaller
 * counts to find the most that fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace ObtaLio
{
    /// <summary>
    /// Keeps its state per alloy, keyed by alloy code, so switching away from an alloy and back
    /// restores its ingot count and percentages.
    /// </summary>
    public class GuiDialogOreCalculator : GuiDialog
    {
        /// <summary>
        /// With 5 units per nugget this gives 100 / 5 = 20 nuggets per ingot, which is the factor
        /// hard-coded as 20 in the nugget calculations.
        /// </summary>
        private static readonly int UNITS_PER_INGOT = 100;
        private static readonly int UNITS_PER_NUGGET = 5;
        /// <summary>
        /// Compared directly against nugget counts in SlotsRequired and PackNuggetsIntoSlots, so
        /// one slot holds 128 nuggets, or 640 units.
        /// </summary>
        private static readonly int NUGGETS_PER_SLOT = 128;      // max nugget units per crucible slot
        private static readonly int CRUCIBLE_SLOTS = 4;          // crucible always has exactly 4 slots
        /// <summary>
        /// Recipe table keyed by alloy code; each metal maps to a two-element [min, max] fraction
        /// array that is turned into whole percentages wherever it is read.
        /// </summary>
        private Dictionary<string, AlloyData> alloys;
        /// <summary>
        /// Null until the constructor picks an alloy; every handler checks it against alloys before
        /// use.
        /// </summary>
        private string? currentAlloyCode = null;
        /// <summary>
        /// Target ingot count per alloy code; starts at 1, and OnIngotChanged stores nothing below
        /// 1.
        /// </summary>
        private Dictionary<string, int> alloyIngots = new();
        /// <summary>
        /// Whole-number percentage per metal, keyed as alloyCode + "_" + metalCode, e.g.
        /// "tinBronze_copper" starts at 90, the midpoint of 88..92.
        /// </summary>
        private Dictionary<string, int> alloyMetalPercentages = new();

        public override string ToggleKeyCombinationCode => "obtalio_open";

        /// <summary>
        /// Any exception during setup is logged and swallowed, so the dialog can exist with no
        /// composer; the other methods check SingleComposer for null because of this.
        /// </summary>
        public GuiDialogOreCalculator(ICoreClientAPI capi) : base(capi)
        {
            try
            {
                InitializeAlloyData();
                // Must run after InitializeAlloyData, since it walks the alloys dictionary to seed
                // one entry per alloy and per recipe metal.
                InitializeAlloyState();

                // With an empty table currentAlloyCode stays null, and SetupDialog then logs an
                // error and builds nothing.
                if (alloys.Count > 0)
                {
                    currentAlloyCode = alloys.Keys.First();
                }

                SetupDialog();
            }
            catch (Exception ex)
            {
                capi.Logger.Error("Zenmelor's Calculator: Error initializing calculator: {0}", ex);
                capi.Logger.Error("Zenmelor's Calculator: Stack trace: {0}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Ranges are fractions of 1, e.g. tin bronze needs copper between 0.88 and 0.92 and tin
        /// between 0.08 and 0.12.
        /// </summary>
        private void InitializeAlloyData()
        {
            alloys = new Dictionary<string, AlloyData>
            {
                ["tinBronze"] = new AlloyData { Recipe = new Dictionary<string, double[]> { { "copper", new[] { 0.88, 0.92 } }, { "tin", new[] { 0.08, 0.12 } } } },
                ["bismuthBronze"] = new AlloyData { Recipe = new Dictionary<string, double[]> { { "copper", new[] { 0.5, 0.7 } }, { "zinc", new[] { 0.2, 0.3 } }, { "bismuth", new[] { 0.1, 0.2 } } } },
                ["blackBronze"] = new AlloyData { Recipe = new Dictionary<string, double[]> { { "copper", new[] { 0.68, 0.84 } }, { "gold", new[] { 0.08, 0.16 } }, { "silver", new[] { 0.08, 0.16 } } } },
                ["brass"] = new AlloyData { Recipe = new Dictionary<string, double[]> { { "copper", new[] { 0.6, 0.7 } }, { "zinc", new[] { 0.3, 0.4 } } } },
                ["cupronickel"] = new AlloyData { Recipe = new Dictionary<string, double[]> { { "copper", new[] { 0.65, 0.75 } }, { "nickel", new[] { 0.25, 0.35 } } } },
                ["electrum"] = new AlloyData { Recipe = new Dictionary<string, double[]> { { "gold", new[] { 0.4, 0.6 } }, { "silver", new[] { 0.4, 0.6 } } } },
                ["molybdochalkos"] = new AlloyData { Recipe = new Dictionary<string, double[]> { { "lead", new[] { 0.88, 0.92 } }, { "copper", new[] { 0.08, 0.12 } } } },
                ["leadSolder"] = new AlloyData { Recipe = new Dictionary<string, double[]> { { "lead", new[] { 0.45, 0.55 } }, { "tin", new[] { 0.45, 0.55 } } } },
                ["silverSolder"] = new AlloyData { Recipe = new Dictionary<string, double[]> { { "silver", new[] { 0.4, 0.5 } }, { "tin", new[] { 0.5, 0.6 } } } },
            };
        }

        /// <summary>
        /// Lowercases the code, so "tinBronze" looks up the key "obtalio:alloy-tinbronze".
        /// </summary>
        private string AlloyName(string code) => Lang.Get("obtalio:alloy-" + code.ToLowerInvariant());

        /// <summary>
        /// Use Vintage Story's built-in material name translations.
        /// </summary>
        private string MetalName(string code) => Lang.Get("game:material-" + code);

        /// <summary>
        /// Returns a path without the "textures/" prefix or file extension; unknown codes give
        /// null, which SetupDialog treats as "no image".
        /// </summary>
        private string GetAlloyIngotTexture(string alloyCode)
        {
            return alloyCode switch
            {
                "tinBronze" => "icons/Ingot-tinbronze",
                "bismuthBronze" => "icons/Ingot-bismuthbronze",
                "blackBronze" => "icons/Ingot-blackbronze",
                "brass" => "icons/Ingot-brass",
                "cupronickel" => "icons/Ingot-cupronickel",
                "electrum" => "icons/Ingot-electrum",
                "molybdochalkos" => "icons/Ingot-molybdochalkos",
                "leadSolder" => "icons/Ingot-leadsolder",
                "silverSolder" => "icons/Ingot-silversolder",
                _ => null
            };
        }

        private void InitializeAlloyState()
        {
            foreach (var kvp in alloys)
            {
                var alloyCode = kvp.Key;
                var alloyData = kvp.Value;

                alloyIngots[alloyCode] = 1;

                foreach (var metalKvp in alloyData.Recipe)
                {
                    var metalCode = metalKvp.Key;
                    var range = metalKvp.Value;
                    // The cast truncates toward zero, and the midpoint uses integer division, e.g.
                    // bismuth bronze gets copper 60, zinc 25 and bismuth 15, and tin bronze gets
                    // 90 and 10.
                    var pctMin = (int)(range[0] * 100);
                    var pctMax = (int)(range[1] * 100);
                    var defaultValue = (pctMin + pctMax) / 2;
                    var key = alloyCode + "_" + metalCode;
                    alloyMetalPercentages[key] = defaultValue;
                }
            }
        }

        /// <summary>
        /// Builds a brand-new composer every time and replaces SingleComposer, so any widget lookup
        /// elsewhere must use the same keys given here ("slider_", "pct_", "slot_metal_",
        /// "slot_count_", "resultText", "crucibleWarning", "ingotInput").
        /// </summary>
        private void SetupDialog()
        {
            if (string.IsNullOrEmpty(currentAlloyCode) || !alloys.ContainsKey(currentAlloyCode))
            {
                capi.Logger.Error("Zenmelor's Calculator: Invalid current alloy code");
                return;
            }

            double dialogWidth = 950;
            double dialogHeight = 600;

            ElementBounds dialogBounds = ElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.CenterMiddle)
                .WithFixedSize(dialogWidth, dialogHeight);

            GuiComposer composer = capi.Gui.CreateCompo("orecalculator", dialogBounds)
                .AddDialogBG(ElementBounds.Fill)
                .AddDialogTitleBar(Lang.Get("obtalio:dialog-title"), OnTitleBarClose);

            double sidebarX = 10;
            double sidebarWidth = 200;
            double buttonHeight = 35;
            double buttonSpacing = 5;
            // Sidebar buttons stack every 40 px (35 high plus 5 gap), so the nine alloys run from
            // y 50 down to 410.
            double currentY = 50;

            foreach (var alloy in alloys)
            {
                string alloyCode = alloy.Key;
                string alloyName = AlloyName(alloyCode);
                bool isSelected = alloyCode == currentAlloyCode;

                ElementBounds buttonBounds = ElementBounds.Fixed(sidebarX, currentY, sidebarWidth, buttonHeight);
                // The selected alloy's button uses the MainMenu style; the rest use Normal.
                EnumButtonStyle buttonStyle = isSelected ? EnumButtonStyle.MainMenu : EnumButtonStyle.Normal;

                // The lambda captures the loop-local alloyCode, so each button reports its own
                // alloy.
                composer.AddButton(alloyName, () => OnAlloySelected(alloyCode), buttonBounds, buttonStyle, "btn_" + alloyCode);

                currentY += buttonHeight + buttonSpacing;
            }

            // Right content starts 20px right of the sidebar so it does not overlap its buttons
            double contentX = sidebarX + sidebarWidth + 20;
            // With these numbers contentX = 10 + 200 + 20 = 230 and contentWidth = 950 - 230 - 20
            // = 700.
            double contentWidth = dialogWidth - contentX - 20;
            double contentY = 50;

            var currentAlloyData = alloys[currentAlloyCode];

            // Add ingot texture to the right side with 10px padding
            string textureCode = GetAlloyIngotTexture(currentAlloyCode);
            if (!string.IsNullOrEmpty(textureCode))
            {
                // The existence check below uses a cloned copy with the "textures/" prefix, while
                // AddImage receives this unprefixed location.
                var assetLocation = new AssetLocation("obtalio", textureCode + ".png");
                // First check if asset exists (relative path mode)
                var textureAssetLocation = assetLocation.Clone().WithPathPrefixOnce("textures/");

                // If the asset is not found no image is added, and the header keeps its reduced
                // width anyway.
                if (capi.Assets.TryGet(textureAssetLocation, loadAsset: true) != null)
                {
                    int textureSize = 100;
                    int padding = 10;
                    // Right-aligns the image inside the content area: 230 + 700 - 100 - 10 = 820.
                    int textureX = (int)(contentX + contentWidth - textureSize - padding);
                    int textureY = (int)contentY;

                    var textureBounds = ElementBounds.Fixed(textureX, textureY, textureSize, textureSize);
                    composer.AddImage(textureBounds, assetLocation);
                }
            }

            // Adjust header width to leave room for the texture on the right
            var alloyHeaderBounds = ElementBounds.Fixed(contentX, contentY + 5, contentWidth - 120, 30);
            composer.AddStaticText(AlloyName(currentAlloyCode), CairoFont.WhiteMediumText(), alloyHeaderBounds);

            double ingotY = contentY + 110;
            var ingotLabelBounds = ElementBounds.Fixed(contentX, ingotY, 150, 25);
            composer.AddStaticText(Lang.Get("obtalio:target-ingots"), CairoFont.WhiteSmallText(), ingotLabelBounds);

            var ingotInputBounds = ElementBounds.Fixed(contentX + 160, ingotY, 80, 30);
            // The box starts empty; InitializeValues fills it after Compose, and each text change
            // calls OnIngotChanged.
            composer.AddNumberInput(ingotInputBounds, OnIngotChanged, CairoFont.WhiteSmallText(), "ingotInput");

            double metalsY = ingotY + 50;
            // The header sits 20 px above the first slider row, at y 190 when metalsY is 210.
            var metalsHeaderBounds = ElementBounds.Fixed(contentX, metalsY - 20, contentWidth, 20);
            composer.AddStaticText(Lang.Get("obtalio:metal-percentages"), CairoFont.WhiteSmallText(), metalsHeaderBounds);

            double currentMetalY = metalsY;
            double metalRowHeight = 45;

            foreach (var kvp in currentAlloyData.Recipe)
            {
                string metalCode = kvp.Key;
                double[] percentageRange = kvp.Value;

                var metalNameBounds = ElementBounds.Fixed(contentX, currentMetalY + 5, 100, 25);
                string metalName = MetalName(metalCode);
                composer.AddStaticText(metalName, CairoFont.WhiteSmallText(), metalNameBounds);

                var sliderBounds = ElementBounds.Fixed(contentX + 110, currentMetalY + 5, 250, 25);
                // The slider gets no range or value here; InitializeValues sets them after
                // Compose, and the callback captures this row's metalCode.
                composer.AddSlider((int v) => { OnSliderChanged(metalCode, v); return true; }, sliderBounds, "slider_" + metalCode);

                var percentageLabelBounds = ElementBounds.Fixed(contentX + 370, currentMetalY + 5, 120, 25);
                var pctMin = (int)(percentageRange[0] * 100);
                var pctMax = (int)(percentageRange[1] * 100);
                string defaultLabel = $"({pctMin}-{pctMax}%)";
                // Shows only the allowed range at first; UpdatePercentageLabels replaces it with
                // "value% (min-max%)" once the sliders hold values.
                composer.AddStaticText(defaultLabel, CairoFont.WhiteSmallText(), percentageLabelBounds, "pct_" + metalCode);

                currentMetalY += metalRowHeight;
            }

            // Moves down with the recipe size: two metals end rows at 300 and give resultsY 320,
            // three metals give 365.
            double resultsY = currentMetalY + 20;
            ElementBounds resultsInsetBounds = ElementBounds.Fixed(contentX, resultsY, contentWidth, 70);
            composer.AddInset(resultsInsetBounds, 2);

            var resultsHeaderBounds = ElementBounds.Fixed(contentX + 10, resultsY + 10, 200, 20);
            composer.AddStaticText(Lang.Get("obtalio:required-nuggets"), CairoFont.WhiteSmallText(), resultsHeaderBounds);

            var resultsTextBounds = ElementBounds.Fixed(contentX + 10, resultsY + 35, contentWidth - 20, 30);
            composer.AddRichtext("", CairoFont.WhiteSmallText(), resultsTextBounds, "resultText");

            // Crucible slot panel — shows what fits cleanly into the 4 crucible slots.
            double crucibleHeaderY = resultsY + 90;
            var crucibleHeaderBounds = ElementBounds.Fixed(contentX, crucibleHeaderY, 200, 20);
            composer.AddStaticText(Lang.Get("obtalio:crucible-slots-header"), CairoFont.WhiteSmallText(), crucibleHeaderBounds);

            double slotSize = 70;
            double slotSpacing = 10;
            double slotsY = crucibleHeaderY + 25;

            for (int s = 0; s < CRUCIBLE_SLOTS; s++)
            {
                // Slots sit 80 px apart, at x 230, 310, 390 and 470.
                double slotX = contentX + s * (slotSize + slotSpacing);
                var slotInset = ElementBounds.Fixed(slotX, slotsY, slotSize, slotSize);
                composer.AddInset(slotInset, 2);

                var slotMetalBounds = ElementBounds.Fixed(slotX, slotsY + 10, slotSize, 20);
                composer.AddDynamicText("", CairoFont.WhiteSmallText().WithOrientation(EnumTextOrientation.Center), slotMetalBounds, "slot_metal_" + s);

                var slotCountBounds = ElementBounds.Fixed(slotX, slotsY + 38, slotSize, 20);
                composer.AddDynamicText("", CairoFont.WhiteSmallText().WithOrientation(EnumTextOrientation.Center), slotCountBounds, "slot_count_" + s);
            }

            double crucibleWarningY = slotsY + slotSize + 10;
            var crucibleWarningBounds = ElementBounds.Fixed(contentX, crucibleWarningY, contentWidth, 30);
            composer.AddRichtext("", CairoFont.WhiteSmallText(), crucibleWarningBounds, "crucibleWarning");

            // Pinned to the dialog's bottom-right corner at (830, 560), independent of the content
            // layout.
            var closeButtonBounds = ElementBounds.Fixed(dialogWidth - 120, dialogHeight - 40, 100, 30);
            composer.AddButton(Lang.Get("obtalio:close"), OnCloseClick, closeButtonBounds, EnumButtonStyle.Normal);

            // Compose must happen before InitializeValues, because every value is pushed through
            // lookups on SingleComposer.
            SingleComposer = composer.Compose();

            InitializeValues();
        }

        /// <summary>
        /// Copies stored state into freshly composed widgets, clamps stored percentages into each
        /// recipe range, then refreshes labels and results.
        /// </summary>
        private void InitializeValues()
        {
            if (SingleComposer == null || string.IsNullOrEmpty(currentAlloyCode) || !alloys.ContainsKey(currentAlloyCode))
                return;

            var alloyData = alloys[currentAlloyCode];
            var defaultIngots = alloyIngots.ContainsKey(currentAlloyCode) ? alloyIngots[currentAlloyCode] : 1;

            var ingotInput = SingleComposer.GetNumberInput("ingotInput");
            if (ingotInput != null)
            {
                ingotInput.SetValue(defaultIngots.ToString());
            }

            foreach (var metalKvp in alloyData.Recipe)
            {
                var metalCode = metalKvp.Key;
                var stateKey = currentAlloyCode + "_" + metalCode;
                var range = metalKvp.Value;
                var pctMin = (int)(range[0] * 100);
                var pctMax = (int)(range[1] * 100);

                // Seeds a missing percentage with the truncated midpoint, the same rule as
                // InitializeAlloyState.
                if (!alloyMetalPercentages.ContainsKey(stateKey))
                {
                    var defaultValue = (pctMin + pctMax) / 2;
                    alloyMetalPercentages[stateKey] = defaultValue;
                }
                var clampedValue = alloyMetalPercentages[stateKey];
                // Writes the clamped value back, so the state never holds a percentage outside the
                // range the slider can show.
                clampedValue = Math.Max(pctMin, Math.Min(pctMax, clampedValue));
                alloyMetalPercentages[stateKey] = clampedValue;

                var slider = SingleComposer.GetSlider("slider_" + metalCode);
                if (slider != null)
                {
                    // Arguments are current value, minimum, maximum, step 1 and the "%" unit.
                    slider.SetValues(clampedValue, pctMin, pctMax, 1, "%");
                }
            }

            UpdatePercentageLabels();

            CalculateResults();
        }

        /// <summary>
        /// Clicking the already selected alloy does nothing; any other known alloy triggers a full
        /// rebuild. Returning true marks the click as handled.
        /// </summary>
        private bool OnAlloySelected(string alloyCode)
        {
            if (alloyCode != currentAlloyCode && alloys.ContainsKey(alloyCode))
            {
                currentAlloyCode = alloyCode;
                SetupDialog();
            }
            return true;
        }

        /// <summary>
        /// Empty or non-numeric text is ignored, keeping the last stored count while the user
        /// types; 0 or negatives are stored as 1, though the box itself is not rewritten.
        /// </summary>
        private void OnIngotChanged(string value)
        {
            if (SingleComposer == null || string.IsNullOrEmpty(currentAlloyCode) || !alloys.ContainsKey(currentAlloyCode) || string.IsNullOrEmpty(value))
                return;

            if (!int.TryParse(value, out int ingots)) return;

            if (ingots < 1)
            {
                ingots = 1;
            }

            alloyIngots[currentAlloyCode] = ingots;
            CalculateResults();
        }

        /// <summary>
        /// Order matters: store the new value, relabel it, rescale the other metals around it, then
        /// recalculate with the rebalanced numbers. Errors are logged by message only.
        /// </summary>
        private void OnSliderChanged(string metal, int value)
        {
            try
            {
                if (SingleComposer == null || string.IsNullOrEmpty(currentAlloyCode) || !alloys.ContainsKey(currentAlloyCode))
                    return;

                var stateKey = currentAlloyCode + "_" + metal;
                alloyMetalPercentages[stateKey] = value;

                UpdateSinglePercentageLabel(metal);
                NormalizeAlloyPercentages(metal);
                CalculateResults();
            }
            catch (Exception ex)
            {
                capi.Logger.Error("Zenmelor's Calculator: Error in OnSliderChanged: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Scales every other metal in proportion so they share 100 minus the changed value, then
        /// clamps each to its own range, so the total can end off 100. Example: bismuth bronze with
        /// copper moved to 70 and zinc 25, bismuth 15: the others total 40 and share 30, zinc
        /// rounds 18.75 to 19 and is clamped up to 20, bismuth gets 11, giving 101.
        /// </summary>
        private void NormalizeAlloyPercentages(string changedMetal)
        {
            if (SingleComposer == null || string.IsNullOrEmpty(currentAlloyCode) || !alloys.ContainsKey(currentAlloyCode))
                return;

            var alloyData = alloys[currentAlloyCode];
            var allMetals = alloyData.Recipe.Keys.ToList();

            // A one-metal recipe has nothing to rebalance.
            if (allMetals.Count <= 1) return;

            int totalOtherMetals = 0;
            foreach (var metalCode in allMetals)
            {
                if (metalCode != changedMetal)
                {
                    var key = currentAlloyCode + "_" + metalCode;
                    if (alloyMetalPercentages.ContainsKey(key))
                    {
                        totalOtherMetals += alloyMetalPercentages[key];
                    }
                }
            }

            var changedKey = currentAlloyCode + "_" + changedMetal;
            if (!alloyMetalPercentages.ContainsKey(changedKey)) return;

            int changed = alloyMetalPercentages[changedKey];
            int remaining = 100 - changed;

            // Avoids dividing by zero and skips the case where the changed metal alone exceeds
            // 100.
            if (totalOtherMetals <= 0 || remaining < 0) return;

            foreach (var metalCode in allMetals)
            {
                if (metalCode == changedMetal) continue;

                var key = currentAlloyCode + "_" + metalCode;
                if (!alloyMetalPercentages.ContainsKey(key)) continue;

                int oldValue = alloyMetalPercentages[key];
                // Math.Round defaults to round-half-to-even, so a share of exactly 12.5 becomes
                // 12.
                int proportionalValue = (int)Math.Round((double)oldValue / totalOtherMetals * remaining);

                var range = alloyData.Recipe[metalCode];
                var pctMin = (int)(range[0] * 100);
                var pctMax = (int)(range[1] * 100);
                proportionalValue = Math.Max(pctMin, Math.Min(pctMax, proportionalValue));

                alloyMetalPercentages[key] = proportionalValue;

                var slider = SingleComposer.GetSlider("slider_" + metalCode);
                if (slider != null)
                {
                    slider.SetValues(proportionalValue, pctMin, pctMax, 1, "%");
                }

                UpdateSinglePercentageLabel(metalCode);
            }
        }

        /// <summary>
        /// Falls back to showing 50 when the state has no entry for this metal; metals outside the
        /// current recipe are ignored.
        /// </summary>
        private void UpdateSinglePercentageLabel(string metal)
        {
            if (SingleComposer == null || string.IsNullOrEmpty(currentAlloyCode) || !alloys.ContainsKey(currentAlloyCode))
                return;

            var alloyData = alloys[currentAlloyCode];
            if (!alloyData.Recipe.ContainsKey(metal)) return;

            var stateKey = currentAlloyCode + "_" + metal;
            var currentValue = alloyMetalPercentages.ContainsKey(stateKey) ? alloyMetalPercentages[stateKey] : 50;

            var range = alloyData.Recipe[metal];
            var pctMin = (int)(range[0] * 100);
            var pctMax = (int)(range[1] * 100);

            string percentageText = $"{currentValue}% ({pctMin}-{pctMax}%)";
            var label = SingleComposer.GetStaticText("pct_" + metal);
            if (label != null)
            {
                label.SetValue(percentageText);
            }
        }

        /// <summary>
        /// Reads each slider's value back into the state when the slider exists, so the widget wins
        /// over the stored number.
        /// </summary>
        private void UpdatePercentageLabels()
        {
            if (SingleComposer == null || string.IsNullOrEmpty(currentAlloyCode) || !alloys.ContainsKey(currentAlloyCode))
                return;

            var alloyData = alloys[currentAlloyCode];
            foreach (var metalKvp in alloyData.Recipe)
            {
                var metalCode = metalKvp.Key;
                var stateKey = currentAlloyCode + "_" + metalCode;
                var currentValue = 50;
                var slider = SingleComposer.GetSlider("slider_" + metalCode);
                if (slider != null)
                {
                    currentValue = slider.GetValue();
                    alloyMetalPercentages[stateKey] = currentValue;
                }
                else if (alloyMetalPercentages.ContainsKey(stateKey))
                {
                    currentValue = alloyMetalPercentages[stateKey];
                }

                var range = metalKvp.Value;
                var pctMin = (int)(range[0] * 100);
                var pctMax = (int)(range[1] * 100);

                string percentageText = $"{currentValue}% ({pctMin}-{pctMax}%)";
                var label = SingleComposer.GetStaticText("pct_" + metalCode);
                if (label != null)
                {
                    label.SetValue(percentageText);
                }
            }
        }

        /// <summary>
        /// Each metal's percentage of ingots × 100 units is rounded to units, then up to nuggets;
        /// the total is then nudged to exactly ingots × 20. Example: tin bronze, one ingot at 90/10
        /// gives 18 + 2 = 20 with no adjustment.
        /// </summary>
        private void CalculateResults()
        {
            if (SingleComposer == null)
            {
                capi.Logger.Warning("Zenmelor's Calculator: CalculateResults called but SingleComposer is null!");
                return;
            }
            if (string.IsNullOrEmpty(currentAlloyCode) || !alloys.ContainsKey(currentAlloyCode))
            {
                capi.Logger.Warning("Zenmelor's Calculator: Invalid currentAlloyCode: {0}", currentAlloyCode);
                return;
            }

            var alloyData = alloys[currentAlloyCode];
            var currentIngots = alloyIngots.ContainsKey(currentAlloyCode) ? alloyIngots[currentAlloyCode] : 1;

            int totalUnits = currentIngots * UNITS_PER_INGOT;
            // 20 nuggets per ingot.
            int targetNuggets = currentIngots * 20;

            var result = new Dictionary<string, int>();
            int sumNuggets = 0;
            foreach (var metalKvp in alloyData.Recipe)
            {
                var metalCode = metalKvp.Key;
                var stateKey = currentAlloyCode + "_" + metalCode;
                var pctMin = (int)(metalKvp.Value[0] * 100);
                var pctMax = (int)(metalKvp.Value[1] * 100);

                int percentage = 50;
                if (alloyMetalPercentages.ContainsKey(stateKey))
                {
                    percentage = alloyMetalPercentages[stateKey];
                }
                else
                {
                    percentage = (pctMin + pctMax) / 2;
                    alloyMetalPercentages[stateKey] = percentage;
                }
                // Clamps only the local copy; the stored value is left as it is.
                percentage = Math.Max(pctMin, Math.Min(pctMax, percentage));

                // Round up to whole nuggets.
                int unitsRaw = (int)Math.Round(percentage / 100.0 * totalUnits);
                int nuggets = (int)Math.Ceiling(unitsRaw / (double)UNITS_PER_NUGGET);
                result[metalCode] = nuggets;
                sumNuggets += nuggets;
            }

            // Rebalance so the total equals exactly targetNuggets (no extra metal gets poured in).
            if (sumNuggets != targetNuggets)
            {
                int diff = targetNuggets - sumNuggets;
                // Adjusts the largest shares first, one nugget per metal per round. Example:
                // bismuth bronze at 70/20/11 for one ingot gives 14 + 4 + 3 = 21, so copper drops
                // to 13. Decreases skip metals at 1 nugget, and the 100-round cap ends the loop if
                // nothing can drop further.
                var sortedByValue = result.OrderByDescending(x => x.Value).ToList();
                int rounds = 0;
                while (diff != 0 && rounds < 100)
                {
                    rounds++;
                    foreach (var kvp in sortedByValue)
                    {
                        if (diff == 0) break;
                        string key = kvp.Key;
                        if (diff > 0)
                        {
                            result[key]++;
                            diff--;
                        }
                        else if (diff < 0 && result[key] > 1)
                        {
                            result[key]--;
                            diff++;
                        }
                    }
                }
            }

            // Build display text
            string resultText = "";
            // Lists metals in recipe order, separated by three spaces; the trailing separator is
            // trimmed before display.
            foreach (var metalKvp in alloyData.Recipe)
            {
                var metalCode = metalKvp.Key;
                if (result.ContainsKey(metalCode))
                {
                    var nuggets = result[metalCode];
                    var name = MetalName(metalCode);
                    resultText += $"{name}: {nuggets}   ";
                }
            }

            // Update crucible slot display + warning indicator
            UpdateCrucibleSlots(result);

            // Only empty when the recipe has no metals.
            if (string.IsNullOrEmpty(resultText))
            {
                resultText = Lang.Get("obtalio:no-data");
            }

            var resultTextElement = SingleComposer.GetRichtext("resultText");
            if (resultTextElement != null)
            {
                try
                {
                    resultTextElement.SetNewText(resultText.Trim(), CairoFont.WhiteSmallText(), null);
                }
                catch (Exception ex)
                {
                    capi.Logger.Error("Zenmelor's Calculator: Error setting result text: {0}", ex.Message);
                }
            }
            else
            {
                capi.Logger.Error("Zenmelor's Calculator: resultText element not found!");
            }
        }

        /// <summary>
        /// One crucible slot worth of metal fill. A slot holds at most NUGGETS_PER_SLOT
        /// (128) nugget units. MetalCode is the metal owning the content,
        /// NuggetCount is how many units are in that slot right now.
        /// </summary>
        private readonly record struct SlotFill(string MetalCode, int NuggetCount);

        /// <summary>
        /// Packs all per-metal nugget counts into as many slots as that requires. If this
        /// returns more than CRUCIBLE_SLOTS entries, the mixture cannot fit in the
        /// crucible at all (use <see cref="SlotsRequired"/> to decide).
        /// </summary>
        private static List<SlotFill> PackNuggetsIntoSlots(Dictionary<string, int> nuggetsPerMetal)
        {
            // Each metal fills its own slots and metals never share one, e.g. 300 copper nuggets
            // become slots of 128, 128 and 44; counts of zero or below get no slot.
            var slots = new List<SlotFill>();
            foreach (var kvp in nuggetsPerMetal)
            {
                var remaining = kvp.Value;
                if (remaining <= 0) continue;
                while (remaining > 0)
                {
                    int thisSlot = Math.Min(remaining, NUGGETS_PER_SLOT);
                    slots.Add(new SlotFill(kvp.Key, thisSlot));
                    remaining -= thisSlot;
                }
            }
            return slots;
        }

        /// <summary>
        /// How many crucible slots a given nugget-count dictionary needs (no capping).
        /// </summary>
        private static int SlotsRequired(Dictionary<string, int> nuggetsPerMetal)
        {
            // Ceiling division per metal, matching the packing above: 128 needs 1 slot, 129 needs
            // 2, 300 needs (300 + 127) / 128 = 3.
            int required = 0;
            foreach (var v in nuggetsPerMetal.Values)
            {
                if (v <= 0) continue;
                required += (v + NUGGETS_PER_SLOT - 1) / NUGGETS_PER_SLOT;
            }
            return required;
        }

        /// <summary>
        /// Computes a nugget-unit split for a given target ingot count, recomputed the
        /// same way as CalculateResults does (percentages, ceil to whole units, then
        /// rebalance so the total is exactly ingots*20). Returns an empty dictionary
        /// if the inputs are degenerate.
        /// </summary>
        private Dictionary<string, int> ComputeNuggetsForIngotCount(int ingotCount)
        {
            // Unlike CalculateResults, this neither writes missing percentages into the state nor
            // reads alloyIngots; the count comes only from the argument.
            var result = new Dictionary<string, int>();
            if (string.IsNullOrEmpty(currentAlloyCode) || !alloys.ContainsKey(currentAlloyCode) || ingotCount < 1)
                return result;

            var alloyData = alloys[currentAlloyCode];
            int totalUnits = ingotCount * UNITS_PER_INGOT;
            int targetNuggets = ingotCount * 20;

            int sumNuggets = 0;
            foreach (var metalKvp in alloyData.Recipe)
            {
                var metalCode = metalKvp.Key;
                var stateKey = currentAlloyCode + "_" + metalCode;
                var pctMin = (int)(metalKvp.Value[0] * 100);
                var pctMax = (int)(metalKvp.Value[1] * 100);

                int percentage = alloyMetalPercentages.ContainsKey(stateKey)
                    ? alloyMetalPercentages[stateKey]
                    : (pctMin + pctMax) / 2;
                percentage = Math.Max(pctMin, Math.Min(pctMax, percentage));

                int unitsRaw = (int)Math.Round(percentage / 100.0 * totalUnits);
                int nuggets = (int)Math.Ceiling(unitsRaw / (double)UNITS_PER_NUGGET);
                result[metalCode] = nuggets;
                sumNuggets += nuggets;
            }

            if (sumNuggets != targetNuggets)
            {
                int diff = targetNuggets - sumNuggets;
                var sortedByValue = result.OrderByDescending(x => x.Value).ToList();
                int rounds = 0;
                while (diff != 0 && rounds < 100)
                {
                    rounds++;
                    foreach (var kvp in sortedByValue)
                    {
                        if (diff == 0) break;
                        string key = kvp.Key;
                        if (diff > 0)
                        {
                            result[key]++;
                            diff--;
                        }
                        else if (diff < 0 && result[key] > 1)
                        {
                            result[key]--;
                            diff++;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Finds the largest ingot count in [1..upperBound] whose slot requirement fits
        /// into CRUCIBLE_SLOTS. Returns 0 if no such count exists (even 1 won't fit).
        /// </summary>
        private int ComputeMaxCraftableIngots(int upperBound)
        {
            // Searches downward so the first fit is the largest, rerunning the full nugget math
            // for each count. Example: tin bronze at 90/10 fails at 22 ingots (396 copper needs 4
            // slots plus 1 for tin) and fits at 21 (378 copper in 3 slots, 42 tin in 1).
            for (int i = upperBound; i >= 1; i--)
            {
                var nuggets = ComputeNuggetsForIngotCount(i);
                if (SlotsRequired(nuggets) <= CRUCIBLE_SLOTS) return i;
            }
            return 0;
        }

        /// <summary>
        /// Updates the four slot indicators and the warning line below them.
        /// </summary>
        private void UpdateCrucibleSlots(Dictionary<string, int> nuggetsPerMetal)
        {
            if (SingleComposer == null) return;

            // Judged on the rebalanced counts CalculateResults passes in.
            int slotsNeeded = SlotsRequired(nuggetsPerMetal);
            bool impossible = slotsNeeded > CRUCIBLE_SLOTS;

            // When the mix cannot fit, no partial packing is shown and all four slots display the
            // empty label.
            var slots = impossible ? new List<SlotFill>() : PackNuggetsIntoSlots(nuggetsPerMetal);

            for (int s = 0; s < CRUCIBLE_SLOTS; s++)
            {
                var metalText = SingleComposer.GetDynamicText("slot_metal_" + s);
                var countText = SingleComposer.GetDynamicText("slot_count_" + s);

                if (s < slots.Count)
                {
                    var slot = slots[s];
                    metalText?.SetNewText(MetalName(slot.MetalCode), false, false, false);
                    countText?.SetNewText(slot.NuggetCount.ToString(), false, false, false);
                }
                else
                {
                    metalText?.SetNewText(Lang.Get("obtalio:slot-empty"), false, false, false);
                    countText?.SetNewText("", false, false, false);
                }
            }

            var warningText = SingleComposer.GetRichtext("crucibleWarning");
            if (warningText == null) return;

            // The warning shows the requested count, the alloy name and the largest count that
            // fits, which is 0 when even one ingot needs more than four slots.
            if (impossible)
            {
                int currentIngots = alloyIngots.ContainsKey(currentAlloyCode) ? alloyIngots[currentAlloyCode] : 1;
                int maxCraftable = ComputeMaxCraftableIngots(currentIngots);
                string alloyName = AlloyName(currentAlloyCode);
                string warning = Lang.Get("obtalio:crucible-impossible", currentIngots, alloyName, maxCraftable);
                warningText.SetNewText(warning, CairoFont.WhiteSmallText(), null);
            }
            else
            {
                warningText.SetNewText("", CairoFont.WhiteSmallText(), null);
            }
        }

        private void OnTitleBarClose()
        {
            TryClose();
        }

        /// <summary>
        /// Returns true so the button click counts as handled.
        /// </summary>
        private bool OnCloseClick()
        {
            TryClose();
            return true;
        }
    }
}
