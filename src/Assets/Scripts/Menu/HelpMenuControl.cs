/*
 * Shows the help menu as a scrollable page picked from a set of help topics loaded as text assets.
 * Awake scales the page area and loads the pages for the current language, or the english set when
 * that language has none. Each page is parsed into a HelpTopic that holds DrawContent items: text
 * lies between percent signs and commands lie inside them. Selecting a topic by index or name sums
 * the item heights for the scroll view, OnGUI draws the items top to bottom inside that view, and
 * Update adds touch dragging. Links and the sitemap call back into this menu to open URLs, run
 * profile restore actions or switch topics, and a static field keeps the last listed topic so it
 * is reopened next time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;


/// <summary>
/// Draws the help menu.
/// </summary>
public class HelpMenuControl : MenuControlBase
{
    // ------
    // Constants

    /// <summary>
    /// The name of the help menu scene.
    /// </summary>
    public const string HelpLevelName = "X_Menu_Help";

    /// <summary>
    /// Multiplier applied to touch movement when scrolling the page.
    /// </summary>
    private const float ScrollSensitivity = 1f;

    // ------
    // Fields

    public GUITexture Fill;
    /// <summary>
    /// OnGUI enables ScrollUp and ScrollDn only while the page can scroll further in that
    /// direction.
    /// </summary>
    public GUITexture ScrollUp;
    public GUITexture ScrollDn;
    public Texture2D FadeGradient;
    /// <summary>
    /// Both message objects are optional; DrawLink.Open activates them for profile restore links
    /// and acts without them when they are unset.
    /// </summary>
    public GUIMessageRestoreProfile MessageRestoreBackup;
    public GUIMessageBase MessageNoBackup;

    /// <summary>
    /// Width of the page area before scaling.
    /// </summary>
    public int AreaWidth = 470;

    /// <summary>
    /// Vertical padding of the page area before scaling.
    /// </summary>
    public int AreaFillPadding = 64;

    /// <summary>
    /// The topic that was last opened, restored when the menu is shown again.
    /// </summary>
    public static string SelectedHelpTopic = null;

    /// <summary>
    /// topics is built once in Awake; selectedTopic and selectedTopicContentsTotalHeight change
    /// only together, through the SelectedTopicIndex setter.
    /// </summary>
    protected HelpTopic[] topics;
    protected int selectedTopicIndex;
    protected HelpTopic selectedTopic;
    protected int selectedTopicContentsTotalHeight;
    /// <summary>
    /// Reset to zero whenever a topic is selected, so each page opens at its top.
    /// </summary>
    protected Vector2 scrollPos;

    /// <summary>
    /// Private copies of AreaWidth and AreaFillPadding, scaled in Awake; all layout and every
    /// DrawContent item use these rather than the public values.
    /// </summary>
    private Texture2D ImgLink;
    private int areaWidth = 470;
    private int areaFillPadding = 64;

    // ------
    // Properties

    public override bool IsStandaloneScene
    {
        get { return true; }
    }

    public override int SleepTimeoutInSeconds
    {
        get { return 120; }
    }

    /// <summary>
    /// Gets or sets the index of the displayed topic.
    /// </summary>
    public int SelectedTopicIndex
    {
        get { return selectedTopicIndex; }
        set
        {
            // Reselecting the current topic keeps its scroll position; the null check still lets
            // the first assignment run when the stored index already matches.
            if (selectedTopicIndex == value && selectedTopic != null)
                return;
            selectedTopicIndex = value;
            // An index outside the array shows nothing, with a content height of 1 rather than
            // zero.
            if (selectedTopicIndex < 0 || selectedTopicIndex >= topics.Length)
            {
                selectedTopic = null;
                selectedTopicContentsTotalHeight = 1;
            }
            else
            {
                selectedTopic = topics[selectedTopicIndex];
                // The height is a top margin of 10 plus every item, truncated, plus 1 and a bottom
                // margin of 10; items of 40 and 25.5 give 10 + 65.5 = 75.5, then 1 + 75 + 10 = 86.
                float total = 10f;
                foreach (DrawContent content in selectedTopic.Contents)
                    total += content.Height;
                selectedTopicContentsTotalHeight = 1 + (int) total + 10;
            }
            // Only topics listed in the sitemap are remembered for the next visit; a hidden topic
            // reached by a link clears the remembered name.
            SelectedHelpTopic = selectedTopic != null && !selectedTopic.NotInSitemap
                    ? selectedTopic.Topic : null;
            scrollPos = Vector2.zero;
        }
    }

    /// <summary>
    /// Gets or sets the name of the displayed topic. Selects the first topic when the
    /// name is not found.
    /// </summary>
    public string SelectedTopicName
    {
        get { return selectedTopic != null ? selectedTopic.Topic : null; }
        set
        {
            // A name that matches no topic, a null name or a missing topic list all fall back to
            // the first topic, which is what happens when the menu opens with nothing remembered.
            if (topics != null)
            {
                for (int i = 0; i < topics.Length; i++)
                {
                    if (topics[i].Topic == value)
                    {
                        SelectedTopicIndex = i;
                        return;
                    }
                }
            }
            SelectedTopicIndex = 0;
        }
    }

    // ------
    // Methods

    protected override void Awake()
    {
        // Once initialized is set, later calls return at once, so pages are never parsed twice.
        if (initialized)
            return;
        base.Awake();

        // With uiDownScaleX at 0.75 the 470 pixel width becomes ceil(352.5) = 353. When scaled
        // down, the padding is floored, reduced by 3 and kept at zero or above, so uiDownScaleY
        // 0.5 turns 64 into 32 - 3 = 29.
        areaWidth = Mathf.CeilToInt(AreaWidth * uiDownScaleX);
        areaFillPadding = uiDownScaleY < 1f
                ? Mathf.Max(0, Mathf.FloorToInt(AreaFillPadding * uiDownScaleY) - 3)
                : AreaFillPadding;
        // Fill spans the screen height minus both paddings and is centered by a y offset of half
        // that height; a 768 pixel screen with padding 64 gives a height of 640 and y of -320.
        Rect inset = Fill.pixelInset;
        inset.height = Screen.height - areaFillPadding - areaFillPadding;
        inset.y = -inset.height / 2f;
        Fill.pixelInset = inset;

        // The text styles must exist before any page is parsed, since DrawText and DrawLink copy
        // them when they are constructed.
        DrawText.Init();
        ImgLink = Resources.Load("HelpPages/Images/link", typeof(Texture2D)) as Texture2D;

        // Pages live in a folder named after the lower-cased language; when that folder holds no
        // text assets, the english pages are used.
        UnityEngine.Object[] pages = Resources.LoadAll(
                "HelpPages/" + Localized.Language.ToLowerInvariant(), typeof(TextAsset));
        if (pages.Length == 0)
            pages = Resources.LoadAll("HelpPages/english", typeof(TextAsset));

        var loadedTopics = new List<HelpTopic>(pages.Length);
        for (int i = 0; i < pages.Length; i++)
        {
            try
            {
                bool isFallback = false;
                var topic = new HelpTopic();
                List<DrawContent> contents;
                bool reload;
                // The page is parsed again whenever a CHECKUNLOCKED command swaps pages[i] for its
                // fallback. isFallback then keeps the original topic name and makes HIDDEN be
                // ignored, and the contents list is rebuilt from scratch.
                do
                {
                    reload = false;
                    var asset = (TextAsset) pages[i];
                    // The topic name is the asset name after its first dash, so "01-Controls"
                    // becomes "Controls", and a name without a dash is used whole.
                    string[] parts = asset.name.Split(new[] { '-' }, 2);
                    if (!isFallback)
                        topic.Topic = parts[parts.Length - 1];

                    // Splitting on percent signs puts text at even indices and commands at odd
                    // ones. For example, "Intro%SIZE:2%Title" yields the text "Intro", the command
                    // "SIZE:2", then "Title" in the bold style. Empty pieces are skipped but still
                    // count toward the even and odd order.
                    parts = asset.text.Split('%');
                    int size = 1;
                    TextAlignment align = TextAlignment.Left;
                    contents = new List<DrawContent>(1 + parts.Length / 2);
                    // The !reload condition stops parsing the old page as soon as a fallback is
                    // taken.
                    for (int p = 0; p < parts.Length && !reload; p++)
                    {
                        string part = parts[p].Trim();
                        if (part.Length == 0)
                            continue;

                        if (p % 2 != 0)
                        {
                            if (ParseCommand(pages, i, part, topic, isFallback, contents,
                                    ref size, ref align))
                            {
                                isFallback = true;
                                reload = true;
                            }
                        }
                        else
                        {
                            // Size 0 is small, 1 normal, 2 bold and 3 large; other values are
                            // clamped, so SIZE:7 gives large and SIZE:-1 small. The current size
                            // and alignment carry over to every later text block on the page.
                            size = Mathf.Clamp(size, 0, 3);
                            GUIStyle style;
                            switch (size)
                            {
                                case 0: style = DrawText.SmallText; break;
                                case 2: style = DrawText.BoldText; break;
                                case 3: style = DrawText.LargeText; break;
                                default: style = DrawText.NormalText; break;
                            }
                            contents.Add(new DrawText(part, areaWidth, style, align,
                                    DrawText.DefaultColor));
                        }
                    }
                } while (reload);

                topic.Contents = contents.ToArray();
                loadedTopics.Add(topic);
            }
            catch (Exception ex)
            {
                // A page that throws while parsing, such as one whose fallback page is not found,
                // is logged and left out of the topic list while loading goes on.
                Debug.LogError("Couldn't load help page data file '" + pages[i].name + "': " +
                        ex, pages[i]);
            }
        }
        topics = loadedTopics.ToArray();
        // Reopens the remembered topic, which also computes the content height; topics must be
        // assigned first because the sitemap reads it when its height is measured.
        SelectedTopicName = SelectedHelpTopic;
    }

    /// <summary>
    /// Handles a single %command% of a help page.
    /// </summary>
    /// <returns>
    /// True if the page was replaced by its fallback page and has to be parsed again.
    /// </returns>
    private bool ParseCommand(UnityEngine.Object[] pages, int index, string command,
            HelpTopic topic, bool isFallback, List<DrawContent> contents,
            ref int size, ref TextAlignment align)
    {
        UnityEngine.Object page = pages[index];
        // Arguments are split at every colon, and the command name is matched without regard to
        // case.
        string[] args = command.Split(':');
        switch (args[0].Trim().ToUpperInvariant())
        {
            case "SIZE":
                // A missing or unparsable number resets the size to normal and logs the command.
                if (args.Length < 2 || !int.TryParse(args[1].Trim(), out size))
                {
                    size = 1;
                    LogInvalidSyntax(command, page);
                }
                break;

            case "CENTER":
                align = TextAlignment.Center;
                break;

            case "LEFT":
                align = TextAlignment.Left;
                break;

            case "RIGHT":
                align = TextAlignment.Right;
                break;

            case "IMAGE":
                if (args.Length > 1)
                {
                    // Images are loaded by name from the HelpPages/Images folder; a missing image
                    // becomes visible placeholder text instead of an error.
                    string imagePath = "HelpPages/Images/" + args[1].Trim();
                    var image = Resources.Load(imagePath, typeof(Texture2D)) as Texture2D;
                    if (image)
                        contents.Add(new DrawImage(image, areaWidth));
                    else
                        contents.Add(new DrawText("<Missing image '" + imagePath + "'>",
                                areaWidth));
                }
                else
                    LogInvalidSyntax(command, page);
                break;

            case "LINK":
                if (args.Length > 2)
                    contents.Add(new DrawLink(this, args[1] + ":" + args[2],
                            args.Length > 3 ? args[3] : null, 1, areaWidth, ImgLink));
                else
                    LogInvalidSyntax(command, page);
                break;

            case "CHECKUNLOCKED":
                if (args.Length > 2)
                {
                    Level level;
                    try
                    {
                        // An unknown level name is logged and treated as Level.MainMenu.
                        level = (Level) Enum.Parse(typeof(Level), args[1].Trim());
                    }
                    catch
                    {
                        Debug.LogWarning("Invalid unlock level switch in %" + command +
                                "% in help page data file '" + page.name + "'.", page);
                        level = Level.MainMenu;
                    }
                    // For a locked level the page is swapped for the asset named by the third
                    // argument, compared without regard to case. Returning true tells Awake to
                    // parse that page under the same topic; a fallback name that is not found
                    // throws, which drops the topic.
                    if (!PlayerProfile.Current.IsUnlocked(level))
                    {
                        string fallbackName = args[2].Trim();
                        foreach (TextAsset asset in pages)
                        {
                            if (String.Equals(asset.name, fallbackName,
                                    StringComparison.InvariantCultureIgnoreCase))
                            {
                                pages[index] = asset;
                                return true;
                            }
                        }
                        throw new ArgumentException("Fallback page '" + args[2] +
                                "' was not found.");
                    }
                }
                else
                    LogInvalidSyntax(command, page);
                break;

            case "SITEMAP":
                contents.Add(new DrawSitemap(this, areaWidth, ImgLink));
                break;

            case "SUPPORTTOKEN":
                string quality;
                // Quality indexes 0 to 2 have short names; any other index is written as "quality"
                // followed by the number.
                switch (PlayerProfile.Current.CurrentQualityLevelIndex)
                {
                    case 0: quality = "low"; break;
                    case 1: quality = "def"; break;
                    case 2: quality = "high"; break;
                    default:
                        quality = "quality" + PlayerProfile.Current.CurrentQualityLevelIndex;
                        break;
                }
                // The cache state is refreshed before its Result and Number are read into the
                // token.
                LevelControlBase.TimedCacheState.UpdateState(true);
                // The token holds line breaks so that its caption fills the three lines reserved
                // for it; the breaks are removed for the mail subject.
                string token = "LA3D-1." + 26 + "." +
                        38.ToString(CultureInfo.InvariantCulture) +
                        LevelControlBase.TimedCacheState.Result.ToString(
                                CultureInfo.InvariantCulture) +
                        LevelControlBase.TimedCacheState.Number.ToString(
                                CultureInfo.InvariantCulture) +
                        "-" + Localized.Language.ToLowerInvariant() +
                        "-" + PlayerProfile.Current.Mode.ToString().ToLowerInvariant() +
                        "-" + quality +
                        "-\n" + SystemInfo.deviceModel +
                        "-\n" + SystemInfo.operatingSystem;
                contents.Add(new DrawLink(this, "mailto:" + Localized.Get(ResItem.SupportEmail) +
                        "?subject=" + Localized.Get(ResItem.SupportEmailSubject) + " [" +
                        token.Replace("\n", String.Empty) + "]", token, 3, areaWidth, ImgLink));
                break;

            case "HIDDEN":
                // HIDDEN in a fallback page is ignored, so only the page that names the topic
                // decides whether the topic is hidden.
                if (!isFallback)
                    topic.NotInSitemap = true;
                break;

            default:
                Debug.LogWarning("Unknown command %" + command +
                        "% specified in help page data file '" + page.name + "'.", page);
                break;
        }
        // Every command except a taken fallback returns false, including invalid ones, which are
        // only logged.
        return false;
    }

    private static void LogInvalidSyntax(string command, UnityEngine.Object page)
    {
        Debug.LogWarning("Invalid syntax for command %" + command +
                "% in help page data file '" + page.name + "'.", page);
    }

    protected override void OnGUI()
    {
        // Nothing is drawn before initialization, while the modal dialog is showing, or while
        // another popup is on top of the popup chain.
        if (!initialized || modalDialog && modalDialog.gameObject.active)
            return;
        if (ActivePopupChain.Count > 0 &&
                ActivePopupChain[ActivePopupChain.Count - 1] != this)
            return;
        base.OnGUI();

        // The page appears only half a second after the scene loads, and not while quitting.
        if (!quit && selectedTopic != null && Time.timeSinceLevelLoad > 0.5f)
        {
            // The page is centered horizontally and runs between the top and bottom paddings.
            Rect area = new Rect(Screen.width / 2 - areaWidth / 2, areaFillPadding, areaWidth,
                    Screen.height - areaFillPadding - areaFillPadding);
            Rect view = area;
            // The view keeps the page's left edge but runs 20 pixels past the right edge of the
            // screen. The scrolled content is exactly areaWidth wide and as tall as the height
            // computed on selection.
            view.width = Screen.width - area.x + 20f;
            scrollPos = GUI.BeginScrollView(view, scrollPos,
                    new Rect(0f, 0f, areaWidth, selectedTopicContentsTotalHeight), false, false);
            // Each item draws at cy and advances it by its own height, so the items stack in page
            // order.
            float cy = 0f;
            foreach (DrawContent content in selectedTopic.Contents)
                content.Draw(ref cy);
            GUI.EndScrollView();

            ScrollUp.enabled = scrollPos.y > 0f;
            // The down arrow shows only when the content is taller than the area and its bottom
            // has not been reached.
            ScrollDn.enabled = selectedTopicContentsTotalHeight > area.height &&
                    scrollPos.y < selectedTopicContentsTotalHeight - area.height;

            if (FadeGradient)
            {
                // The gradient covers the top 32 pixels of the area, then is drawn with a height
                // of -32 from the bottom edge.
                area.height = 32f;
                GUI.DrawTexture(area, FadeGradient);
                area.y = Screen.height - areaFillPadding;
                area.height = -32f;
                GUI.DrawTexture(area, FadeGradient);
            }
        }
    }

    protected override void Update()
    {
        base.Update();
        // Only the first touch scrolls, and only while it is inside the page area. The area uses
        // top-down GUI coordinates while touch positions count from the bottom, but the two
        // paddings are equal, so the rectangle is the same either way.
        if (Input.touchCount > 0)
        {
            Touch touch = Input.GetTouch(0);
            Rect area = new Rect(Screen.width / 2 - areaWidth / 2, areaFillPadding, areaWidth,
                    Screen.height - areaFillPadding - areaFillPadding);
            if (area.Contains(touch.position))
            {
                Vector2 delta = touch.deltaPosition * ScrollSensitivity;
                // The horizontal delta is negated so the page follows the finger. The vertical
                // delta already points the right way, since touch y grows upward while scroll y
                // grows downward.
                delta.x *= -1f;
                scrollPos += delta;
            }
        }
    }

    protected override bool IsButtonEnabled(GUITexture btn, string lvl)
    {
        // The home button is enabled only while a topic other than the first is showing.
        if (lvl.ToUpperInvariant() == "#HOME")
            return selectedTopicIndex > 0;
        return base.IsButtonEnabled(btn, lvl);
    }

    protected internal override bool SceneAction(string action, float deltatime)
    {
        if (action == "HOME")
        {
            // HOME leaves the help menu when the first topic is showing and otherwise returns to
            // the first topic.
            if (SelectedTopicIndex == 0)
                ClickButton(MenuButton);
            else
                SelectedTopicIndex = 0;
            return false;
        }
        return base.SceneAction(action, deltatime);
    }

    // ------
    // Types

    /// <summary>
    /// Stores a single help page.
    /// </summary>
    protected class HelpTopic
    {
        /// <summary>
        /// The topic name (loaded from the help data text asset name).
        /// </summary>
        public string Topic;

        /// <summary>
        /// The level that must be unlocked in order to show this topic in the sitemap.
        /// </summary>
        public Level UnlockLevel;

        /// <summary>
        /// The contents of the page.
        /// </summary>
        public DrawContent[] Contents;

        /// <summary>
        /// Specifies that this topic page should not be included in the sitemap. This
        /// topic can still be opened by link.
        /// </summary>
        public bool NotInSitemap;
    }

    /// <summary>
    /// Base class for help page draw commands.
    /// </summary>
    protected abstract class DrawContent
    {
        /// <summary>
        /// Gets the height of the page object, used for calculating the total height of
        /// the page so that it can be scrolled.
        /// </summary>
        public abstract float Height { get; }
        /// <summary>
        /// Draws the page object.
        /// </summary>
        /// <param name="cy">
        /// The Y position where the draw position will be pushed one <see cref="Height"/>
        /// amount.
        /// </param>
        public abstract void Draw(ref float cy);
    }

    /// <summary>
    /// Draws text.
    /// </summary>
    protected class DrawText : DrawContent
    {
        /// <summary>
        /// Used to specify small-size text.
        /// </summary>
        public static GUIStyle SmallText;

        /// <summary>
        /// Used to specify normal text size.
        /// </summary>
        public static GUIStyle NormalText;

        /// <summary>
        /// Used to specify bold text.
        /// </summary>
        public static GUIStyle BoldText;

        /// <summary>
        /// Used to specify large sized text.
        /// </summary>
        public static GUIStyle LargeText;

        /// <summary>
        /// Default color of text.
        /// </summary>
        public static readonly Color DefaultColor = new Color(15 / 255f, 15 / 255f, 15 / 255f, 1f);

        /// <summary>
        /// Initializes the fonts for all text blocks. 
        /// </summary>
        protected internal static void Init()
        {
            // Each style takes a smaller font when uiDownScaleA is below 1; the four styles differ
            // only by font.
            SmallText = new GUIStyle();
            SmallText.font = Resources.Load(uiDownScaleA < 1f
                ? "Fonts/Text14"
                : "Fonts/Text20", typeof(Font)) as Font;
            SmallText.wordWrap = true;

            NormalText = new GUIStyle();
            NormalText.font = Resources.Load(uiDownScaleA < 1f
                ? "Fonts/Text14"
                : "Fonts/Text24", typeof(Font)) as Font;
            NormalText.wordWrap = true;

            BoldText = new GUIStyle();
            BoldText.font = Resources.Load(uiDownScaleA < 1f
                ? "Fonts/Text20"
                : "Fonts/Text30", typeof(Font)) as Font;
            BoldText.wordWrap = true;

            LargeText = new GUIStyle();
            LargeText.font = Resources.Load(uiDownScaleA < 1f
                ? "Fonts/Text24"
                : "Fonts/Text36", typeof(Font)) as Font;
            LargeText.wordWrap = true;
        }

        protected readonly GUIContent content;
        protected readonly int areaWidth;
        protected readonly GUIStyle style;
        protected readonly TextAlignment align;
        protected readonly float height;

        /// <summary>
        /// Initializes with text.
        /// </summary>
        public DrawText(string text, int areaWidth) :
                this(text, areaWidth, NormalText, TextAlignment.Left, DefaultColor) { }

        /// <summary>
        /// Initializes with text and styling information.
        /// </summary>
        public DrawText(string text, int areaWidth, GUIStyle style) :
                this(text, areaWidth, style, TextAlignment.Left, DefaultColor) { }

        /// <summary>
        /// Initializes with text and styling information.
        /// </summary>
        public DrawText(string text, int areaWidth, GUIStyle style, TextAlignment align,
                Color color)
        {
            // The style is copied so that setting the color and anchor for one block leaves the
            // shared static styles unchanged; a null style falls back to NormalText.
            this.content = new GUIContent(text ?? String.Empty);
            this.areaWidth = areaWidth;
            this.style = new GUIStyle(style ?? NormalText);
            this.style.normal.textColor = color;
            this.align = align;
            // Alignment is set through the style's anchor and is always top-aligned.
            switch (this.align)
            {
                case TextAlignment.Left: this.style.alignment = TextAnchor.UpperLeft; break;
                case TextAlignment.Right: this.style.alignment = TextAnchor.UpperRight; break;
                case TextAlignment.Center: this.style.alignment = TextAnchor.UpperCenter; break;
            }
            // The height adds half a line above the wrapped text, matching the offset in Draw; a
            // line height of 24 with wrapped text 72 high gives 84.
            this.height = this.style.lineHeight * 0.5f +
                    this.style.CalcHeight(this.content, areaWidth);
        }

        public override float Height
        {
            get { return height; }
        }

        public override void Draw(ref float cy)
        {
            GUI.Label(new Rect(0, cy + style.lineHeight * 0.5f, areaWidth, height),
                    content, style);
            cy += height;
        }
    }

    /// <summary>
    /// Draws an image.
    /// </summary>
    protected class DrawImage : DrawContent
    {
        protected readonly Texture2D image;
        protected readonly int offsetX;
        protected readonly float height;

        public DrawImage(Texture2D image, int areaWidth)
        {
            this.image = image;
            // The image gets a margin of 10 above and below, scaled by uiDownScaleY, while Draw
            // scales the image itself by uiDownScaleA. A missing image keeps only the margins.
            height = 10f * uiDownScaleY +
                    (image ? image.height * uiDownScaleY : 0f) + 10f * uiDownScaleY;
            // Centers the scaled image, so a 200 pixel wide image at scale 1 in a 470 wide area
            // starts at 235 - 100 = 135.
            offsetX = image ? areaWidth / 2 - (int) (image.width * uiDownScaleA / 2f) : 0;
        }

        public override float Height
        {
            get { return height; }
        }

        public override void Draw(ref float cy)
        {
            if (image)
                GUI.DrawTexture(new Rect(offsetX, cy + 10f * uiDownScaleY,
                        image.width * uiDownScaleA, image.height * uiDownScaleA), image);
            cy += height;
        }
    }

    /// <summary>
    /// Draws a clickable text link.
    /// </summary>
    protected class DrawLink : DrawContent
    {
        protected HelpMenuControl menu;
        protected int areaWidth;
        protected readonly Texture2D imgLink;
        protected readonly GUIStyle style;
        protected readonly string url;
        protected readonly string caption;
        protected readonly float height;

        public DrawLink(HelpMenuControl menu, string url, string caption, int lines, int areaWidth,
                Texture2D imgLink)
        {
            this.menu = menu;
            // An empty URL becomes "about:blank", and an empty caption shows the URL.
            this.url = String.IsNullOrEmpty(url) ? "about:blank" : url;
            this.caption = String.IsNullOrEmpty(caption) ? this.url : caption;
            style = new GUIStyle(DrawText.NormalText);
            style.normal.textColor = new Color(0.2f, 0.2f, 0.3f, 1f);
            this.areaWidth = areaWidth;
            this.imgLink = imgLink;
            // The height is a scaled margin of 10 on each side plus the given number of text
            // lines, so the support link reserves three.
            this.height = 10f * uiDownScaleY +
                    this.style.lineHeight * lines + 10f * uiDownScaleY;
        }

        public override float Height
        {
            get { return height; }
        }

        public override void Draw(ref float cy)
        {
            if (imgLink)
            {
                // The icon is centered vertically in the item, and the caption starts 5 pixels
                // after it.
                GUI.DrawTexture(new Rect(1, cy + height / 2f - imgLink.height * uiDownScaleA / 2f,
                        imgLink.width * uiDownScaleA, imgLink.height * uiDownScaleA), imgLink);
                GUI.Label(new Rect(1 + imgLink.width * uiDownScaleA + 5, cy + 10f,
                        Mathf.Max(20, areaWidth - imgLink.width * uiDownScaleA + 5), height),
                        caption, style);
                // The clickable area is an invisible button over the left half of the page width
                // and the full item height.
                if (GUI.Button(new Rect(5, cy, areaWidth * .5f, height),
                        String.Empty, GUIStyle.none))
                    Open();
            }
            else
            {
                GUI.Label(new Rect(1, cy + 10f, areaWidth, height),
                        caption, style);
                if (GUI.Button(new Rect(5, cy, areaWidth * .5f, height),
                        String.Empty, GUIStyle.none))
                    Open();
            }
            cy += height;
        }

        public void Open()
        {
            // URLs starting with "action:" run built-in actions; any other URL, mailto links
            // included, goes to Application.OpenURL.
            if (url.StartsWith("action:"))
            {
                switch (url.Split(':')[1])
                {
                    case "restoreprofile":
                    case "restoreprofile2":
                    case "restoreprofile3":
                        // restoreprofile, restoreprofile2 and restoreprofile3 select backup
                        // history 0, 1 and 2.
                        int history = url.EndsWith(":restoreprofile2")
                                ? 1 : url.EndsWith(":restoreprofile3")
                                ? 2 : 0;
                        if (PlayerProfile.HasBackup(history))
                        {
                            // When a confirmation message is set, it is shown with the chosen
                            // history and nothing is restored here. Without one, the backup is
                            // restored at once: failure shows the no-backup message and success
                            // loads scene 0.
                            if (menu && menu.MessageRestoreBackup)
                            {
                                menu.MessageRestoreBackup.History = history;
                                menu.MessageRestoreBackup.gameObject.SetActiveRecursively(
                                        true);
                            }
                            else if (!PlayerProfile.RestoreBackup(history))
                            {
                                if (menu && menu.MessageNoBackup)
                                    menu.MessageNoBackup.gameObject.SetActiveRecursively(
                                            true);
                            }
                            else
                            {
                                Application.LoadLevel(0);
                            }
                        }
                        else if (menu && menu.MessageNoBackup)
                            menu.MessageNoBackup.gameObject.SetActiveRecursively(true);

                        break;

                    default:
                        Debug.LogError("Invalid action in link '" + url + "'.");
                        break;
                }
            }
            else
                Application.OpenURL(url);
        }
    }

    /// <summary>
    /// Draws the content for the sitemap.
    /// </summary>
    protected class DrawSitemap : DrawContent
    {
        protected readonly HelpMenuControl menu;
        protected readonly GUIStyle style;
        protected int areaWidth;
        protected readonly Texture2D imgLink;

        public DrawSitemap(HelpMenuControl menu, int areaWidth, Texture2D imgLink)
        {
            this.menu = menu;
            style = new GUIStyle(DrawText.LargeText);
            style.normal.textColor = new Color(0.2f, 0.2f, 0.3f, 1f);
            this.areaWidth = areaWidth;
            this.imgLink = imgLink;
        }

        public override float Height
        {
            get
            {
                // The height is measured from the menu's current topic list on every read, so it
                // counts topics loaded after this item was created during parsing. Each listed
                // topic takes one line plus 20 scaled units.
                float ret = 10f * uiDownScaleY;
                if (menu)
                    foreach (var sitem in menu.topics)
                        if (!sitem.NotInSitemap)
                            ret += style.lineHeight + 20f * uiDownScaleY;
                return ret;
            }
        }

        public override void Draw(ref float cy)
        {
            cy += 10f * uiDownScaleY;
            // The loop index is the position in menu.topics, so clicking a row selects the right
            // topic even though hidden topics are skipped.
            for (int i = 0; i < menu.topics.Length; i++)
            {
                var sitem = menu.topics[i];
                if (sitem.NotInSitemap)
                    continue;
                if (imgLink)
                {
                    GUI.DrawTexture(new Rect(10f,
                            cy + style.lineHeight / 2f - imgLink.height * uiDownScaleA / 2f,
                            imgLink.width * uiDownScaleA, imgLink.height * uiDownScaleA),
                            imgLink);
                    GUI.Label(new Rect(10f + imgLink.width * uiDownScaleA + 5, cy,
                            1024, style.lineHeight), sitem.Topic, style);
                    // The invisible button spans at least a quarter of the page width, or the icon
                    // plus 25 pixels when that is wider.
                    if (GUI.Button(new Rect(5, cy, 10f + Mathf.Max(areaWidth / 4,
                            imgLink.width * uiDownScaleA + 5 + 20), style.lineHeight),
                            String.Empty, GUIStyle.none))
                        menu.SelectedTopicIndex = i;
                }
                else
                {
                    GUI.Label(new Rect(10f, cy, 1024, style.lineHeight), sitem.Topic,
                            style);
                    if (GUI.Button(new Rect(5, cy, 10 + areaWidth / 4,
                            style.lineHeight), String.Empty, GUIStyle.none))
                        menu.SelectedTopicIndex = i;
                }
                cy += style.lineHeight + (20f * uiDownScaleY);
            }
        }
    }
}
