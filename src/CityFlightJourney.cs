/*
 * Runs a staged flight tour on top of the story controller. Stage 0 is take-off, 1 is forward
 * flight, 2 is finding three day views, 3 is switching to night, 4 is finding three night views, 5
 * is watching the finale and 6 is free flight. The stage and two 3-bit masks of found views live
 * in the story's saved progress, and the methods read them through Stage and the masks rather than
 * keeping copies. Tick adds Time.deltaTime, so it expects one call per frame. It narrates each
 * stage once on entry, updates the HUD readouts and advances the stage from the player's position,
 * while Change and Discover save and call Refresh to push the new state into texts and landmark
 * highlights.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AnimationCity
{
    // A parallel, story-driven mode. It drives the existing environment and
    // flight controller while asking the player to FIND the hidden sky views.
    public sealed class CityFlightJourney : MonoBehaviour
    {
        public Transform[] viewpoints;
        public Transform finale;
        public TextMeshProUGUI tutorialText;
        public TextMeshProUGUI captionText;
        public GameObject tutorialCard;
        public GameObject captionCard;
        private CityStoryDemo story;
        /// <summary>
        /// Seconds spent flying during stage 1. It keeps adding across separate flights and only
        /// Begin resets it, so 2.5 s in total, not in one go, unlocks stage 2.
        /// </summary>
        private float flightSeconds;
        /// <summary>
        /// Seconds spent without a break within 9 m of the finale point in stage 5; leaving that
        /// radius zeroes it.
        /// </summary>
        private float watchSeconds;
        /// <summary>
        /// Unscaled time at which Tick hides the caption card, so captions still expire when
        /// timeScale is 0.
        /// </summary>
        private float captionUntil;
        /// <summary>
        /// -1 means the current stage's entry line has not been narrated yet; Begin and Change set
        /// it so the next Tick narrates.
        /// </summary>
        private int lastStage = -1;
        /// <summary>
        /// Begin places a resumed player at the first day point for stages 2 and 3 and at the first
        /// night point for stage 4.
        /// </summary>
        public static readonly Vector3[] DayPoints = { new Vector3(-25, 22, -3), new Vector3(-23, 33, 30), new Vector3(12, 42, 37) };
        public static readonly Vector3[] NightPoints = { new Vector3(27, 29, 10), new Vector3(2, 44, 40), new Vector3(-18, 48, 36) };
        public static readonly Vector3 Finale = new Vector3(0, 38, -2);
        /// <summary>
        /// Index i names the view whose bit (1&lt;&lt;i) is set in the matching mask.
        /// </summary>
        public static readonly string[] DayNames = { "Paper Plane Promise", "Kites Above the Clouds", "Beyond the Rainbow" };
        public static readonly string[] NightNames = { "Where Wishes Glow", "Starlight Passage", "A Place by the Moon" };
        public bool CleanView { get; private set; }
        public bool IsNight => SceneManager.GetActiveScene().name == CityDayNightSwitch.NightScene;
        public int Stage => story.progress.flightStage;
        public float WatchSeconds => watchSeconds;
        public int DayCount => Count(story.progress.dayViews);
        public int NightCount => Count(story.progress.nightViews);
        /// <summary>
        /// Counts the set bits among the lowest three of a view mask and ignores higher bits; for
        /// example 5 (binary 101) gives 2.
        /// </summary>
        private static int Count(int n) { return (n&1) + ((n>>1)&1) + ((n>>2)&1); }
        private void Awake(){ story=GetComponent<CityStoryDemo>(); }
        private void Start(){ Refresh(); }
        public void Begin(bool resume)
        {
            if(!story) story=GetComponent<CityStoryDemo>();
            // Resetting lastStage makes the following Tick replay the stage's opening narration.
            flightSeconds=watchSeconds=0; lastStage=-1;
            // A resumed tour past stage 1 skips the start: stages 5 and 6 go to the finale point,
            // stage 4 to the first night point and stages 2 and 3 to the first day point. The
            // player hovers there so it does not drop, and the camera snaps instead of easing in.
            if(resume&&Stage>=2)
            { Vector3 p=Stage>=5?Finale:Stage>=4?NightPoints[0]:DayPoints[0]; story.player.RestoreEnvironmentPose(p,Quaternion.identity,true,true,false,0); story.player.SetHover(true); story.follow.Snap(); }
            else { story.follow.offset=new Vector3(0,5,-11); story.Teleport(story.startPosition); }
            // Night is wanted only when resuming at stage 4 or later, so a fresh start ends up in
            // day. Without a switch instance the scene is left as it is.
            bool wantNight=resume&&Stage>=4;
            if(IsNight!=wantNight&&CityDayNightSwitch.Instance) CityDayNightSwitch.Instance.Toggle();
            Refresh();
        }
        /// <summary>
        /// Persists the new stage right away and re-arms the entry narration for the next Tick.
        /// </summary>
        private void Change(int stage){ story.progress.flightStage=stage; story.Save(); lastStage=-1; Refresh(); }
        /// <summary>
        /// Shows a caption for the given seconds. With a HUD component the HUD controls the
        /// display, otherwise the caption card is shown directly; either way Tick hides the card
        /// once captionUntil passes.
        /// </summary>
        private void Narrate(string text,float seconds=9)
        {
            captionUntil=Time.unscaledTime+seconds;
            if(captionText) captionText.text=text;
            var hud=GetComponent<CityFlightHUD>();
            if(hud) hud.Narration(seconds);
            else if(captionCard) captionCard.SetActive(true);
        }
        /// <summary>
        /// Hides or restores the HUD, the day/night canvas and every landmark label together. The
        /// HUD is only touched while exploring, and landmarks without a label are skipped.
        /// </summary>
        public void SetCleanView(bool value)
        {
            CleanView=value;
            if(story&&story.IsExploring) story.ui.hud.SetActive(!value);
            if(CityDayNightSwitch.Instance) CityDayNightSwitch.Instance.canvas.enabled=!value;
            if(viewpoints!=null) foreach(var t in viewpoints){ var m=t.GetComponent<CityDreamLandmark>(); if(m&&m.label) m.label.enabled=!value; }
            if(finale){ var f=finale.GetComponent<CityDreamLandmark>(); if(f&&f.label) f.label.enabled=!value; }
        }
        /// <summary>
        /// Re-enables the switch instance's canvas if this component goes away while clean view had
        /// it hidden.
        /// </summary>
        private void OnDestroy(){ if(CleanView&&CityDayNightSwitch.Instance) CityDayNightSwitch.Instance.canvas.enabled=true; }

        public void Refresh()
        {
            if(!story) story=GetComponent<CityStoryDemo>();
            // Start and Begin both call this, so it returns early until the story and its UI
            // exist.
            if(!story||!story.ui) return;
            // The flight tour keeps the main game's story props hidden.
            foreach(var i in story.items) if(i) i.gameObject.SetActive(false);
            if(story.letter) story.letter.gameObject.SetActive(false);
            if(story.goalBeacon) story.goalBeacon.gameObject.SetActive(false);
            story.ui.objective.text=Objective();
            story.ui.memoryText.text="Day "+DayCount+" / 3    Night "+NightCount+" / 3";
            if(tutorialText) tutorialText.text=Tutorial();
            // The same viewpoint array is read against the mask of the active scene, so index i is
            // the i-th day view by day and the i-th night view at night.
            if(viewpoints!=null)for(int i=0;i<viewpoints.Length;i++)
            {
                var m=viewpoints[i].GetComponent<CityDreamLandmark>(); if(!m)continue;
                int mask=IsNight?story.progress.nightViews:story.progress.dayViews;
                m.discovered=(mask&(1<<i))!=0;
                // Only the next unfound view glows, and only in its own phase: stage 2 by day or
                // stage 4 at night. For example, with mask 3 (views 0 and 1 found), view 2 is
                // highlighted.
                m.highlight=story.HasStarted&&((!IsNight&&Stage==2)||(IsNight&&Stage==4))&&i==NextIndex(mask);
            }
            // The finale landmark glows only during stage 5.
            if(finale){var f=finale.GetComponent<CityDreamLandmark>();if(f)f.highlight=Stage==5;}
        }
        /// <summary>
        /// Returns the lowest of bits 0 to 2 that is clear; a full mask (7) falls back to 0.
        /// </summary>
        private static int NextIndex(int mask)
        { for(int i=0;i<3;i++) if((mask&(1<<i))==0) return i; return 0; }

        public Transform CurrentTarget()
        {
            // From stage 5 on, the target is the finale landmark, or the player itself if none is
            // assigned, which makes the distance readout zero.
            if(Stage>=5) return finale?finale:story.player.transform;
            // With fewer than three viewpoints the player is returned, because NextIndex can point
            // at any of the first three.
            if(viewpoints==null||viewpoints.Length<3) return story.player.transform;
            int mask=IsNight?story.progress.nightViews:story.progress.dayViews;
            return viewpoints[NextIndex(mask)];
        }
        public string Objective()
        {
            if(!story) return "The Sky We Dreamed Of";
            // Phase mismatches are checked first: stages 0 to 2 need daylight and stages 4 and 5
            // need night. Stage 6 gets its message in either scene, and stage 3 in day falls
            // through to its own prompt.
            if(Stage<3&&IsNight)return "Open Menu and switch to day to begin your daylight flight.";
            if(Stage>=4&&Stage<6&&!IsNight)return "Switch back to night to continue your starlit journey.";
            switch(Stage)
            {
                case 0:return "The Child Who Dreamed of Flying\nHold Space to leave the ground.";
                case 1:return "Your First Breeze\nHold W in the air to fly forward.";
                // The heading names the next unfound view; for example, mask 1 shows the second
                // day name.
                case 2:return "Day Flight - "+DayNames[NextIndex(story.progress.dayViews)]+"\nApproach the cloud ring to keep this view.";
                case 3:return "Trade Daylight for Starlight\nOpen Menu and choose Switch to Night.";
                case 4:return "Night Flight - "+NightNames[NextIndex(story.progress.nightViews)]+"\nFollow the lanterns and glowing star rings.";
                case 5:return "To My Younger Self\nPause at the golden ring in front of the castle.";
                default:return "The Dream Goes On\nFly freely through daylight and starlight.";
            }
        }
        private string Tutorial()
        {
            if(Stage==0)return "Hold Space to keep rising. No running start needed - just give it a try.";
            if(Stage==1)return "W: fly forward  |  A / D: move sideways\nRight-drag: look around and steer";
            if(Stage==3)return "Open Menu to switch day and night without losing your place.\nPress F to hover, then choose Switch to Night.";
            if(Stage==5)return "The wish ring holds your height. Release W and look around at the fireworks.";
            return "Space: rise  |  W: fly  |  F: hover\nRight-drag: look  |  Mouse wheel: zoom";
        }
        public string Journal()
        {
            // Local helper that writes one line per name, tagged by whether that name's bit is set
            // in the mask.
            string names(string[] all,int mask)=>string.Join("\n",all.Select((n,i)=>((mask&(1<<i))!=0?"[Visited] ":"[Discover] ")+n));
            // Reuses Objective, so the journal shows the phase prompt when day or night does not
            // match the stage.
            return "<b>The Sky We Dreamed Of</b>\n\nAs a child, I wondered who I might become if I could fly beyond the clouds. Today, I get to find out.\n\n"+Objective()
            +"\n\n<b>My Sky Postcards</b>\n"+names(DayNames,story.progress.dayViews)+"\n"+names(NightNames,story.progress.nightViews)
            +"\n\n<b>Flight Guide</b>\nSpace: take off / keep rising\nW: forward. A / D: sideways. S: backward\nF: hover / release to descend\nRight-drag: look around and steer\nMouse wheel: zoom. Tab: journal\nMenu: switch between day and night\nH: hide / show the interface\n\nNo timer. No perfect flying required.\nApproach a landmark to keep its postcard.\nYour progress saves automatically.";
        }
        public void Guide()
        {
            if(!story.IsExploring)return;
            // Stage 3 has no place to fly to, so Guide only explains the menu.
            if(Stage==3){Narrate("Open Menu at the top right and choose Switch to Night. You'll stay right here as the world changes around you.");return;}
            // Only the horizontal direction counts, so the camera does not tilt toward a high
            // target.
            var target=CurrentTarget(); var dir=target.position-story.player.transform.position; dir.y=0;
            // An offset opposite the target direction, 11 m back and 3.5 m up, puts the camera
            // behind the player looking toward the view. When the target is within about 0.1 m
            // horizontally, the camera stays put but the narration still plays.
            if(dir.sqrMagnitude>0.01f){story.follow.offset=-dir.normalized*11+Vector3.up*3.5f;story.follow.Snap();}
            Narrate("You're facing the next view. Hold W to fly forward, and Space if you need to rise.",6);
        }
        // Riding the wind is optional. If the player is still on the ground,
        // Interact only talks to friendly characters.
        public void Interact()
        {
            if(!story.IsExploring)return;
            // In the air the same action toggles hover, so talking only happens on the ground.
            if(story.player.Airborne)story.player.ToggleHover();
            else
            {
                // Picks the closest character. An empty list gives null, which the check below
                // treats as no one nearby.
                var nearest=story.npcs.OrderBy(n=>Vector3.Distance(n.transform.position,story.player.transform.position)).FirstOrDefault();
                // Uses the same 4 m radius that Talk checks, so Talk does not refuse this call on
                // distance.
                if(nearest&&Vector3.Distance(nearest.transform.position,story.player.transform.position)<4)Talk(nearest.id);
                else Narrate("Hold Space and let the world fall beneath your feet. Once you're flying, press F to rest in the breeze.",9);
            }
        }
        public bool Talk(string id)
        {
            if(!story.IsExploring)return false;
            var npc=story.npcs.FirstOrDefault(n=>n.id==id);
            // Returns false for an unknown id or anyone farther than 4 m, so callers can tell
            // nothing was said.
            if(!npc||Vector3.Distance(npc.transform.position,story.player.transform.position)>4)return false;
            // Any id other than the first three gets the last line.
            string line=id=="hat"?"Hattie: No need to wait for a train this time. Fly to the places you dreamed of when you were little.":
                id=="girl"?"Summer: I left all the colors I couldn't fit on the page up in the sky. Go and see what's beyond the rainbow for me.":
                id=="rabbit"?"Hopper: That letter to your younger self has become a paper plane. Let the wind help you find it.":
                "Starwing: Don't be afraid of the dark. The castle will keep its lights on, and I'll look after the stars for you.";
            Narrate(line,9);
            return true;
        }
        public void Tick()
        {
            if(!story.IsExploring)return;
            // Tick does nothing at all while day and night are being switched.
            var s=CityDayNightSwitch.Instance; if(s&&s.IsSwitching)return;
            if(Input.GetKeyDown(KeyCode.H))SetCleanView(!CleanView);
            var p=story.player;
            // Runs once per stage entry: it narrates that stage's line (index clamped to 0 to 6),
            // shows it for 16 s at stage 6 and 10 s otherwise, and refreshes the UI.
            if(lastStage!=Stage){lastStage=Stage;
                string[] lines={"I used to hold my hand out of the train window and pretend I had wings. Today, that same wind has come to take me flying.","I'm really off the ground. Even after growing up, I can still be the child who wanted to fly.","Follow the paper planes. There's nowhere we have to be today - just a sky we'd like to see a little more of.","I never wanted the day to end when I was little. Now I know the night was saving a sky full of stars for us.","One by one, the lights come on. The city from my dreams really has been waiting for me to come home.","The letter to my future self was never lost. It became tonight's fireworks, blooming just for me.","Dear younger me: Look, we really did learn to fly. Wherever life takes you, remember to look up."};
                Narrate(lines[Mathf.Clamp(Stage,0,6)],Stage==6?16:10);Refresh();}
            // Relies on Narrate having set captionUntil.
            if(captionCard&&Time.unscaledTime>captionUntil)captionCard.SetActive(false);
            story.ui.interactButton.GetComponentInChildren<TextMeshProUGUI>(true).text=p.Airborne?(p.Hovering?"Release Hover  [F]":"Hover  [F]"):"Talk to a Friend  [E]";
            var target=CurrentTarget(); float d=Vector3.Distance(p.transform.position,target.position); float dy=target.position.y-p.transform.position.y;
            // For example, a target 30 m away and 12.4 m higher reads "30 m · Rise 13 m"; within 2
            // m of the player's height it reads "Just ahead".
            story.ui.distanceText.text=Stage>=6?"Free Flight":Stage==3?"Menu - Day / Night":Mathf.RoundToInt(d)+" m  ·  "+(dy>2?"Rise "+Mathf.CeilToInt(dy)+" m":dy<-2?"Below you":"Just ahead");
            // Stages 0 to 2 advance only in the day scene, which is what Objective asks for.
            if(Stage<3&&!IsNight)
            {
                // Take-off counts once the player is airborne and more than 3 m above the start
                // height.
                if(Stage==0&&p.Airborne&&p.transform.position.y>story.startPosition.y+3)Change(1);
                else if(Stage==1){if(p.Flying)flightSeconds+=Time.deltaTime;if(flightSeconds>=2.5f)Change(2);}
                else if(Stage==2)Discover(false);
            }
            else if(Stage==3&&IsNight)
            {
                // Arriving at night completes stage 3 at once, and hovering holds the player in
                // place as the night flight starts.
                Change(4); p.SetHover(true);
            }
            else if(Stage==4&&IsNight)Discover(true);
            else if(Stage==5&&IsNight)
            {
                // Measures against the fixed Finale point, not the finale transform's position,
                // with a 9 m radius.
                if(Vector3.Distance(p.transform.position,Finale)<9)
                {
                    // A zero watchSeconds marks arrival, so the hover and the message fire once
                    // per visit; leaving resets the counter and a return repeats them.
                    if(watchSeconds==0){p.SetHover(true);Narrate("Stay here for a moment.\nThe world you dreamed of is lighting up for you.",10);}
                    // Eight seconds in range completes the tour. The completion flag is set before
                    // Change saves, so both are stored together.
                    watchSeconds+=Time.deltaTime; if(watchSeconds>=8){story.progress.flightCompleted=true;Change(6);}
                }
                else watchSeconds=0;
            }
            // During stage 3 the toggle button's outline pulses between 2 and 4 units to draw the
            // eye to the menu; otherwise it stays at 1.6.
            if(s&&s.toggleButton){var o=s.toggleButton.GetComponent<Outline>();if(o)o.effectDistance=Vector2.one*(Stage==3?3+Mathf.Sin(Time.unscaledTime*4):1.6f);}
        }
        private void Discover(bool night)
        {
            // Reads the mask for the requested phase. The first three viewpoints must exist,
            // because they are indexed directly.
            int mask=night?story.progress.nightViews:story.progress.dayViews;
            // A view counts within 6.5 m. Only the first unfound view in range is handled, and the
            // break limits it to one per frame.
            for(int i=0;i<3;i++) if((mask&(1<<i))==0&&Vector3.Distance(story.player.transform.position,viewpoints[i].position)<=6.5f)
            {
                // Saves and refreshes at once, so the landmark shows as found and the counter
                // updates.
                mask|=1<<i; if(night)story.progress.nightViews=mask; else story.progress.dayViews=mask; story.Save(); Refresh();
                string[] dayPostcards={"A paper plane rides the wind, carrying the freedom of the last school bell.\nPostcard found: Paper Plane Promise.","The kites aren't asking you to grow up. They just want to show you the clouds a little farther away.\nPostcard found: Kites Above the Clouds.","The rainbow isn't the finish line. It's the doorway you once drew across the sky.\nPostcard found: Beyond the Rainbow."};
                string[] nightPostcards={"Every lantern carries a wish someone whispered to the sky.\nPostcard found: Where Wishes Glow.","The stars become a path, and even a wandering dream can find its way home.\nPostcard found: Starlight Passage.","The moon didn't ask what you had become. It simply kept a place for you.\nPostcard found: A Place by the Moon."};
                Narrate((night?nightPostcards:dayPostcards)[i],9);
                // All three bits set (7) finishes the phase: day moves to stage 3 and night to
                // stage 5.
                if(mask==7) Change(night?5:3);
                break;
            }
        }
    }
}
