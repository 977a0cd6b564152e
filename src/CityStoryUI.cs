/*
 * Builds and runs the story's screen interface: a portrait overlay canvas with an exploration HUD,
 * modal panels for dialogue, journal, bell puzzle, ending choice and ending letter, a title screen
 * and a timed toast. Awake builds the whole hierarchy in code when no canvas is assigned, then
 * Wire connects every button to a CityStoryDemo method, so game logic stays there. Most Show
 * methods hide every modal first, then enable one panel and set the HUD to the opposite state.
 * Update hides the toast once its time is up.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AnimationCity
{
    public sealed class CityStoryUI : MonoBehaviour
    {
        /// <summary>
        /// Shared palette. Button compares a button's colour against Gold to choose Ink label text
        /// for gold buttons and Cream for all others.
        /// </summary>
        static readonly Color Ink = new Color(0.075f, 0.12f, 0.2f);
        static readonly Color Cream = new Color(0.98f, 0.96f, 0.88f);
        static readonly Color Gold = new Color(1, 0.79f, 0.35f);
        static readonly Color Teal = new Color(0.18f, 0.55f, 0.62f);
        public CityStoryDemo story;
        public TMP_FontAsset font;
        public Canvas canvas;
        /// <summary>
        /// When canvas is assigned beforehand, Build does nothing, so these references must already
        /// be set, because Wire and the Show methods use them directly.
        /// </summary>
        public GameObject titlePanel, hud, dialoguePanel, journalPanel, puzzlePanel, choicePanel, endingPanel, toastPanel;
        public TextMeshProUGUI objective, memoryText, distanceText, speakerText, dialogueText, journalText, puzzleText, endingText, toastText, newLabel;
        public Button newButton, continueButton, interactButton, guideButton, journalButton, nextButton, closeJournal, replayButton, closePuzzle, exploreButton;
        public Button[] bells, choices;
        /// <summary>
        /// Set by the first press of the new-game button while a save exists, so that a second
        /// press is needed to overwrite it.
        /// </summary>
        bool confirmingNew;
        /// <summary>
        /// Measured in unscaled time, so the toast still expires while the game's time scale is
        /// zero.
        /// </summary>
        float toastUntil;

        void Awake()
        {
            // Build must come before Wire, since Wire attaches listeners to the buttons that Build
            // creates.
            if (!canvas) Build();
            Wire();
        }

        RectTransform Rect(Transform parent, string name, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
        {
            RectTransform rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            // Passing false keeps local values instead of preserving world position, so the
            // anchored position set next is relative to the parent.
            rt.SetParent(parent, false);
            // Min and max anchors are the same point, so sizeDelta is the absolute size and not a
            // stretch margin.
            rt.anchorMin = rt.anchorMax = anchor; rt.pivot = pivot; rt.anchoredPosition = position; rt.sizeDelta = size;
            return rt;
        }

        GameObject Fill(Transform parent, string name, Color color)
        {
            RectTransform rt = Rect(parent, name, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            // Anchors stretched from 0 to 1 with zero offsets make the panel cover its whole
            // parent.
            rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
            rt.gameObject.AddComponent<Image>().color = color;
            return rt.gameObject;
        }

        RectTransform Box(Transform parent, string name, Vector2 pos, Vector2 size, Color color, Vector2? anchor = null, Vector2? pivot = null)
        {
            // Without an explicit anchor or pivot, the box is centred in its parent.
            RectTransform rt = Rect(parent, name, anchor ?? new Vector2(0.5f, 0.5f), pivot ?? new Vector2(0.5f, 0.5f), pos, size);
            rt.gameObject.AddComponent<Image>().color = color;
            return rt;
        }

        TextMeshProUGUI Text(Transform parent, string name, string content, int size, Color color, Vector2 pos, Vector2 dimensions, TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft)
        {
            // Text is anchored to the top centre of its parent with a top pivot, so pos.y counts
            // downward from the parent's top edge. For example, (0, -36) puts the label's top 36
            // units below it.
            TextMeshProUGUI label = Rect(parent, name, new Vector2(0.5f, 1), new Vector2(0.5f, 1), pos, dimensions).gameObject.AddComponent<TextMeshProUGUI>();
            label.font = font; label.fontSize = size; label.color = color; label.text = content;
            // Labels ignore raycasts, so text lying over a button never takes its clicks.
            label.alignment = alignment; label.enableWordWrapping = true; label.enableAutoSizing = false; label.raycastTarget = false;
            label.margin = new Vector4(4, 0, 4, 0);
            return label;
        }

        Button Button(Transform parent, string name, string label, Vector2 pos, Vector2 size, Color color)
        {
            RectTransform rt = Box(parent, name, pos, size, color);
            Button button = rt.gameObject.AddComponent<Button>();
            ColorBlock colors = button.colors;
            // Unity multiplies these tints with the Image colour. A white highlight therefore
            // keeps the base colour, while a pressed state darkens it slightly toward blue.
            colors.highlightedColor = new Color(1, 1, 1, 1); colors.pressedColor = new Color(0.73f, 0.82f, 0.9f);
            colors.disabledColor = new Color(0.4f, 0.45f, 0.5f, 0.6f);
            button.colors = colors;
            // The label is inset by 10 on each side. For a 540×88 button, it is 520×68 and starts
            // 12 units below the button's top.
            Text(rt, "Label", label, 29, color == Gold ? Ink : Cream, new Vector2(0, -12), new Vector2(size.x - 20, size.y - 20), TextAlignmentOptions.Center);
            return button;
        }

        public void Build()
        {
            // Returns early so that Build can be called more than once without creating a second
            // canvas.
            if (canvas) return;
            GameObject root = new GameObject("Story Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            root.transform.SetParent(transform, false);
            canvas = root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 60;
            CanvasScaler scaler = root.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // A portrait reference of 1080×1920 with match 0.5 blends width-based and height-based
            // scaling, so every layout number below is in reference units.
            scaler.referenceResolution = new Vector2(1080, 1920); scaler.matchWidthOrHeight = 0.5f;
            // The HUD is a full-screen transparent image with raycasts off, so its empty areas are
            // not hit by the UI raycaster.
            hud = Fill(canvas.transform, "Exploration HUD", Color.clear); hud.GetComponent<Image>().raycastTarget = false;
            RectTransform questCard = Box(hud.transform, "Quest card", new Vector2(0, -36), new Vector2(1008, 244), new Color(0.045f, 0.09f, 0.16f, 0.9f), new Vector2(0.5f, 1), new Vector2(0.5f, 1));
            Text(questCard, "Series", "Animation City  /  To My Younger Self", 25, Gold, new Vector2(-75, -22), new Vector2(800, 38));
            objective = Text(questCard, "Objective", "", 31, Cream, new Vector2(0, -78), new Vector2(944, 90));
            memoryText = Text(questCard, "Memories", "Memories  0 / 3", 24, Gold, new Vector2(-305, -188), new Vector2(300, 36));
            distanceText = Text(questCard, "Distance", "", 23, new Color(0.69f, 0.84f, 0.9f), new Vector2(250, -188), new Vector2(390, 36), TextAlignmentOptions.Right);
            journalButton = Button(questCard, "Journal", "Journal", new Vector2(388, 83), new Vector2(148, 58), Teal);
            // Anchored to the bottom centre, so positive y here moves the buttons up from the
            // screen's bottom edge.
            RectTransform controls = Rect(hud.transform, "Controls", new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 26), new Vector2(1008, 240));
            interactButton = Button(controls, "Interact", "Interact  [E]", new Vector2(0, 36), new Vector2(540, 88), Teal);
            guideButton = Button(controls, "Guide", "Follow Path", new Vector2(0, -57), new Vector2(360, 68), Ink);
            Text(controls, "Hints", "WASD Move  |  Right-drag Look  |  Space Fly  |  Tab Journal", 21, Cream, new Vector2(0, -220), new Vector2(1008, 35), TextAlignmentOptions.Center);

            dialoguePanel = Fill(canvas.transform, "Dialogue modal", new Color(0, 0, 0, 0.12f));
            RectTransform box = Box(dialoguePanel.transform, "Dialogue card", new Vector2(0, 60), new Vector2(1008, 560), Cream, new Vector2(0.5f, 0), new Vector2(0.5f, 0));
            Box(box, "Accent", new Vector2(0, 274), new Vector2(1008, 12), Gold);
            speakerText = Text(box, "Speaker", "", 35, Teal, new Vector2(0, -36), new Vector2(912, 58));
            dialogueText = Text(box, "Words", "", 32, Ink, new Vector2(0, -124), new Vector2(912, 305));
            nextButton = Button(box, "Next", "Continue  [E]", new Vector2(300, -209), new Vector2(290, 76), Teal);

            journalPanel = Fill(canvas.transform, "Journal modal", new Color(0.025f, 0.055f, 0.1f, 0.86f));
            RectTransform page = Box(journalPanel.transform, "Notebook", Vector2.zero, new Vector2(960, 1360), Cream);
            journalText = Text(page, "Journal text", "", 28, Ink, new Vector2(0, -62), new Vector2(840, 1120));
            closeJournal = Button(page, "Close", "Close Journal  [Tab]", new Vector2(0, -590), new Vector2(400, 78), Teal);

            puzzlePanel = Fill(canvas.transform, "Memory melody", new Color(0.025f, 0.055f, 0.1f, 0.83f));
            RectTransform bellCard = Box(puzzlePanel.transform, "Bell card", Vector2.zero, new Vector2(960, 1040), Cream);
            Text(bellCard, "Title", "The Fountain's Old Song", 52, Ink, new Vector2(0, -65), new Vector2(840, 90), TextAlignmentOptions.Center);
            puzzleText = Text(bellCard, "Instructions", "", 31, Teal, new Vector2(0, -224), new Vector2(820, 230), TextAlignmentOptions.Center);
            // A bell's index in this array is the note number that Wire passes to RingBell.
            bells = new Button[3]; string[] bellNames = { "1  Sunlight", "2  Evening Breeze", "3  Starlight" };
            Color[] bellColors = { new Color(0.93f, 0.52f, 0.25f), Teal, new Color(0.57f, 0.43f, 0.73f) };
            // The x offsets (i - 1) × 278 give -278, 0 and 278, centring the three bells.
            for (int i = 0; i < 3; i++) bells[i] = Button(bellCard, "Bell " + i, bellNames[i], new Vector2((i - 1) * 278, -25), new Vector2(250, 180), bellColors[i]);
            replayButton = Button(bellCard, "Replay", "Listen Again", new Vector2(0, -239), new Vector2(450, 82), Teal);
            closePuzzle = Button(bellCard, "Later", "Explore for Now", new Vector2(0, -397), new Vector2(450, 74), Ink);

            choicePanel = Fill(canvas.transform, "Letter choice", new Color(0.035f, 0.07f, 0.12f, 0.89f));
            Text(choicePanel.transform, "Choice title", "To My Future Self", 55, Gold, new Vector2(0, -420), new Vector2(900, 110), TextAlignmentOptions.Center);
            Text(choicePanel.transform, "Choice copy", "Childhood cannot walk tomorrow's road for you.\nBut it can be the light that helps you take the next step.", 32, Cream, new Vector2(0, -620), new Vector2(880, 190), TextAlignmentOptions.Center);
            // Index 0 is Stay and index 1 is Carry. Wire passes these indexes to ChooseEnding, and
            // ShowEnding picks its letter with the same numbering.
            choices = new[] { Button(choicePanel.transform, "Stay", "Stay a Little Longer", new Vector2(0, -70), new Vector2(800, 106), Teal), Button(choicePanel.transform, "Carry", "Take the City With Me", new Vector2(0, -225), new Vector2(800, 106), Gold) };

            endingPanel = Fill(canvas.transform, "Ending", new Color(0.035f, 0.07f, 0.12f, 0.89f));
            Text(endingPanel.transform, "End title", "You Remember the Way Home", 54, Gold, new Vector2(0, -420), new Vector2(930, 140), TextAlignmentOptions.Center);
            endingText = Text(endingPanel.transform, "Ending letter", "", 33, Cream, new Vector2(0, -645), new Vector2(860, 460), TextAlignmentOptions.Center);
            exploreButton = Button(endingPanel.transform, "Explore", "Keep Exploring", new Vector2(0, -420), new Vector2(700, 100), Teal);
            Text(endingPanel.transform, "Demo stamp", "Chapter Complete  |  Memories 3 / 3", 26, Gold, new Vector2(0, -1510), new Vector2(880, 60), TextAlignmentOptions.Center);

            titlePanel = Fill(canvas.transform, "Title screen", new Color(0.025f, 0.065f, 0.115f, 0.86f));
            Text(titlePanel.transform, "Kicker", "A Journey Back to Childhood", 27, Gold, new Vector2(0, -350), new Vector2(880, 70), TextAlignmentOptions.Center);
            Text(titlePanel.transform, "Title", "Animation City", 100, Cream, new Vector2(0, -462), new Vector2(920, 150), TextAlignmentOptions.Center);
            Text(titlePanel.transform, "Subtitle", "To My Younger Self", 47, Gold, new Vector2(0, -638), new Vector2(900, 90), TextAlignmentOptions.Center);
            Text(titlePanel.transform, "Introduction", "Meet four old friends and rediscover color, sound, and courage.\nRead a letter from your younger self in a city above the clouds.", 30, Cream, new Vector2(0, -837), new Vector2(900, 190), TextAlignmentOptions.Center);
            // The label is kept so the confirmation prompt can replace the button text and
            // ShowTitle can restore it.
            newButton = Button(titlePanel.transform, "New game", "Begin Again", new Vector2(0, -280), new Vector2(730, 104), Gold); newLabel = newButton.GetComponentInChildren<TextMeshProUGUI>();
            continueButton = Button(titlePanel.transform, "Continue", "Continue Your Story", new Vector2(0, -425), new Vector2(730, 96), Teal);
            Text(titlePanel.transform, "Control summary", "A 10-15 minute story of discovery\nWASD / Click: move  |  E: talk  |  Tab: journal", 25, new Color(0.72f, 0.84f, 0.9f), new Vector2(0, -1545), new Vector2(900, 120), TextAlignmentOptions.Center);

            // Later siblings draw on top in Unity UI, so the toast, created last, shows over every
            // panel. Its raycasts are turned off so it never blocks buttons.
            toastPanel = Box(canvas.transform, "Toast", new Vector2(0, 348), new Vector2(968, 120), new Color(0.04f, 0.09f, 0.15f, 0.96f), new Vector2(0.5f, 0), new Vector2(0.5f, 0)).gameObject;
            toastPanel.GetComponent<Image>().raycastTarget = false;
            toastText = Text(toastPanel.transform, "Toast words", "", 26, Gold, new Vector2(0, -20), new Vector2(914, 88), TextAlignmentOptions.Center);
            // Starting state: only the title screen is visible.
            HideModals(); hud.SetActive(false); titlePanel.SetActive(true); toastPanel.SetActive(false);
        }

        void Wire()
        {
            // Falls back to the first CityStoryDemo in the scene when none was assigned.
            if (!story) story = FindObjectOfType<CityStoryDemo>();
            newButton.onClick.AddListener(() => {
                // With a save present, the first press only changes the label to ask for
                // confirmation, and a second press starts the new game. Showing the title resets the
                // flag and the label.
                if (story.HasSave && !confirmingNew) { confirmingNew = true; newLabel.text = "Restart? Replace Saved Progress"; }
                else { confirmingNew = false; story.StartNew(); }
            });
            continueButton.onClick.AddListener(() => { story.ContinueGame(); });
            // Method groups bind to the story object found now, while the lambdas read the story
            // field each time they are clicked.
            interactButton.onClick.AddListener(story.Interact); guideButton.onClick.AddListener(story.Guide); journalButton.onClick.AddListener(story.ToggleJournal);
            nextButton.onClick.AddListener(story.AdvanceDialogue); closeJournal.onClick.AddListener(story.ToggleJournal);
            // Each closure gets its own copy of the index. A for-loop variable is shared, so
            // without the copy every bell would see the final value, 3.
            for (int i = 0; i < 3; i++) { int note = i; bells[i].onClick.AddListener(() => story.RingBell(note)); }
            replayButton.onClick.AddListener(story.ReplayMelody); closePuzzle.onClick.AddListener(story.ClosePuzzle);
            choices[0].onClick.AddListener(() => story.ChooseEnding(0)); choices[1].onClick.AddListener(() => story.ChooseEnding(1));
            exploreButton.onClick.AddListener(story.ExploreAfterEnding);
        }

        void HideModals()
        {
            if (toastPanel) toastPanel.SetActive(false);
            // The title screen is also in this list, so every Show call starts from a blank
            // screen. The HUD is left out, and each caller sets it itself.
            GameObject[] modals = { titlePanel, dialoguePanel, journalPanel, puzzlePanel, choicePanel, endingPanel };
            foreach (GameObject modal in modals) if (modal) modal.SetActive(false);
        }

        /// <summary>
        /// Continue is enabled only when a save exists, and the new-game button's confirmation
        /// state and label are reset.
        /// </summary>
        public void ShowTitle() { HideModals(); hud.SetActive(false); titlePanel.SetActive(true); continueButton.interactable = story && story.HasSave; confirmingNew = false; newLabel.text = "Begin Again"; }
        public void ShowHud() { HideModals(); hud.SetActive(true); }
        public void ShowDialogue(string speaker, string words) { HideModals(); hud.SetActive(false); dialoguePanel.SetActive(true); speakerText.text = speaker; dialogueText.text = words; }
        /// <summary>
        /// Unlike the Show methods, this hides only the dialogue panel and turns the HUD back on.
        /// </summary>
        public void HideDialogue() { dialoguePanel.SetActive(false); hud.SetActive(true); }
        /// <summary>
        /// Later feedback can go through PuzzleMessage without reopening the panel.
        /// </summary>
        public void ShowPuzzle(string message) { HideModals(); hud.SetActive(false); puzzlePanel.SetActive(true); PuzzleMessage(message); }
        public void PuzzleMessage(string text) { puzzleText.text = text; }
        public void HidePuzzle() { puzzlePanel.SetActive(false); hud.SetActive(true); }
        public void ShowChoice() { HideModals(); hud.SetActive(false); choicePanel.SetActive(true); }
        public void ShowEnding(int choice)
        {
            HideModals(); hud.SetActive(false); endingPanel.SetActive(true);
            // Choice 0 shows the stay letter; any other value shows the carry letter.
            endingText.text = choice == 0
                ? "You tuck your return ticket into your journal.\n\nThere is no need to grow up in a hurry.\nOne more song, one more sunset,\nand so many paths still waiting to be found.\n\nAnimation City will welcome you back."
                : "You tuck the three memories into your pocket.\n\nThe train begins to move.\nBeyond the window, tomorrow is waiting\nfor colors only you can give it.\n\nYou haven't left Animation City behind.\nYou carry it as a little light within you.";
        }
        /// <summary>
        /// Unlike the other Show methods, this does not hide the other modals. It only switches the
        /// journal and HUD against each other, and it writes the text even when hiding.
        /// </summary>
        public void ShowJournal(bool show, string text) { journalPanel.SetActive(show); hud.SetActive(!show); journalText.text = text; }
        /// <summary>
        /// The memory total is fixed at 3. For example, Refresh(q, 2) shows "Memories  2 / 3".
        /// </summary>
        public void Refresh(string quest, int memories) { objective.text = quest; memoryText.text = "Memories  " + memories + " / 3"; }
        /// <summary>
        /// Assigns only when the string changes, so repeated calls with the same distance leave the
        /// label untouched.
        /// </summary>
        public void SetDistance(int meters) { string next = "Distance  " + meters + " m"; if (distanceText.text != next) distanceText.text = next; }
        /// <summary>
        /// A second toast replaces the text and restarts the 3.4-second window in unscaled time.
        /// </summary>
        public void Toast(string text) { toastText.text = text; toastPanel.SetActive(true); toastUntil = Time.unscaledTime + 3.4f; }

        void Update()
        {
            // Checked every frame. Once unscaled time passes the deadline, the toast is hidden
            // until the next Toast call.
            if (toastPanel && toastPanel.activeSelf && Time.unscaledTime > toastUntil) toastPanel.SetActive(false);
        }
    }
}
