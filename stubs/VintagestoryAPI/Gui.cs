// Stands in for the Vintage Story API's GUI (VintagestoryAPI.dll): dialogs, composers and elements that
// keep what they show, drawn as text in place of the game's renderer, and worked by the host's input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public abstract class GuiDialog
    {
        protected ICoreClientAPI capi;

        public GuiComposer SingleComposer { get; set; }

        public abstract string ToggleKeyCombinationCode { get; }

        protected GuiDialog(ICoreClientAPI capi)
        {
            this.capi = capi;
        }

        /// <summary>
        /// In this stub, opening only adds the dialog to the client's opened list, which is what
        /// the host draws, and closing only removes it. No opening or closing callback runs, unlike
        /// in the game's dialog.
        /// </summary>
        public bool TryOpen()
        {
            if (!IsOpened())
            {
                capi.Gui.OpenedGuis.Add(this);
            }
            return true;
        }

        public bool TryClose()
        {
            return capi.Gui.OpenedGuis.Remove(this);
        }

        public bool IsOpened()
        {
            return capi.Gui.OpenedGuis.Contains(this);
        }

        /// <summary>
        /// This body is empty in the stub, unlike the game's dialog, which disposes its composers.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }

    public class GuiComposer
    {
        private readonly List<GuiElement> elements = new();

        public string DialogName { get; }

        public IReadOnlyList<GuiElement> Elements => elements;

        public GuiComposer(string dialogName)
        {
            DialogName = dialogName;
        }

        internal GuiComposer Add(GuiElement element)
        {
            elements.Add(element);
            return this;
        }

        /// <summary>
        /// This does nothing and returns the same composer, unlike the game, where Compose lays out
        /// and renders the added elements.
        /// </summary>
        public GuiComposer Compose() => this;

        public GuiElementNumberInput GetNumberInput(string key) => Get<GuiElementNumberInput>(key);

        public GuiElementSlider GetSlider(string key) => Get<GuiElementSlider>(key);

        public GuiElementStaticText GetStaticText(string key) => Get<GuiElementStaticText>(key);

        public GuiElementRichtext GetRichtext(string key) => Get<GuiElementRichtext>(key);

        public GuiElementDynamicText GetDynamicText(string key) => Get<GuiElementDynamicText>(key);

        private T Get<T>(string key) where T : GuiElement
        {
            return elements.OfType<T>().FirstOrDefault(element => element.Key == key);
        }

        /// <summary>
        /// In place of a renderer: the dialog's name, then its elements in order, a line each.
        /// </summary>
        public void Draw(TextWriter writer)
        {
            writer.WriteLine("== " + DialogName + " ==");
            foreach (var element in elements)
            {
                writer.WriteLine(element);
            }
        }
    }

    public static class GuiComposerHelpers
    {
        // The background and insets only draw: the stand-in keeps nothing of them.
        public static GuiComposer AddDialogBG(this GuiComposer composer, ElementBounds bounds) => composer;

        public static GuiComposer AddInset(this GuiComposer composer, ElementBounds bounds, int depth) => composer;

        public static GuiComposer AddDialogTitleBar(this GuiComposer composer, string text, Action onClose)
            => composer.Add(new GuiElementDialogTitleBar(text, onClose));

        public static GuiComposer AddButton(this GuiComposer composer, string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style, string key = null)
            => composer.Add(new GuiElementTextButton(key, text, style, onClick));

        public static GuiComposer AddStaticText(this GuiComposer composer, string text, CairoFont font, ElementBounds bounds, string key = null)
            => composer.Add(new GuiElementStaticText(key, text));

        public static GuiComposer AddNumberInput(this GuiComposer composer, ElementBounds bounds, Action<string> onTextChanged, CairoFont font, string key)
            => composer.Add(new GuiElementNumberInput(key, onTextChanged));

        public static GuiComposer AddSlider(this GuiComposer composer, ActionConsumable<int> onNewSliderValue, ElementBounds bounds, string key)
            => composer.Add(new GuiElementSlider(key, onNewSliderValue));

        public static GuiComposer AddRichtext(this GuiComposer composer, string text, CairoFont font, ElementBounds bounds, string key)
            => composer.Add(new GuiElementRichtext(key, text));
    }

    public static class GuiElementHelpers
    {
        public static GuiComposer AddImage(this GuiComposer composer, ElementBounds bounds, AssetLocation imageAsset)
            => composer.Add(new GuiElementImage(imageAsset));
    }

    public static class GuiElementDynamicTextHelper
    {
        public static GuiComposer AddDynamicText(this GuiComposer composer, string text, CairoFont font, ElementBounds bounds, string key)
            => composer.Add(new GuiElementDynamicText(key, text));
    }

    public abstract class GuiElement
    {
        public string Key { get; }

        protected GuiElement(string key)
        {
            Key = key;
        }

        /// <summary>
        /// The element's text or value, as the stand-in draws it.
        /// </summary>
        protected abstract string Shows { get; }

        public override string ToString()
        {
            var kind = GetType().Name.Replace("GuiElement", "");
            return Key == null ? $"[{kind}] {Shows}" : $"[{kind} {Key}] {Shows}";
        }
    }

    public class GuiElementDialogTitleBar : GuiElement
    {
        private readonly Action onClose;

        public string Text { get; }

        public GuiElementDialogTitleBar(string text, Action onClose) : base(null)
        {
            Text = text;
            this.onClose = onClose;
        }

        protected override string Shows => Text;

        /// <summary>
        /// The host's click on the title bar's close.
        /// </summary>
        public void ClickClose() => onClose();
    }

    public class GuiElementTextButton : GuiElement
    {
        private readonly ActionConsumable onClick;

        public string Text { get; }
        public EnumButtonStyle Style { get; }

        public GuiElementTextButton(string key, string text, EnumButtonStyle style, ActionConsumable onClick) : base(key)
        {
            Text = text;
            Style = style;
            this.onClick = onClick;
        }

        protected override string Shows => Style == EnumButtonStyle.Normal ? Text : $"{Text} ({Style})";

        /// <summary>
        /// The host's click on the button.
        /// </summary>
        public bool Click() => onClick();
    }

    public abstract class GuiElementTextBase : GuiElement
    {
        public string Text { get; protected set; }

        protected GuiElementTextBase(string key, string text) : base(key)
        {
            Text = text;
        }

        protected override string Shows => Text;
    }

    public class GuiElementStaticText : GuiElementTextBase
    {
        public GuiElementStaticText(string key, string text) : base(key, text)
        {
        }

        public void SetValue(string text) => Text = text;
    }

    public class GuiElementDynamicText : GuiElementTextBase
    {
        public GuiElementDynamicText(string key, string text) : base(key, text)
        {
        }

        public void SetNewText(string text, bool autoHeight, bool forceRedraw, bool async) => Text = text;
    }

    public class GuiElementRichtext : GuiElementTextBase
    {
        public GuiElementRichtext(string key, string text) : base(key, text)
        {
        }

        public void SetNewText(string vtmlCode, CairoFont baseFont, Action<LinkTextComponent> didClickLink) => Text = vtmlCode;
    }

    public class GuiElementNumberInput : GuiElementTextBase
    {
        private readonly Action<string> onTextChanged;

        public GuiElementNumberInput(string key, Action<string> onTextChanged) : base(key, "")
        {
            this.onTextChanged = onTextChanged;
        }

        /// <summary>
        /// Sets the text and, as in the game, calls the change handler; the host's typing comes here too.
        /// </summary>
        public void SetValue(string text)
        {
            Text = text;
            onTextChanged(text);
        }
    }

    public class GuiElementImage : GuiElement
    {
        public AssetLocation ImageAsset { get; }

        public GuiElementImage(AssetLocation imageAsset) : base(null)
        {
            ImageAsset = imageAsset;
        }

        protected override string Shows => ImageAsset.ToString();
    }

    public class GuiElementSlider : GuiElement
    {
        private readonly ActionConsumable<int> onNewSliderValue;
        private int currentValue;
        private int minValue;
        private int maxValue = 100;
        private int step = 1;
        private string unit = "";

        public GuiElementSlider(string key, ActionConsumable<int> onNewSliderValue) : base(key)
        {
            this.onNewSliderValue = onNewSliderValue;
        }

        /// <summary>
        /// Sets value, range, step and unit without calling the handler.
        /// </summary>
        public void SetValues(int currentValue, int minValue, int maxValue, int step, string unit)
        {
            this.currentValue = currentValue;
            this.minValue = minValue;
            this.maxValue = maxValue;
            this.step = step;
            this.unit = unit;
        }

        public int GetValue() => currentValue;

        /// <summary>
        /// The host's drag: the value, held in the slider's range, then the handler called with it.
        /// </summary>
        public void Drag(int value)
        {
            currentValue = Math.Max(minValue, Math.Min(maxValue, value));
            onNewSliderValue(currentValue);
        }

        protected override string Shows => $"{currentValue}{unit} (range {minValue}-{maxValue}{unit}, step {step})";
    }

    public class LinkTextComponent
    {
    }

    public enum EnumButtonStyle
    {
        Normal,
        MainMenu
    }

    public enum EnumDialogArea
    {
        CenterMiddle
    }

    public enum EnumTextOrientation
    {
        Left,
        Center
    }

    public class CairoFont
    {
        public double Fontsize { get; private set; }
        public EnumTextOrientation Orientation { get; private set; }

        public static CairoFont WhiteSmallText() => new CairoFont { Fontsize = 14 };

        public static CairoFont WhiteMediumText() => new CairoFont { Fontsize = 18 };

        public CairoFont WithOrientation(EnumTextOrientation orientation)
        {
            Orientation = orientation;
            return this;
        }
    }

    public class ElementBounds
    {
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
        public EnumDialogArea Alignment { get; private set; }

        public static ElementBounds Fill => new ElementBounds();

        public static ElementBounds Fixed(double x, double y, double width, double height)
            => new ElementBounds { X = x, Y = y, Width = width, Height = height };

        public ElementBounds WithAlignment(EnumDialogArea alignment)
        {
            Alignment = alignment;
            return this;
        }

        public ElementBounds WithFixedSize(double width, double height)
        {
            Width = width;
            Height = height;
            return this;
        }
    }

    public static class ElementStdBounds
    {
        public static ElementBounds AutosizedMainDialog => new ElementBounds();
    }
}
