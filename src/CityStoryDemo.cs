/*
 * Runs a short quest as a singleton, with progress held as a stage number from 0 to 8. The player
 * talks to friends, collects three crayons at stage 2, plays a bell melody from stage 4 and
 * catches three sky stars at stage 6, then reads a letter and picks an ending. Dialogue, the
 * puzzle, the title screen and the journal set a shared modal flag that locks player and camera
 * input. When a flight journey component is present, most public methods hand off to it. Each
 * stage change or pickup saves progress as JSON and calls RefreshWorld to update item visibility
 * and the UI.
 */
using UnityEngine; using UnityEngine.AI; using System.Collections; using System.IO; using System.Linq; using System;
namespace AnimationCity {
/// <summary>
/// The negative execution order makes Unity run this component's Awake, Start and Update before
/// scripts left at the default order, so Instance is set before items read it.
/// </summary>
[DefaultExecutionOrder(-300)] public sealed class CityStoryDemo : MonoBehaviour {
 /// <summary>
 /// colors and stars are 3-bit masks, where bit i is set once the item with index i is collected.
 /// flightStage, dayViews and nightViews are checked on load only when a journey is present.
 /// </summary>
 [Serializable] public sealed class Progress { public int version = 1, flightVersion = 1, stage, colors, stars, ending, flightStage, dayViews, nightViews; public bool flightCompleted; }
 public static CityStoryDemo Instance { get; private set; }
 public CityFlightJourney journey; public CityPlayerController player; public CityFollowCamera follow; public CityStoryUI ui;
 public Progress progress = new Progress(); public CityStoryNPC[] npcs; public CityStoryItem[] items; public Transform letter, goalBeacon; public Vector3 startPosition;
 public bool saveEnabled = true; public string savePathOverride; readonly int[] melody = {0,2,1,0};
 /// <summary>
 /// dialogue is non-null exactly while a conversation is open, and line indexes into it.
 /// afterDialogue runs once, after the last line. talking is the friend whose talking pose
 /// AdvanceDialogue clears.
 /// </summary>
 string[] dialogue; string speaker; int line; Action afterDialogue; bool started, modal; CityStoryNPC talking; AudioSource audioSource; AudioClip chime;
 public int Stage => progress.stage; public bool IsExploring => started && !modal;
  public bool HasStarted => started;
  /// <summary>
  /// True on the title screen, before any start, or while exploring, so switching is refused during
  /// dialogue, the puzzle or an open journal.
  /// </summary>
  public bool CanSwitchEnvironment => !started || IsExploring;
 /// <summary>
 /// A null state becomes a fresh Progress. resume picks between the HUD with input unlocked and the
 /// title screen with input locked. Nothing is saved here.
 /// </summary>
 public void RestoreEnvironmentProgress(Progress state,bool resume)
 { progress = state ?? new Progress(); started=resume; if(resume){ui.ShowHud(); SetModal(false);} else { ui.ShowTitle(); SetModal(true); } RefreshWorld();}
 public bool DialogueOpen => dialogue != null; public bool PuzzleOpen { get; private set; } public bool HasSave => File.Exists(SavePath);
 /// <summary>
 /// A non-empty override wins. Otherwise the file name depends on whether a journey exists, so
 /// flight and walking stories keep separate saves.
 /// </summary>
 public string SavePath => !string.IsNullOrEmpty(savePathOverride) ? savePathOverride : Path.Combine(Application.persistentDataPath, "AnimationCityStory", journey ? "flight_dream_v1.json" : "demo_save_v1.json");
  /// <summary>
  /// One memory for each threshold passed: Color at stage 3, Sound at 5, Courage at 7. For example,
  /// stage 6 gives 2.
  /// </summary>
  public int Memories => (Stage >= 3 ? 1 : 0) + (Stage >= 5 ? 1 : 0) + (Stage >= 7 ? 1 : 0);
  /// <summary>
  /// Count adds the lowest three bits only. For example, mask 0b101 gives 2, and higher bits are
  /// ignored.
  /// </summary>
  public int ColorCount => Count(progress.colors); public int StarCount => Count(progress.stars); public int BellIndex { get; private set; } static int Count(int mask){return (mask&1)+(mask>>1&1)+(mask>>2&1);}
 /// <summary>
 /// Fills only references left unassigned in the inspector. The true argument also lets the UI be
 /// found on an inactive child.
 /// </summary>
 void Awake(){Instance=this; if(!journey)journey=GetComponent<CityFlightJourney>(); if(!player)player=FindObjectOfType<CityPlayerController>(); if(!follow)follow=FindObjectOfType<CityFollowCamera>(); if(!ui)ui=GetComponentInChildren<CityStoryUI>(true);}
 void Start(){
  // Builds the bell sound in code: 17640 samples at 44100 Hz is 0.4 s of mono audio. Each sample
  // mixes 392 Hz with a quieter 784 Hz, decays by exp(-8t) and ramps up linearly over the first 10
  // ms to avoid a click.
  audioSource=gameObject.AddComponent<AudioSource>(); audioSource.playOnAwake=false; audioSource.volume=.28f; chime=AudioClip.Create("Memory bell",17640,1,44100,false); var sound=new float[17640];
  for(int i=0;i<sound.Length;i++){float t=i/44100f; sound[i]=(Mathf.Sin(t*392*Mathf.PI*2)*.6f+Mathf.Sin(t*784*Mathf.PI*2)*.14f)*Mathf.Exp(-t*8)*Mathf.Min(1,t*100);} chime.SetData(sound,0);
  // The game opens locked on the title screen until StartNew, ContinueGame or
  // RestoreEnvironmentProgress runs.
  ui.story=this; ui.ShowTitle(); SetModal(true); RefreshWorld();
 }
 /// <summary>
 /// Clears the singleton only if it still points here, and destroys the clip created at runtime.
 /// </summary>
 void OnDestroy(){if(Instance==this)Instance=null; if(chime)Destroy(chime);}
 /// <summary>
 /// First throws if no friend has this id, so every id used below must exist in npcs.
 /// </summary>
 public CityStoryNPC Npc(string id)=>npcs.First(n=>n.id==id);
 public void StartNew(){
  // In flight mode the journey takes over right after the reset and save, and no intro dialogue
  // plays.
  if(journey){progress=new Progress(); started=true; Teleport(startPosition); ui.ShowHud(); SetModal(false); journey.Begin(false); Save(); return;}
  progress=new Progress(); started=true; Teleport(startPosition); ui.ShowHud(); RefreshWorld(); Save();
  // Say locks input until the last intro line is dismissed, and the callback then unlocks
  // exploring.
  Say("Me", new[]{"The clouds part outside the train window. Animation City, the place from my childhood dreams, is still here.",
   "There is a faded ticket in my pocket. On the back: If you forget why you set out, come back for a visit.",
   "Say hello to Hattie by the station. Walk close, then press E or the interact button to talk."}, ()=>{SetModal(false);RefreshWorld();});
 }
 public bool ContinueGame(){
  // On failure progress is left as it was and the game stays where it is.
  if(!TryLoad()){ui.Toast("No saved story was found, or the save could not be read.");return false;}
  if(journey){started=true; ui.ShowHud(); SetModal(false); journey.Begin(true); return true;}
  // Places the player beside the friend of the current stage rather than at a stored position,
  // because Progress stores no position.
  started=true; Teleport(Checkpoint()); ui.ShowHud(); SetModal(false); RefreshWorld(); ui.Toast("Back at a safe landing spot. Your story continues."); return true;
 }
 public bool TryLoad(){
  try{
   if(!HasSave)return false;
   var loaded=JsonUtility.FromJson<Progress>(File.ReadAllText(SavePath));
   // Rejects the file on a version mismatch or a stage outside 0..8. A parse exception falls
   // through to the catch below and also returns false.
   if(loaded==null || loaded.version != 1 || loaded.stage < 0 || loaded.stage > 8) return false;
   // Stray bits in the masks are trimmed rather than rejected, so a mask of 0b1010 loads as 0b010.
   loaded.colors &= 0b111; loaded.stars &= 0b111;
   // Flight fields are checked strictly: the view masks must fit in three bits.
   if(journey && (loaded.flightVersion!=1 || loaded.flightStage<0 || loaded.flightStage>6 || (loaded.dayViews & ~7)!=0 || (loaded.nightViews & ~7)!=0)) return false;
   progress=loaded; return true;
  }catch{return false;}
 }
 public void Save(){
  if(!saveEnabled) return;
  try{
   // The JSON goes to a .tmp file first, so the existing save is untouched unless that write
   // succeeds.
   Directory.CreateDirectory(Path.GetDirectoryName(SavePath)); var tmp=SavePath+".tmp"; var json=JsonUtility.ToJson(progress,true);
   // Copy with overwrite replaces the old save, then the temporary file is removed.
   File.WriteAllText(tmp,json); File.Copy(tmp,SavePath,true); File.Delete(tmp);
  }catch(Exception e){Debug.LogWarning("Story save failed: "+e.Message); ui.Toast("Your progress could not be saved this time.");}
 }
 /// <summary>
 /// Stops movement and clears held input, then disables the controller, body and agent while the
 /// transform moves, so the agent does not pull the player back to its old spot. The agent is then
 /// warped onto the mesh, the player reset to the ground, and the camera snapped so it does not
 /// glide across the city.
 /// </summary>
 public void Teleport(Vector3 point){player.StopMovement();player.SetKeyboardInput(Vector2.zero);player.SetJumpHeld(false);player.enabled=false;if(player.Body)player.Body.enabled=false;player.Agent.enabled=false;player.transform.position=point;player.Agent.enabled=true;if(player.Agent.isOnNavMesh)player.Agent.Warp(point);player.ResetToGround(point);player.enabled=true;follow.Snap();}
 /// <summary>
 /// Stage 0 maps to hat, 1–2 to girl, 3–4 to rabbit and 5 or more to dragon. The point is 1.8 units
 /// toward -z from that friend, then snapped to the nav mesh within 3 units.
 /// </summary>
 Vector3 Checkpoint(){string id=Stage<=0?"hat":Stage<=2?"girl":Stage<=4?"rabbit":"dragon";Vector3 p=Npc(id).transform.position+Vector3.back*1.8f;return Ground(p,3);}
 /// <summary>
 /// Samples with the player agent's type and area mask. If no mesh point lies within range, the
 /// start position is used.
 /// </summary>
 Vector3 Ground(Vector3 p,float range){var f=new NavMeshQueryFilter{agentTypeID=player.Agent.agentTypeID,areaMask=player.Agent.areaMask}; return NavMesh.SamplePosition(p,out var h,range,f)?h.position:startPosition;}

 void SetModal(bool value){
  modal=value;
  // Motion is suspended only for a physics-driven player, because agent movement is stopped
  // separately below.
  player.suspendMotion=value && player.UsingPhysics;
  // The goal beacon is hidden while locked and for good once the story reaches stage 8.
  if(goalBeacon)goalBeacon.gameObject.SetActive(!value && Stage<8);
  // Zeroes keyboard and jump input so a key held when the lock begins does not keep acting.
  player.acceptInput=!value; follow.acceptOrbitInput=follow.acceptZoomInput=!value; player.SetKeyboardInput(Vector2.zero);player.SetJumpHeld(false); if(value)player.StopMovement();
 }
  /// <summary>
  /// lines must contain at least one entry, because the first is shown at once.
  /// </summary>
  public void Say(string name,string[] lines,Action after=null){speaker=name;dialogue=lines;line=0;afterDialogue=after;SetModal(true);ui.ShowDialogue(name,lines[0]);}
 /// <summary>
 /// The callback is taken and cleared before input unlocks and before it runs, so a callback that
 /// opens a new Say or the puzzle installs its own state without it being wiped. RefreshWorld runs
 /// last, after any stage change.
 /// </summary>
 public void AdvanceDialogue(){if(dialogue==null)return; line++;if(line<dialogue.Length){ui.ShowDialogue(speaker,dialogue[line]);return;}dialogue=null;ui.HideDialogue();if(talking){talking.SetTalking(false);talking=null;}var next=afterDialogue;afterDialogue=null;SetModal(false);next?.Invoke();RefreshWorld();}
 /// <summary>
 /// Saves before refreshing so the new stage is on disk, then rings note 2 (pitch 1.5).
 /// </summary>
 void ChangeStage(int stage){progress.stage=stage;Save();RefreshWorld();Chime(2);}
 /// <summary>
 /// In walking mode a talk needs exploring, being on the ground and being within 3.8 units of the
 /// friend.
 /// </summary>
 public bool Talk(string id){ if(journey)return journey.Talk(id); if(!IsExploring)return false; if(player.Airborne){ui.Toast("Land first, then take your time talking with a friend.");return false;} var npc=Npc(id); if(Vector3.Distance(player.transform.position,npc.transform.position)>3.8f){ui.Toast("Move closer to "+npc.displayName+" to talk.");return false;}
  // Set before Say so AdvanceDialogue can release the friend's talking pose when the conversation
  // ends.
  talking=npc;npc.SetTalking(true);
  // Each matching branch advances the stage only when its dialogue is dismissed. Stage 2 and stage
  // 6 advance only with all three items. Stage 3 moves to 4 and opens the puzzle, and stage 4
  // reopens it without dialogue. Anything else gets a one-line hint.
  if(id=="hat"&&Stage==0)Say("Hattie - Your Station Guide",new[]{"I knew you'd come back! You always wanted to draw a map of Animation City that would never fade.","As you grew up, the map lost three things: color, sound, and a little courage.","Find Summer at the studio to the west. She kept your place by the window. Check your journal for directions, or use Follow Path."},()=>ChangeStage(1));
  else if(id=="girl"&&Stage==1)Say("Summer - The Memory Painter",new[]{"Remember how we painted sunsets the color of orange soda, and skies too big to fit on the page?","The wind scattered three crayons beside the studio. Find red, yellow, and blue, and we'll paint our childhood sky again.","Look for the golden sparks. Walk close and press E to pick up each crayon, then bring all three back to me."},()=>ChangeStage(2));
  else if(id=="girl"&&Stage==2&&ColorCount==3)Say("Summer",new[]{"Red is your warm face after running home. Yellow is the sun on the way from school. Blue is the endless sky of your imagination.","See? You haven't lost your childhood. It has just been a while since you painted with your own colors.","Your first memory: Color. Hopper is by the fountain, waiting for someone who remembers an old song."},()=>ChangeStage(3));
  else if(id=="rabbit"&&Stage==3)Say("Hopper - The Little Postman",new[]{"I've delivered so many letters, but the one you wrote to your future self was still waiting.","The fountain's three bells forgot their song. Play it with me: Sunlight, Starlight, Evening Breeze, Sunlight.","You can listen again as often as you like. A wrong note costs nothing. We'll take it slowly together."},()=>{ChangeStage(4);OpenPuzzle();});
  else if(id=="rabbit"&&Stage==4)OpenPuzzle();
  else if(id=="dragon"&&Stage==5)Say("Starwing - Keeper of the Stars",new[]{"Everyone thinks dragons are fearless. But I'm... a little afraid of heights.","Three wish stars are waiting above the observatory. I wanted to take them to the castle, but I never quite dared to fly.","Will you catch them for me? Hold Space to rise, then W to fly. Release W to descend. Fly close to a star to collect it."},()=>ChangeStage(6));
  else if(id=="dragon"&&Stage==6&&StarCount==3)Say("Starwing",new[]{"You brought them back! Being brave doesn't mean never feeling afraid. It means trying one little step anyway.","Your third memory: Courage. Thank you - from me, and from the child you used to be.","Take your three memories to the mailbox at the castle. That letter has finally found the person it was waiting for."},()=>ChangeStage(7));
  else Say(npc.displayName,new[]{id=="girl"&&Stage==2?$"The crayons are near the studio. You have found {ColorCount} / 3 crayons. I'll be waiting here.":id=="dragon"&&Stage==6?$"There are {3-StarCount} wish stars left. Look for the golden light, and rest whenever you need to.":id=="rabbit"?"Don't hurry. Listen - the fountain still sounds just as it did when we were little.":id=="girl"?"Always leave a little space in your life for new colors.":id=="hat"?"This train has no timetable telling you to grow up. Take your time.":"The clouds look soft today. Shall we fly a little longer?"});
  // Returns true once the talk is accepted, including when only the hint line is shown.
  return true;}
 /// <summary>
 /// No dialogue closes here, so the talking pose is released directly. The melody always restarts
 /// from its first note.
 /// </summary>
 public void OpenPuzzle(){if(talking){talking.SetTalking(false);talking=null;}PuzzleOpen=true;BellIndex=0;SetModal(true);ui.ShowPuzzle("Sunlight > Starlight > Evening Breeze > Sunlight\nYou can also play the bells with 1, 3, 2, 1.");}
 /// <summary>
 /// The melody is 0,2,1,0, matching keys 1,3,2,1. A wrong note resets progress: 0,2,0 fails on the
 /// third note and starts over. After four correct notes the panel hides and Hopper's dialogue
 /// keeps input locked until stage 5 is set.
 /// </summary>
 public bool RingBell(int note){if(!PuzzleOpen||note<0||note>2)return false;Chime(note);if(note!=melody[BellIndex]){BellIndex=0;ui.PuzzleMessage("A wrong note? Let's try again.\nSunlight > Starlight > Evening Breeze > Sunlight");return false;}BellIndex++;ui.PuzzleMessage($"You remember {BellIndex} / 4 notes.\nSunlight > Starlight > Evening Breeze > Sunlight");if(BellIndex==4){PuzzleOpen=false;ui.HidePuzzle();Say("Hopper",new[]{"That's the one! You used to hum it whenever you ran down the street.","Your second memory: Sound. The songs we know by heart never really leave us.","Visit Starwing beside the observatory. He's keeping a little wish he hasn't dared to say out loud."},()=>ChangeStage(5));}return true;}
 public void ReplayMelody(){if(PuzzleOpen)StartCoroutine(PlayMelody());}
 /// <summary>
 /// Waits in real time, so playback keeps its pace even if time scale changes.
 /// </summary>
 IEnumerator PlayMelody(){foreach(int note in melody){Chime(note);yield return new WaitForSecondsRealtime(.5f);}}
 public void ClosePuzzle(){PuzzleOpen=false;ui.HidePuzzle();SetModal(false);}
 /// <summary>
 /// Note 0 plays at pitch 1.0, note 1 at 1.25 and note 2 at 1.5.
 /// </summary>
 void Chime(int note){ if(audioSource&&chime){audioSource.pitch=note==0?1f:note==1?1.25f:1.5f;audioSource.PlayOneShot(chime);}}
 /// <summary>
 /// Distance is measured from a point 0.8 units above the player's feet.
 /// </summary>
 public bool Collect(CityStoryItem item){if(!IsExploring||!item.gameObject.activeInHierarchy)return false;if(Vector3.Distance(player.transform.position+Vector3.up*.8f,item.transform.position)>3.1f)return false;
  // Stars count only at stage 6 and crayons only at stage 2. An item whose bit is already set is
  // refused: index 1 sets 0b010 once.
  if(item.skyStar){if(Stage!=6||(progress.stars&(1<<item.index))!=0)return false;progress.stars|=1<<item.index;}else{if(Stage!=2||(progress.colors&(1<<item.index))!=0)return false;progress.colors|=1<<item.index;}
  // Each pickup is saved at once, so a reload keeps partial collections.
  item.gameObject.SetActive(false);Chime(item.index);Save();RefreshWorld();ui.Toast($"Found {item.displayName}！{(item.skyStar?StarCount:ColorCount)} / 3");
  return true;}

 /// <summary>
 /// After the last line input stays locked and the choice panel opens, and ChooseEnding finishes
 /// from there.
 /// </summary>
 public void ReadLetter(){if(!IsExploring||Stage!=7||player.Airborne||Vector3.Distance(player.transform.position,letter.position)>4f)return;Say("My Younger Self",new[]{"Hello, future me.\nIf the world ever starts to look a little gray, come back to Animation City.","Someone here remembers your colors. Someone remembers your song. Someone will be afraid beside you, and help you try again.","You don't have to stay in childhood. Take its curiosity and courage with you into each new day.","How would you like this chapter to end?"},()=>{SetModal(true);ui.ShowChoice();});}
 /// <summary>
 /// Acts only while the choice panel is visible at stage 7. A choice of 0 gives ending 0 and any
 /// other value gives 1.
 /// </summary>
 public void ChooseEnding(int choice){if(Stage!=7||!ui.choicePanel.activeSelf)return;progress.ending=choice==0?0:1;ChangeStage(8);ui.ShowEnding(progress.ending);SetModal(true);}
 public void ExploreAfterEnding(){ui.ShowHud();SetModal(false);started=true;RefreshWorld();ui.Toast(journey ? "The sky has no finish line. Fly through daylight and starlight as often as you like." : "This chapter is over for now. Animation City is still keeping its lights on for you.");}
 /// <summary>
 /// The journey's clean view is turned off even when the journal is then refused. Input stays
 /// locked for as long as the journal is open.
 /// </summary>
 public void ToggleJournal(){ if(journey)journey.SetCleanView(false); if(DialogueOpen||PuzzleOpen||!started||ui.choicePanel.activeSelf||ui.endingPanel.activeSelf)return; bool open=!ui.journalPanel.activeSelf; ui.ShowJournal(open,Journal());SetModal(open);}
 public string Journal(){if(journey)return journey.Journal();return $"<b>To My Younger Self</b>\n\n{Objective()}\n\n<b>Memory Journal</b>\n{(Stage>=3?"[Found] Color":"[Missing] Color - A Promise at the Studio")}\n{(Stage>=5?"[Found] Sound":"[Missing] Sound - The Fountain's Old Song")}\n{(Stage>=7?"[Found] Courage":"[Missing] Courage - A Wish Above the Clouds")}\n\n<b>Controls</b>\nWASD: move. Left-click: follow a ground path.\nDouble-click your character: toggle running.\nE: interact. Right-drag: look around.\nMouse wheel: zoom. Space: jump / rise.\nIn the air, hold W to fly; release it to descend.\nTab: journal. Esc: close.\n\nProgress saves after discoveries and quests.\nUse Follow Path if you lose your way.";}
 /// <summary>
 /// The default case covers stage 8 and any later stage.
 /// </summary>
 public string Objective(){if(journey)return journey.Objective();switch(Stage){case 0:return"Talk to Hattie by the station about your old ticket.";case 1:return"Find your old friend Summer at the western studio.";case 2:return ColorCount<3?$"Find three crayons near the studio  {ColorCount} / 3":"Bring the three crayons back to Summer.";case 3:return"Visit Hopper beside the central fountain.";case 4:return"Play Hopper's old song: Sunlight, Starlight, Evening Breeze, Sunlight.";case 5:return"Talk to Starwing beside the observatory.";case 6:return StarCount<3?$"Catch three wish stars above the observatory  {StarCount} / 3":"Return the wish stars to Starwing.";case 7:return"Open the letter waiting at the castle entrance.";default:return"Your memories are glowing. Explore Animation City at your own pace.";}}
 /// <summary>
 /// Points to the first uncollected crayon or star by its mask bit, the letter at stage 7, and
 /// otherwise the same friend mapping as Checkpoint.
 /// </summary>
 public Transform CurrentTarget(){if(journey)return journey.CurrentTarget();if(Stage==2&&ColorCount<3)return items.First(i=>!i.skyStar&&(progress.colors&(1<<i.index))==0).transform;if(Stage==6&&StarCount<3)return items.First(i=>i.skyStar&&(progress.stars&(1<<i.index))==0).transform;if(Stage==7)return letter;return Npc(Stage==0?"hat":Stage<=2?"girl":Stage<=4?"rabbit":"dragon").transform;}
 /// <summary>
 /// Star hunting gives only a hint because the stars are in the air. Otherwise the route goes to a
 /// mesh point 1.4 units toward -z from the target, sampled within 4 units.
 /// </summary>
 public void Guide(){ if(journey){journey.Guide();return;} if(!IsExploring)return; if(Stage==6&&StarCount<3){ui.Toast("The wish stars are above you. Hold Space to rise, then W to fly toward the golden light.");return;} var target=CurrentTarget(); if(player.UsingPhysics){ui.Toast("Land on a road before using Follow Path.");return;} var destination=Ground(target.position+Vector3.back*1.4f,4); if(!player.MoveTo(destination,true)){ui.Toast("There is no automatic route from here. Walk closer along the road, or fly over.");return;} ui.Toast("Following the road to your destination. Press WASD to take control at any time.");}
 /// <summary>
 /// Order of checks: journey (unless dialogue is open), then advance dialogue, the nearest ground
 /// item within 3.1, the letter at stage 7, and finally the nearest friend within 3.8. Sky stars
 /// are skipped because CityStoryItem collects them by proximity.
 /// </summary>
 public void Interact(){ if(journey && !DialogueOpen){journey.Interact();return;} if(DialogueOpen){AdvanceDialogue();return;} if(!IsExploring)return;var item=items.Where(i=>i.gameObject.activeInHierarchy&&!i.skyStar).OrderBy(i=>Vector3.Distance(i.transform.position,player.transform.position)).FirstOrDefault(); if(item&&Vector3.Distance(item.transform.position,player.transform.position)<3.1f){Collect(item);return;} if(Stage==7&&Vector3.Distance(letter.position,player.transform.position)<4){ReadLetter();return;} var npc=npcs.OrderBy(n=>Vector3.Distance(n.transform.position,player.transform.position)).First(); if(Vector3.Distance(npc.transform.position,player.transform.position)<3.8f)Talk(npc.id);else ui.Toast("Walk close to a friend or a glowing object to interact.");}
 /// <summary>
 /// An item is shown only during its own stage while its bit is unset. The letter appears from
 /// stage 7 onward.
 /// </summary>
 void RefreshWorld(){ if(journey){journey.Refresh();return;} foreach(var item in items)item.gameObject.SetActive(item.skyStar? (Stage==6&&(progress.stars&(1<<item.index))==0):(Stage==2&&(progress.colors&(1<<item.index))==0)); if(letter)letter.gameObject.SetActive(Stage>=7); if(ui)ui.Refresh(Objective(),Memories);}
 /// <summary>
 /// Escape closes the puzzle first and the journal only when no puzzle is open. While exploring,
 /// the beacon sits 3.2 units above the target, or 1.7 above a star, spins at 35 degrees per
 /// second, and the UI shows the rounded distance.
 /// </summary>
 void Update(){if(!started)return;if(Input.GetKeyDown(KeyCode.E))Interact();if(Input.GetKeyDown(KeyCode.Tab))ToggleJournal();if(Input.GetKeyDown(KeyCode.Escape)){if(PuzzleOpen)ClosePuzzle();else if(ui.journalPanel.activeSelf)ToggleJournal();} if(PuzzleOpen){if(Input.GetKeyDown(KeyCode.Alpha1))RingBell(0);if(Input.GetKeyDown(KeyCode.Alpha2))RingBell(1);if(Input.GetKeyDown(KeyCode.Alpha3))RingBell(2);} if(journey){journey.Tick();return;} if(IsExploring){var target=CurrentTarget();if(goalBeacon){goalBeacon.gameObject.SetActive(Stage<8);goalBeacon.position=target.position+Vector3.up*(Stage==6&&StarCount<3?1.7f:3.2f);goalBeacon.Rotate(0,Time.deltaTime*35,0);}ui.SetDistance(Mathf.RoundToInt(Vector3.Distance(player.transform.position,target.position)));}}
}
/// <summary>
/// Bobs the visual by up to 0.12 units with its phase offset by index, and spins it at 40 degrees
/// per second. A sky star at stage 6 collects itself within 1.9 units of the point 0.8 above the
/// player, and Collect still applies its own range and bit checks.
/// </summary>
public sealed class CityStoryItem : MonoBehaviour { public string id,displayName; public int index; public bool skyStar; public Transform visual; Vector3 rest; void Start(){if(visual)rest=visual.localPosition;} void Update(){ if(visual){visual.localPosition=rest+Vector3.up*(Mathf.Sin(Time.time*2+index)*.12f);visual.Rotate(0,Time.deltaTime*40,0);} var story=CityStoryDemo.Instance; if(story&&story.IsExploring&&skyStar&&story.Stage==6&&Vector3.Distance(transform.position,story.player.transform.position+Vector3.up*.8f)<1.9f)story.Collect(this);}}
}
